using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Security;
using MELRAVAN.Common.Vpn;
using MELRAVAN.Common.Vpn.Wireguard;
using Xunit;

namespace MELRAVAN.Tests.Core;

public class WgConfigTests
{
    private const string Psk = "q1w2e3r4t5y6u7i8o9p0a1s2d3f4g5h6j7k8l9z0x1c=";

    /// <summary>
    /// The subnets include a default route and an entry with a leading space, to exercise trimming
    /// and global-mode handling.
    /// </summary>
    private static WgConfigData Data(bool global, bool lan, string endpoint = "vpn.cloud.example:51820", string psk = Psk)
        => new WgConfigData(global, lan,
            new VpnUserInfoV3 { Address = "10.9.0.2/32", PrivateKey = "PRIV" },
            new VpnGlobalInfoV3
            {
                Dns = new List<string> { "10.0.0.53" },
                DomainSuffix = new List<string> { "corp.example" },
                ServerPubKey = "PUB",
                ServerEndpoint = endpoint,
                Subnets = new List<string> { "10.0.0.0/24", "0.0.0.0/0", " 10.1.0.0/16" },
            },
            psk);

    [Fact]
    public void SiteTunnel_ComposesInterfaceAndPeer()
    {
        // Outside global mode the subnets stay in the given order, only trimmed. MTU is 1280 and
        // keepalive is 25 s.
        Assert.Equal(
            "[Interface]\nMTU=1280\nAddress = 10.9.0.2/32\nPrivateKey = PRIV\nDNS = 10.0.0.53,corp.example\n\n" +
            "[Peer]\nPublicKey = PUB\nEndpoint = vpn.cloud.example:51820\nPersistentKeepalive = 25\n" +
            "PresharedKey = " + Psk + "\nAllowedIPs = 10.0.0.0/24,0.0.0.0/0,10.1.0.0/16",
            WgConfigHelper.RecomposeConfig(Data(global: false, lan: false)));
    }

    [Fact]
    public void GlobalMode_ReplacesDefaultRouteByLanPolicy()
    {
        Assert.EndsWith("\nAllowedIPs = 10.0.0.0/24,10.1.0.0/16,0.0.0.0/0,::/0",
            WgConfigHelper.RecomposeConfig(Data(global: true, lan: false)));
        // LAN allowed: the two /1 halves per family leave the local routes more specific
        Assert.EndsWith("\nAllowedIPs = 10.0.0.0/24,10.1.0.0/16,0.0.0.0/1,128.0.0.0/1,::/1,8000::/1",
            WgConfigHelper.RecomposeConfig(Data(global: true, lan: true)));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData(":51820")]
    [InlineData("vpn.cloud.example")]
    public void MissingEndpoint_RefusesToCompose(string endpoint)
    {
        // An endpoint with no host or no port yields an empty config rather than a peer without an
        // endpoint.
        Assert.Equal(string.Empty, WgConfigHelper.RecomposeConfig(Data(false, false, endpoint)));
        // The endpoint check only objects when split VPN is off, since split mode does not use
        // this endpoint.
        Assert.NotNull(WgConfigHelper.CheckServerEndpointAvailable(isSplitEnabled: false, endpoint));
        Assert.Null(WgConfigHelper.CheckServerEndpointAvailable(isSplitEnabled: true, endpoint));
    }

    [Fact]
    public void EndpointChange_CountsOnlyValidNewValues()
    {
        Assert.True(WgConfigHelper.HasServerEndpointChanged("a.example:1", "b.example:1"));
        Assert.False(WgConfigHelper.HasServerEndpointChanged("a.example:1", "a.example:1"));
        // An empty new value never counts as a change, so a missing value cannot replace a good
        // endpoint.
        Assert.False(WgConfigHelper.HasServerEndpointChanged("a.example:1", ""));
    }

    [Fact]
    public void PresharedKey_WithControlCharactersIsLeftOut()
    {
        // A newline in the key would start a new directive line. The whole key line is left out,
        // so PostUp never appears.
        var config = WgConfigHelper.RecomposeConfig(Data(false, false, psk: Psk + "\nPostUp = id"));
        Assert.DoesNotContain("PresharedKey", config);
        Assert.DoesNotContain("PostUp", config);
        Assert.DoesNotContain("PresharedKey", WgConfigHelper.RecomposeConfig(Data(false, false, psk: null)));

        Assert.Null(PresharedKeySafety.UnsafeCharClass(Psk));
        Assert.Equal("newline", PresharedKeySafety.UnsafeCharClass("ab\rcd"));
        Assert.Equal("control", PresharedKeySafety.UnsafeCharClass("ab\0cd"));
    }

    [Fact]
    public void Mtu_WireGuardRangeWithoutSplit()
    {
        Assert.True(VpnMtu.IsValid(VpnMtu.GetDefaultMtu()));
        Assert.True(VpnMtu.IsValid(1420));
        // The valid range is 1280 to 1420 inclusive, and the split VPN minimum lies outside it.
        Assert.False(VpnMtu.IsValid(1279));
        Assert.False(VpnMtu.IsValid(1421));
        Assert.False(VpnMtu.IsValid(VpnMtu.SplitVpnMin));
        Assert.Equal(1280, VpnMtu.GetMinMtu());
    }
}
