/*
 * Checks the string table that ApplicationProxyWindow reads. Each listed key resolves to non-blank
 * text through Localizer.Get, and the embedded strings.xml holds exactly the locales en and ru,
 * each with exactly the listed keys. An absent key throws instead of falling back to some default.
 */
using System.Xml.Linq;
using PriroLin.Desktop.Services.Text;
using Xunit;

namespace PriroLin.AppProxy.Tests;

public sealed class LocalizerTests
{
    // Every key that ApplicationProxyWindow reads.
    private static readonly string[] WindowKeys =
    [
        "windows_app_proxy_title", "windows_app_proxy_instructions", "windows_app_proxy_upstream",
        "windows_app_proxy_start", "windows_app_proxy_close", "windows_app_proxy_address",
        "windows_app_proxy_username", "windows_app_proxy_password", "windows_app_proxy_invalid_port",
        "windows_app_proxy_starting", "windows_app_proxy_stopped", "windows_app_proxy_started",
        "windows_app_proxy_stop_close"
    ];

    [Fact]
    public void EveryWindowKeyHasText()
    {
        foreach (var key in WindowKeys)
            Assert.False(string.IsNullOrWhiteSpace(Localizer.Get(key)), key);
    }

    [Fact]
    public void BothLocalesHoldTheSameKeys()
    {
        using var source = typeof(Localizer).Assembly.GetManifestResourceStream("PriroLin.AppProxy.strings.xml")!;
        // ToDictionary throws if a locale appears twice; sorting the names makes the comparison
        // ignore file order, while a duplicate or extra name still breaks equality.
        var groups = XDocument.Load(source).Root!.Elements("resources").ToDictionary(
            group => (string)group.Attribute("locale")!,
            group => group.Elements("string").Select(item => (string)item.Attribute("name")!).Order());
        Assert.Equal(["en", "ru"], groups.Keys.Order());
        Assert.Equal(WindowKeys.Order(), groups["en"]);
        Assert.Equal(WindowKeys.Order(), groups["ru"]);
    }

    [Fact]
    public void UnknownKeyThrows()
    {
        Assert.Throws<KeyNotFoundException>(() => Localizer.Get("windows_app_proxy_missing"));
    }
}
