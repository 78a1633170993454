/*
 * Runs the proxy window for one install directory at a time and returns exit code 3 when another
 * instance already holds the lock. Otherwise it merges the light or dark theme tokens, unless high
 * contrast is on, and runs the window until it closes.
 */
using System.Windows;
using PriroLin.Desktop.Services;
using PriroLin.Desktop.Views;
using WpfApplication = System.Windows.Application;

namespace PriroLin.AppProxy;

internal static class Program
{
    [STAThread]
    public static int Main()
    {
        using var lifetime = ApplicationProxyLifetime.TryAcquire(AppContext.BaseDirectory);
        if (lifetime is null)
            return 3;

        var application = new WpfApplication();
        if (!SystemParameters.HighContrast)
        {
            var name = ThemeService.IsSystemLightTheme() ? "Light" : "Dark";
            application.Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri(
                    $"/PriroLin.AppProxy;component/Theme/Tokens.{name}.xaml",
                    UriKind.Relative)
            });
        }

        var window = new ApplicationProxyWindow();
        return application.Run(window);
    }
}
