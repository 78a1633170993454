/*
 * Checks that one install directory admits one running copy: while the test holds the lock,
 * threads asking with the same path, an upper-cased path or a trailing separator are refused, a
 * different directory is granted, and the same path is granted again after release.
 */
using PriroLin.Desktop.Services;
using Xunit;

namespace PriroLin.AppProxy.Tests;

public sealed class ApplicationProxyLifetimeTests
{
    // A mutex belongs to the thread that took it, so the second copy asks from a thread of its own.
    private static bool GrantedElsewhere(string installDir)
    {
        var granted = false;
        var other = new Thread(() =>
        {
            using var lifetime = ApplicationProxyLifetime.TryAcquire(installDir);
            // The using declaration disposes the result when the lambda ends, so a probe that was
            // granted leaves no holder behind for the next one.
            granted = lifetime is not null;
        });
        other.Start();
        other.Join();
        return granted;
    }

    [Fact]
    public void OnlyOneCopyRunsPerInstall()
    {
        var install = Path.Combine(Path.GetTempPath(), "PriroLin-lifetime-" + Guid.NewGuid().ToString("N"));

        var holder = ApplicationProxyLifetime.TryAcquire(install);
        Assert.NotNull(holder);
        Assert.False(GrantedElsewhere(install));
        Assert.False(GrantedElsewhere(install.ToUpperInvariant()));
        Assert.False(GrantedElsewhere(install + Path.DirectorySeparatorChar));
        Assert.True(GrantedElsewhere(install + "-other"));

        holder.Dispose();
        Assert.True(GrantedElsewhere(install));
    }
}
