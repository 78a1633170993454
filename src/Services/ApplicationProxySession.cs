/*
 * Runs a local proxy core as a child process on a loopback port and reports that port and a random
 * password once the core is listening. The embedded binary is copied into a fresh temp directory
 * and checked against its expected SHA-256. The checked file is kept open with read-only sharing
 * until the core exits, so it cannot be opened for writing in the meantime. The config is sent
 * over standard input and its bytes are zeroed afterwards. The core is killed on cancellation or
 * failure, and the temp directory is deleted with retries.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace PriroLin.Desktop.Services;

internal static class ApplicationProxySession
{
    internal static async Task RunAsync(int upstreamPort, Action<int, string> onReady, CancellationToken cancellation)
    {
        // Binding port 0 lets the OS choose a free loopback port. The listener is released before
        // returning so the core can bind the same port.
        int port=ReserveLoopbackPort();
        // 32 random bytes become a 64-character hex password.
        string password=Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        byte[] config=ApplicationProxyProfile.Create(port,upstreamPort,password);
        try
        {
            DirectoryInfo directory=Directory.CreateTempSubdirectory("PriroLin-app-proxy-");
            string executable=Path.Combine(directory.FullName,"xray.exe");
            try
            {
                await using(FileStream staged=await StageVerifiedCoreAsync(executable,cancellation))
                {
                    cancellation.ThrowIfCancellationRequested();
                    await RunCoreAsync(staged.Name,config,port,password,onReady,cancellation);
                }
            }
            finally
            {
                await RemoveStageAsync(executable,directory.FullName);
            }
        }
        finally
        {
            // This zeroes the config on paths that fail before RunCoreAsync reaches its own
            // zeroing, such as staging or hash errors.
            CryptographicOperations.ZeroMemory(config);
        }
    }

    private static async Task<FileStream> StageVerifiedCoreAsync(string executable,CancellationToken cancellation)
    {
        (Stream source,string expected)=await Task.Run(BinaryIntegrity.Shared.OpenEmbeddedXray,cancellation);
        // CreateNew throws if the file already exists, so the freshly created temp directory must
        // hold nothing under that name.
        await using(source)
        await using(FileStream copy=new(executable,FileMode.CreateNew,FileAccess.Write,FileShare.None))
            await source.CopyToAsync(copy,cancellation);
        // The hash is read through this same handle, and the handle is returned so the file stays
        // open after it has been checked.
        FileStream staged=new(executable,FileMode.Open,FileAccess.Read,FileShare.Read);
        try
        {
            string actual=Convert.ToHexString(await SHA256.HashDataAsync(staged,cancellation));
            if(!actual.Equals(expected,StringComparison.OrdinalIgnoreCase))
                throw new CryptographicException("Не удалось проверить локальное ядро.");
            return staged;
        }
        catch
        {
            // The handle is released on a mismatch or cancellation so that RemoveStageAsync can
            // delete the file.
            await staged.DisposeAsync();
            throw;
        }
    }

    private static async Task RunCoreAsync(string executable,byte[] config,int port,string password,
        Action<int,string> onReady,CancellationToken cancellation)
    {
        ProcessStartInfo information=new(executable)
        {
            WorkingDirectory=Path.GetDirectoryName(executable),
            UseShellExecute=false,CreateNoWindow=true,
            RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true
        };
        // The child gets an empty environment except for SystemRoot.
        information.Environment.Clear();
        information.Environment["SystemRoot"]=Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // "run -c stdin:" makes the core read its config from standard input, so the config is
        // never written to disk.
        information.ArgumentList.Add("run");information.ArgumentList.Add("-c");information.ArgumentList.Add("stdin:");
        using Process core=Process.Start(information)
            ??throw new IOException("Не удалось запустить локальный прокси.");
        // Both output pipes are drained so the child cannot block on a full pipe.
        Task output=core.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        Task error=core.StandardError.BaseStream.CopyToAsync(Stream.Null);
        Exception? failure=null;

        try
        {
            using CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // One 5-second budget covers writing the config and waiting for the port.
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            await core.StandardInput.BaseStream.WriteAsync(config,timeout.Token);
            await core.StandardInput.BaseStream.FlushAsync(timeout.Token);
            core.StandardInput.Close();
            CryptographicOperations.ZeroMemory(config);
            // The loop polls every 80 ms until the core exits or owns the reserved port. When the
            // budget runs out, Task.Delay throws.
            while(!core.HasExited&&!TcpListenerOwner.IsOwnedBy(port,core.Id,false))
                await Task.Delay(80,timeout.Token);
            // This catches a deadline that expired just as the loop ended.
            timeout.Token.ThrowIfCancellationRequested();
            if(core.HasExited)
                throw new IOException("Локальный прокси завершился при запуске.");

            onReady(port,password);
            await core.WaitForExitAsync(cancellation);
            // Once ready, any exit of the core, even a clean one, is reported as a failure.
            // Cancellation instead throws from WaitForExitAsync.
            throw new IOException("Локальный прокси остановился.");
        }
        catch(Exception exception)
        {
            // The exception is held until the kill and drain steps below have run, then rethrown
            // with its original stack.
            failure=exception;
        }
        finally
        {
            if(!core.HasExited)
            {
                // Kill can race with a natural exit. That exception is ignored only when the
                // process has in fact exited.
                try{core.Kill();}catch(InvalidOperationException)when(core.HasExited){}
            }
            await core.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(3));
            await Task.WhenAll(output,error).WaitAsync(TimeSpan.FromSeconds(3));
        }
        if(failure!=null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

    private static async Task RemoveStageAsync(string executable,string directory)
    {
        // There are up to 12 attempts 500 ms apart, roughly 5.5 s in total. An IOException on the
        // last attempt propagates.
        for(int attempt=0;attempt<12;attempt++)
        {
            try
            {
                if(File.Exists(executable))File.Delete(executable);
                if(Directory.Exists(directory))Directory.Delete(directory,true);
                return;
            }
            catch(IOException)when(attempt<11)
            {
                await Task.Delay(500);
            }
        }
    }

    private static int ReserveLoopbackPort()
    {
        using TcpListener reservation=new(IPAddress.Loopback,0){ExclusiveAddressUse=true};
        reservation.Start();
        return((IPEndPoint)reservation.LocalEndpoint).Port;
    }
}
