/*
 * Runs a proxy session in a build with no embedded core and expects it to fail inside
 * BinaryIntegrity.OpenEmbeddedXray. The ready callback must not fire, and no new
 * PriroLin-app-proxy-* staging directory may be left in the temp folder.
 */
using PriroLin.Desktop.Services;
using Xunit;

namespace PriroLin.AppProxy.Tests;

public sealed class ApplicationProxySessionTests
{
    private static string[] Stages() =>
        Directory.GetDirectories(Path.GetTempPath(), "PriroLin-app-proxy-*");

    [Fact]
    public async Task WithoutAnEmbeddedCoreTheSessionFailsBeforeStartingIt()
    {
        // CI builds without -p:XrayCore, so the assembly holds no core.
        var before = Stages();
        var ready = false;

        var failure = await Assert.ThrowsAsync<IOException>(() =>
            ApplicationProxySession.RunAsync(1080, (_, _) => ready = true, CancellationToken.None));

        Assert.Equal(nameof(BinaryIntegrity.OpenEmbeddedXray), failure.TargetSite?.Name);
        Assert.False(ready);
        // Comparing against the snapshot taken before ignores leftovers from other runs.
        Assert.Empty(Stages().Except(before));
    }
}
