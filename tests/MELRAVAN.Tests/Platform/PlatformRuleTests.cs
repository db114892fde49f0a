using System.Text.Json;
using MELRAVAN.Platform.Linux;
using MELRAVAN.PrivilegedHelper.Linux;
using Xunit;

namespace MELRAVAN.Tests.Platform;

// The rules the Linux services' jobs rest on.
public class PlatformRuleTests
{
    [Fact]
    public void DefaultRoute_OnlyAllowedIpsHalvesBecomeTheLinuxDefaultRoutes()
    {
        var config = "[Peer]\nEndpoint = 128.0.0.1:51820\nAllowedIPs = 10.0.0.0/16, 0.0.0.0/1, 128.0.0.0/1, fd00::/8, ::/1, 8000::/1";

        var normalized = LinuxWgClient.NormalizeDefaultRouteForLinux(config);

        // Each pair of halves collapses to one default route at the first half's position, and the
        // spaces after commas are dropped.
        Assert.Equal("[Peer]\nEndpoint = 128.0.0.1:51820\nAllowedIPs = 10.0.0.0/16,0.0.0.0/0,fd00::/8,::/0", normalized);
    }

    /// <summary>
    /// Mixed WPA2/WPA3 falls back to wpa-psk. With no security and no password, no key-mgmt and no
    /// [wifi-security] section are written.
    /// </summary>
    [Theory]
    [InlineData("WPA2 WPA3", true, "wpa-psk")]
    [InlineData("WPA3", true, "sae")]
    [InlineData("OWE", false, "owe")]
    [InlineData("", false, null)]
    public void WifiKeyMgmt_FollowsTheAdvertisedSecurity_AndAnOpenProfileIsStillInstallable(string security, bool hasPassword, string? expected)
    {
        var keyMgmt = LinuxWifiService.ResolvePersonalKeyMgmt(security, hasPassword);
        var name = LinuxWifiService.WifiConnectionName("Cafe");
        var keyfile = LinuxWifiService.BuildPersonalKeyfileContent(name, "Cafe", keyMgmt, hasPassword ? "pw" : null);

        Assert.Equal(expected, keyMgmt);
        Assert.Equal(expected != null, keyfile.Contains("[wifi-security]"));
        Assert.True(NmConnectionOps.IsValidKeyfileBody(keyfile, out var error, name), error);
    }

    [Fact]
    public void WiredAuth_NeedsOurConnectionUp_AValidFingerprint_AndSingleLineValues()
    {
        // The space in the interface name is replaced by '_'.
        var name = LinuxNetworkAuthService.ConnectionName("eth 0");

        Assert.Equal("BrariRia-Endpoint-WiredAuth-eth_0", name);
        // Auth counts as up only at state 100 and with this connection active; connecting (70) or
        // another profile is false.
        Assert.True(LinuxNetworkAuthService.ParseAuthState("GENERAL.STATE:100 (connected)\nGENERAL.CONNECTION:" + name + "\n", name));
        Assert.False(LinuxNetworkAuthService.ParseAuthState("GENERAL.STATE:100 (connected)\nGENERAL.CONNECTION:Wired connection 1\n", name));
        Assert.False(LinuxNetworkAuthService.ParseAuthState("GENERAL.STATE:70 (connecting)\nGENERAL.CONNECTION:" + name + "\n", name));

        // A colon-separated lowercase 20-byte fingerprint is normalised to 40 uppercase hex digits
        // without colons.
        var colonFp = string.Join(':', Enumerable.Repeat("ab", 20));
        Assert.Equal("/usr/local/share/ca-certificates/BrariRia-Endpoint-" + string.Concat(Enumerable.Repeat("AB", 20)) + ".crt",
            LinuxNetworkAuthService.ResolveCaCertPath(colonFp));
        // Non-hex digits and a wrong length both give null.
        Assert.Null(LinuxNetworkAuthService.ResolveCaCertPath(new string('g', 40)));
        Assert.Null(LinuxNetworkAuthService.ResolveCaCertPath("abcd"));

        // A newline would start a new keyfile line, here a section header. ';', '=' and '#' inside
        // a value are accepted.
        Assert.True(LinuxNetworkAuthService.HasUnsafeKeyfileValue("pw\n[connection]"));
        Assert.False(LinuxNetworkAuthService.HasUnsafeKeyfileValue("p;w=x#"));
    }

    [Fact]
    public void ServiceIpcReply_UnwrapsToPlainValues_DroppingNullMembersButNotNullArrayItems()
    {
        // 5 fits an int, 3000000000 exceeds int.MaxValue (2147483647) and must come back as a
        // long, and 1.5 as a double.
        using var doc = JsonDocument.Parse("{\"Result\":true,\"Code\":5,\"Big\":3000000000,\"Ratio\":1.5,\"Nested\":{\"a\":null,\"b\":[null,\"x\"]}}");

        var value = (Dictionary<string, object?>)LinuxServiceIpc.UnwrapJsonElement(doc.RootElement);

        Assert.Equal(true, value["Result"]);
        Assert.Equal(5, value["Code"]);
        Assert.Equal(3000000000L, value["Big"]);
        Assert.Equal(1.5, value["Ratio"]);
        var nested = (Dictionary<string, object?>)value["Nested"]!;
        Assert.False(nested.ContainsKey("a"));
        // Null object members are dropped, but array nulls stay so item positions are kept.
        Assert.Equal(new List<object?> { null, "x" }, nested["b"]);
    }

    [Fact]
    public void WireGuardPresence_IsTheUiVpnInterface_AndAFailedProbeMeansNone()
    {
        // Only the ui-vpn interface under /sys/class/net is looked for. A probe that throws counts
        // as no tunnel.
        Assert.Equal(["ui-vpn"], LinuxWireGuardNative.ProbeInstalledTunnels(path => path == "/sys/class/net/ui-vpn"));
        Assert.Empty(LinuxWireGuardNative.ProbeInstalledTunnels(_ => false));
        Assert.Empty(LinuxWireGuardNative.ProbeInstalledTunnels(_ => throw new IOException("sysfs gone")));
    }
}
