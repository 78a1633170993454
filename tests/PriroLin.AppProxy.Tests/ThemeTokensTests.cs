/*
 * Reads the WPF resource blob compiled into the assembly and copies every entry into memory by
 * name. It then checks that the light and dark token dictionaries exist as compiled BAML under
 * theme/ and name both brush keys the window uses.
 */
using System.Collections;
using System.Resources;
using System.Text;
using PriroLin.Desktop.Services;
using Xunit;

namespace PriroLin.AppProxy.Tests;

public sealed class ThemeTokensTests
{
    [Fact]
    public void BothTokenDictionariesAreCompiledWhereProgramLoadsThem()
    {
        using var resources = typeof(ThemeService).Assembly.GetManifestResourceStream("PriroLin.AppProxy.g.resources")!;
        var pages = new Dictionary<string, byte[]>();
        var entries = new ResourceReader(resources).GetEnumerator();
        while (entries.MoveNext())
        {
            using var page = new MemoryStream();
            ((Stream)entries.Value!).CopyTo(page);
            // Each entry's stream is copied out while the enumerator sits on it, so the bytes stay
            // usable after it moves on.
            pages[(string)entries.Key] = page.ToArray();
        }

        foreach (var name in new[] { "theme/tokens.light.baml", "theme/tokens.dark.baml" })
        {
            Assert.True(pages.TryGetValue(name, out var baml), name);
            // The window takes its brushes from these two keys.
            var text = Encoding.UTF8.GetString(baml);
            Assert.Contains("McSurfaceBrush", text);
            Assert.Contains("McTextBrush", text);
        }
    }
}
