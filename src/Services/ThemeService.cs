/*
 * Converts theme settings between stored strings and ThemeMode, and resolves a mode to the Light
 * or Dark palette; Auto follows the Windows app theme. Apply swaps that palette into the
 * application's merged dictionaries and then raises Changed.
 */
using System.Collections.ObjectModel;
using System.Windows;

namespace PriroLin.Desktop.Services;

public enum ThemeMode
{
    Auto,
    Light,
    Dark
}

public static class ThemeService
{
    private const string PaletteUriFormat="/PriroLin.Desktop;component/Theme/{0}.xaml";
    public static event EventHandler? Changed;

    /// <summary>
    /// Matching is case-sensitive, so null, "Light" or any other value becomes Auto.
    /// </summary>
    public static ThemeMode Parse(string? value)=>value switch
    {
        "light"=>ThemeMode.Light,"dark"=>ThemeMode.Dark,_=>ThemeMode.Auto
    };

    public static string ToStoredValue(ThemeMode mode)=>mode switch
    {
        ThemeMode.Light=>"light",ThemeMode.Dark=>"dark",_=>"auto"
    };

    public static string ResolvePalette(ThemeMode mode,bool systemIsLight)=>mode switch
    {
        ThemeMode.Light=>"Light",
        ThemeMode.Dark=>"Dark",
        _=>systemIsLight?"Light":"Dark"
    };

    public static bool IsSystemLightTheme()
    {
        try
        {
            using Microsoft.Win32.RegistryKey? key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize");
            // The value must be a nonzero int. A missing key or value, or a read error, counts as
            // dark, so Auto then resolves to Dark.
            return key?.GetValue("AppsUseLightTheme") is int light && light!=0;
        }
        catch
        {
            return false;
        }
    }

    public static void Apply(Application app,ThemeMode mode)
    {
        ApplyPalette(app,ResolvePalette(mode,IsSystemLightTheme()));
        Changed?.Invoke(null,EventArgs.Empty);
    }

    private static void ApplyPalette(Application app,string palette)
    {
        Collection<ResourceDictionary> dictionaries=app.Resources.MergedDictionaries;
        ResourceDictionary replacement=new()
        {
            Source=new Uri(string.Format(PaletteUriFormat,palette),UriKind.Relative)
        };
        // Only the first palette dictionary is replaced, and it keeps its position. For example,
        // [Light, Controls] becomes [Dark, Controls].
        for(int index=0;index<dictionaries.Count;index++)
        {
            if(!IsPaletteDictionary(dictionaries[index]))continue;
            dictionaries[index]=replacement;
            return;
        }
        // With no palette present, it goes first so that later dictionaries can override its keys.
        dictionaries.Insert(0,replacement);
    }

    private static bool IsPaletteDictionary(ResourceDictionary dictionary)
    {
        // Matching on the end of the original string recognizes a palette whatever prefix its URI
        // was written with.
        string? source=dictionary.Source?.OriginalString;
        return source != null &&
               (source.EndsWith("Theme/Dark.xaml",StringComparison.Ordinal)
                || source.EndsWith("Theme/Light.xaml",StringComparison.Ordinal));
    }
}
