/*
 * Holds a named per-session mutex built from the install directory, so that only one proxy runs
 * per installation. TryAcquire returns null when another holder exists, and disposing the result
 * releases the lock.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PriroLin.Desktop.Services;

internal sealed class ApplicationProxyLifetime(Mutex mutex) : IDisposable
{
    internal static string NameForInstall(string installDir)
    {
        // Normalizing before hashing makes "C:\App\" and "c:\app" both hash "C:\APP", so the two
        // paths share one mutex.
        byte[] key = SHA256.HashData(Encoding.UTF8.GetBytes(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDir)).ToUpperInvariant()));
        return "Local\\PriroLin.ApplicationProxy." + Convert.ToHexString(key);
    }

    internal static ApplicationProxyLifetime? TryAcquire(string installDir)
    {
        var mutex = new Mutex(false, NameForInstall(installDir));
        try
        {
            if (mutex.WaitOne(0)) return new ApplicationProxyLifetime(mutex);
        }
        catch (AbandonedMutexException) { return new ApplicationProxyLifetime(mutex); }
        catch { mutex.Dispose(); throw; }

        mutex.Dispose();
        return null;
    }

    public void Dispose()
    {
        mutex.ReleaseMutex();
        mutex.Dispose();
    }
}
