/*
 * Opens the Xray executable embedded as a gzip resource and pairs the decompressing stream with
 * its expected SHA-256 hex digest. Disposing the returned stream also closes the resource, and a
 * missing resource raises IOException.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace PriroLin.Desktop.Services;

internal sealed class BinaryIntegrity
{
    internal static BinaryIntegrity Shared { get; } = new();
    private const string ExpectedXraySha256 =
        "15c2d007954ac53ba69b80ec91242786b3c0b71d52649165b4ca1d5cc96ef8f1";

    internal (Stream Content, string Sha256) OpenEmbeddedXray()
    {
        var resource = typeof(BinaryIntegrity).Assembly
                           .GetManifestResourceStream("PriroLin.AppProxy.xray.exe.gz")
                       ?? throw new IOException("Не найдена встроенная копия Xray.");
        return (new GZipStream(resource, CompressionMode.Decompress), ExpectedXraySha256);
    }
}
