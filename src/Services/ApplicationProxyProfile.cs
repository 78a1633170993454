/*
 * Builds the Xray JSON configuration for a password-protected HTTP proxy on loopback, whose
 * traffic either goes to a local SOCKS upstream or is dropped, and validates port text for it.
 * Create serializes anonymous objects, and their property names become the JSON keys.
 */
using System.Text.Json;

namespace PriroLin.Desktop.Services;

internal static class ApplicationProxyProfile
{
    internal const string Username = "prirolin-app";
    internal const string Loopback = "127.0.0.1";

    // These are configuration matchers, not `geosite.dat` bundle tags.
    private static readonly string[] LocalNames =
    [
        "domain:localhost", "domain:local", "domain:localdomain", "domain:lan",
        "domain:internal", "domain:intranet", "domain:home", "domain:corp",
        "domain:test", "domain:invalid", "domain:example", "domain:onion",
        "domain:arpa"
    ];

    private const string NamedWebRule =
        "regexp:(?i)^(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\\.)+" +
        "(?:[a-z]{2,63}|xn--[a-z0-9-]{2,59})$";

    internal static bool TryParsePort(string value, out int port)
    {
        port = 0;
        // The length and digit checks reject signs, spaces and long input before parsing. "65536"
        // still parses and is then rejected by IsPort, and on early failure port stays 0.
        return value.Length is >= 1 and <= 5
               && value.All(char.IsAsciiDigit)
               && int.TryParse(value, System.Globalization.NumberStyles.None,
                   System.Globalization.CultureInfo.InvariantCulture, out port)
               && IsPort(port);
    }

    internal static byte[] Create(int applicationPort, int upstreamPort, string password)
    {
        if (!IsPort(applicationPort)) throw new ArgumentOutOfRangeException(nameof(applicationPort));
        // Equal ports would point the upstream at the proxy's own loopback listener.
        if (!IsPort(upstreamPort) || applicationPort == upstreamPort)
            throw new ArgumentOutOfRangeException(nameof(upstreamPort));
        ArgumentException.ThrowIfNullOrEmpty(password);

        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            log = new { loglevel = "none" },
            inbounds = new[]
            {
                new
                {
                    listen = Loopback,
                    port = applicationPort,
                    protocol = "http",
                    tag = "app-only",
                    settings = new
                    {
                        allowTransparent = false,
                        accounts = new[] { new { user = Username, pass = password } }
                    }
                }
            },
            outbounds = new object[]
            {
                new { protocol = "blackhole", tag = "deny" },
                new
                {
                    protocol = "socks", tag = "local-upstream",
                    settings = new
                    {
                        servers = new[] { new { address = Loopback, port = upstreamPort } }
                    }
                }
            },
            routing = new
            {
                domainStrategy = "AsIs",
                rules = new object[]
                {
                    new
                    {
                        // Rules are tried in order, so local names are denied before the general
                        // name rule could send them upstream.
                        type = "field", inboundTag = new[] { "app-only" },
                        domain = LocalNames, outboundTag = "deny"
                    },
                    new
                    {
                        type = "field", inboundTag = new[] { "app-only" },
                        domain = new[] { NamedWebRule },
                        port = "443", network = "tcp", outboundTag = "local-upstream"
                    }
                }
            }
        });
    }

    private static bool IsPort(int port) => port is >= 1 and <= 65535;
}
