/*
 * Pins the two helpers of ApplicationProxyProfile. Port parsing takes only ASCII digits, allows
 * leading zeros, and rejects zero, values past the port range, signs, spaces and empty text.
 * Create renders a JSON config with a password-protected HTTP inbound on loopback, a blackhole
 * outbound and a SOCKS outbound to the local upstream, and two routing rules. Create's argument
 * checks, covering equal ports, ports out of range and an empty password, are tested separately.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using PriroLin.Desktop.Services;
using Xunit;

namespace PriroLin.AppProxy.Tests;

public sealed class ApplicationProxyProfileTests
{
    /// <summary>
    /// The last case uses non-ASCII decimal digits, which char.IsDigit would accept; it keeps the
    /// parser to ASCII only.
    /// </summary>
    [Theory]
    [InlineData("00080", true, 80)]
    [InlineData("", false, 0)]
    [InlineData("0", false, 0)]
    [InlineData("70000", false, 0)]
    [InlineData("+80", false, 0)]
    [InlineData(" 80", false, 0)]
    [InlineData("٨٠", false, 0)]
    public void TryParsePortAcceptsOnlyAsciiDigitsInRange(string value, bool accepted, int expected)
    {
        Assert.Equal(accepted, ApplicationProxyProfile.TryParsePort(value, out var port));
        // On refusal only the result is checked, because the out value is not specified then.
        if (accepted) Assert.Equal(expected, port);
    }

    [Fact]
    public void CreateWritesAnAuthenticatedLoopbackProxyToTheUpstream()
    {
        using var config = JsonDocument.Parse(ApplicationProxyProfile.Create(41000, 1080, "secret"));
        var root = config.RootElement;

        var inbound = root.GetProperty("inbounds")[0];
        Assert.Equal("http", inbound.GetProperty("protocol").GetString());
        Assert.Equal("127.0.0.1", inbound.GetProperty("listen").GetString());
        Assert.Equal(41000, inbound.GetProperty("port").GetInt32());
        var account = inbound.GetProperty("settings").GetProperty("accounts")[0];
        Assert.Equal("prirolin-app", account.GetProperty("user").GetString());
        Assert.Equal("secret", account.GetProperty("pass").GetString());

        var outbounds = root.GetProperty("outbounds");
        // The tests pin the outbound order as well as the protocols: index 0 is the blackhole,
        // index 1 the SOCKS upstream.
        Assert.Equal("blackhole", outbounds[0].GetProperty("protocol").GetString());
        Assert.Equal("socks", outbounds[1].GetProperty("protocol").GetString());
        var server = outbounds[1].GetProperty("settings").GetProperty("servers")[0];
        Assert.Equal("127.0.0.1", server.GetProperty("address").GetString());
        Assert.Equal(1080, server.GetProperty("port").GetInt32());

        var rules = root.GetProperty("routing").GetProperty("rules");
        // Exactly two rules: the localhost deny rule comes first, then the web rule, so loopback
        // names reach the deny rule before the upstream rule.
        Assert.Equal(2, rules.GetArrayLength());
        Assert.Equal("deny", rules[0].GetProperty("outboundTag").GetString());
        Assert.Contains(rules[0].GetProperty("domain").EnumerateArray(),
            name => name.GetString() == "domain:localhost");
        var web = rules[1];
        Assert.Equal("local-upstream", web.GetProperty("outboundTag").GetString());
        Assert.Equal("tcp", web.GetProperty("network").GetString());
        Assert.Equal("443", web.GetProperty("port").GetString());

        var pattern = web.GetProperty("domain")[0].GetString()!;
        Assert.StartsWith("regexp:", pattern);
        var named = new Regex(pattern["regexp:".Length..]);
        Assert.Matches(named, "www.example.com");
        Assert.DoesNotMatch(named, "192.168.1.10");
        Assert.DoesNotMatch(named, "intranet");
    }

    [Fact]
    public void CreateRefusesEqualOrInvalidPortsAndAnEmptyPassword()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => ApplicationProxyProfile.Create(1080, 1080, "secret"));
        Assert.Throws<ArgumentOutOfRangeException>(() => ApplicationProxyProfile.Create(0, 1080, "secret"));
        Assert.Throws<ArgumentOutOfRangeException>(() => ApplicationProxyProfile.Create(41000, 65536, "secret"));
        Assert.Throws<ArgumentException>(() => ApplicationProxyProfile.Create(41000, 1080, ""));
    }
}
