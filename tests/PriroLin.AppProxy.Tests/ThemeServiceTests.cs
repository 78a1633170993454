/*
 * Covers ThemeService's static pieces. When parsing a stored value, only exact lowercase "light"
 * and "dark" count, and anything else, including null or "Dark", means Auto. Only Auto consults
 * the system flag when picking a palette name. The system lookup reports dark when no registry can
 * be read.
 */
using PriroLin.Desktop.Services;
using Xunit;

namespace PriroLin.AppProxy.Tests;

public sealed class ThemeServiceTests
{
    [Fact]
    public void StoredValuesRoundTripAndUnknownOnesMeanAuto()
    {
        Assert.Equal(ThemeMode.Light, ThemeService.Parse("light"));
        Assert.Equal(ThemeMode.Dark, ThemeService.Parse("dark"));
        Assert.Equal(ThemeMode.Auto, ThemeService.Parse("Dark"));
        Assert.Equal(ThemeMode.Auto, ThemeService.Parse(null));
        // Every mode must survive ToStoredValue then Parse, so a stored form that Parse does not
        // recognise would silently turn into Auto.
        foreach (var mode in Enum.GetValues<ThemeMode>())
            Assert.Equal(mode, ThemeService.Parse(ThemeService.ToStoredValue(mode)));
    }

    [Fact]
    public void AutoFollowsTheSystemAndExplicitModesDoNot()
    {
        Assert.Equal("Light", ThemeService.ResolvePalette(ThemeMode.Auto, systemIsLight: true));
        Assert.Equal("Dark", ThemeService.ResolvePalette(ThemeMode.Auto, systemIsLight: false));
        Assert.Equal("Light", ThemeService.ResolvePalette(ThemeMode.Light, systemIsLight: false));
        Assert.Equal("Dark", ThemeService.ResolvePalette(ThemeMode.Dark, systemIsLight: true));
    }

    [Fact]
    public void UnreadableRegistryMeansDark()
    {
        // There is no Windows registry here, so the lookup fails and falls back.
        Assert.False(ThemeService.IsSystemLightTheme());
    }
}
