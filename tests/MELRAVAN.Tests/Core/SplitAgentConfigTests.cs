using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Json.SplitVPN;
using Xunit;

namespace MELRAVAN.Tests.Core;

public class SplitAgentConfigTests
{
    /// <summary>
    /// A well-formed key. The tests append control characters to it to get one that must be
    /// refused.
    /// </summary>
    private const string Psk = "q1w2e3r4t5y6u7i8o9p0a1s2d3f4g5h6j7k8l9z0x1c=";

    private static VpnGlobalInfoV3 Site(string id, string endpoint)
        => new() { Id = id, SiteId = "site-" + id, SiteName = "Site " + id, ServerEndpoint = endpoint, ServerPubKey = "PUB-" + id };

    private static VpnUserService Users(params string[] ids)
        => new() { List = ids.Select(id => new VpnUserInfoV3 { SiteId = "site-" + id, Address = "10.9.0." + ids.Length + "/32", PrivateKey = "PRIV-" + id }).ToList() };

    private static VpnGlobalService Global(string type, params VpnSplitInfo.TunnelRule[] tunnel) => new()
    {
        Splitting = new VpnSplitInfo
        {
            Type = type,
            Tunnel = tunnel.ToList(),
            Bypass = new List<VpnSplitInfo.SplitRule> { new() { Type = "ip_cidr", Value = "192.168.0.0/16" } },
            Dns = new List<string> { "10.0.0.53" },
            TestUrl = "https://probe.cloud.example/",
        },
    };

    [Fact]
    public void TwoSites_RouteByRuleAndFallBackToFastest()
    {
        var rule = new VpnSplitInfo.TunnelRule { Type = "domain", MatchType = "suffix", Value = "corp.example", VpnIds = new List<string> { "b" } };
        // Site c has an empty endpoint and no matching user, and it gets no outbound: only wg-a
        // and wg-b appear.
        var config = new SplitAgentConfig(Global("split", rule), Users("a", "b"),
            new List<VpnGlobalInfoV3> { Site("a", "a.cloud.example:51820"), Site("b", "b.cloud.example:51821"), Site("c", "") },
            "tok", 9090, "172.16.0.1", Psk);

        // The order is direct first, then one wg-<id> per usable site, with urltest-all last over
        // all site outbounds.
        Assert.Equal(new[] { "direct", "wg-a", "wg-b", "urltest-all" }, config.Outbounds.Select(o => o.Tag));
        Assert.Equal(new[] { "wg-a", "wg-b" }, config.Outbounds.Single(o => o.Tag == "urltest-all").Outbounds);
        var peer = config.Outbounds.Single(o => o.Tag == "wg-b").Peers.Single();
        // The endpoint string is split at the colon into host and port, and the key passed in is
        // stamped on every peer.
        Assert.Equal(("b.cloud.example", 51821, Psk), (peer.Address, peer.Port, peer.PreSharedKey));

        var rules = config.Route.Rules;
        // DNS hijacking has to be the first route rule so that no other rule claims DNS traffic
        // first.
        Assert.Equal("hijack-dns", rules[0].Action);
        Assert.Equal(new[] { "corp.example" }, rules.Single(r => r.Outbound == "wg-b").DomainSuffixs);
        Assert.Equal(new[] { "192.168.0.0/16" }, rules.Single(r => r.Outbound == "direct").IpCidr);
        Assert.Equal("urltest-all", config.Route.Final);

        Assert.Equal("dns-hub", config.Dns.Final);
        // The given tun address is emitted as a /30.
        Assert.Equal(new[] { "172.16.0.1/30" }, config.Tun.Address);
        // The HTTP API listens only on loopback, on the port given.
        Assert.Equal(("tok", "127.0.0.1:9090"), (config.Http.Token, config.Http.Address));
    }

    [Fact]
    public void SingleSite_BindsDirectlyWithoutUrltest()
    {
        var shortest = new VpnSplitInfo.TunnelRule { Type = "ip_cidr", Value = "10.20.0.0/16", ShortestPath = true };
        // No preshared key is passed here, so the key parameter is optional.
        var config = new SplitAgentConfig(Global("split", shortest), Users("a"),
            new List<VpnGlobalInfoV3> { Site("a", "a.cloud.example:51820") }, "tok", 9090, "172.16.0.1");

        Assert.DoesNotContain(config.Outbounds, o => o.Type == "urltest");
        // With one site there is nothing to compare, so the site outbound itself is the fallback.
        Assert.Equal("wg-a", config.Route.Final);
        Assert.Equal(new[] { "10.20.0.0/16" }, config.Route.Rules.Single(r => r.Outbound == "wg-a" && r.IpCidr != null).IpCidr);
    }

    [Fact]
    public void TunnelMode_SendsTheRestDirect()
    {
        var config = new SplitAgentConfig(Global("tunnel"), Users("a", "b"),
            new List<VpnGlobalInfoV3> { Site("a", "a.cloud.example:51820"), Site("b", "b.cloud.example:51820") }, "tok", 9090, "172.16.0.1");

        // In "tunnel" mode only rule traffic goes through a site, so unmatched traffic and DNS
        // stay local.
        Assert.Equal("direct", config.Route.Final);
        Assert.Equal("dns-local", config.Dns.Final);
    }

    [Fact]
    public void UnsafePresharedKey_IsNotStamped()
    {
        // A trailing newline or an empty string makes the key unusable, and null means no
        // PresharedKey is emitted.
        Assert.Null(SplitAgentConfig.ResolvePeerPreSharedKeyForEmission(Psk + "\n"));
        Assert.Null(SplitAgentConfig.ResolvePeerPreSharedKeyForEmission(""));
        Assert.Equal(Psk, SplitAgentConfig.ResolvePeerPreSharedKeyForEmission(Psk));
    }

    [Fact]
    public void CapturedResolvers_InsideTheTunSubnetAreDropped()
    {
        Assert.Equal(new[] { "172.16.0.8", "1.1.1.1" },
            SplitAgentConfig.ExcludeTunSubnet(new[] { "172.16.0.2", "172.16.0.8", "1.1.1.1", "172.16.0.3" }, "172.16.0.1"));
        // A tun address that does not parse leaves the list untouched.
        Assert.Equal(new[] { "172.16.0.2" }, SplitAgentConfig.ExcludeTunSubnet(new[] { "172.16.0.2" }, "not-an-ip"));
    }
}
