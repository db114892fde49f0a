using System.Reflection;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Vpn;
using MELRAVAN.Feature.WiredAuth;
using MELRAVAN.Platform.Linux;
using MELRAVAN.PrivilegedHelper.Linux;
using Xunit;

namespace MELRAVAN.Tests.Platform;

// What the Linux services hand to nmcli, gio and the privileged helper, checked against the
// helper's own validators.
public class PlatformJobTests
{
    /// <summary>
    /// 43 'B's plus one '=' give 44 characters, the base64 length of a 32-byte WireGuard key. One
    /// value serves as both private and server public key.
    /// </summary>
    private static readonly string Key = new string('B', 43) + "=";

    [Fact]
    public void Wifi_ProbedSecurityGivesAKeyfileTheHelperInstalls()
    {
        // nmcli -t -f SSID,SECURITY escapes ':' and '\' inside the SSID.
        const string nmcliOutput = "Guest:\nOffice\\:5G:WPA3\nOffice\\:5G:WPA2\n";
        // The unescaped SSID; the parser must match it against the "Office\:5G" form and not
        // against the "Guest" row.
        const string ssid = "Office:5G";

        // Two rows carry this SSID, and the expected result is the first one, WPA3.
        var security = LinuxWifiService.ParseSsidSecurity(nmcliOutput, ssid);
        // WPA3 alone with a password must resolve to SAE, not WPA-PSK.
        var keyMgmt = LinuxWifiService.ResolvePersonalKeyMgmt(security, hasPassword: true);
        var name = LinuxWifiService.WifiConnectionName(ssid);
        var keyfile = LinuxWifiService.BuildPersonalKeyfileContent(name, ssid, keyMgmt, "secret-psk");

        Assert.Equal("WPA3", security);
        Assert.Equal("sae", keyMgmt);
        Assert.Matches(NmConnectionOps.ConnectionNameRegex, name);
        // The helper's own validator runs here, so a keyfile it would refuse to install fails this
        // test.
        Assert.True(NmConnectionOps.IsValidKeyfileBody(keyfile, out var error, name), error);
        // '\r' is stripped so the check holds whichever newline the builder writes.
        Assert.Contains("key-mgmt=sae\npsk=secret-psk\n", keyfile.Replace("\r", ""));
    }

    [Fact]
    public void WiredAuth_KeyfileNamesTheCaFileTheHelperWrites()
    {
        var name = LinuxNetworkAuthService.ConnectionName("enp0s31f6");
        var cred = new WiredAuthCred { CertFingerPrint = new string('a', 40), Username = "alice", Password = "pw" };

        var keyfile = LinuxNetworkAuthService.BuildKeyfileContent(name, "enp0s31f6", cred, LinuxWifiService.EapCaCertPath(name));

        Assert.Matches(NmConnectionOps.ConnectionNameRegex, name);
        Assert.True(NmConnectionOps.IsValidKeyfileBody(keyfile, out var error, name), error);
        // The keyfile and the helper each derive the CA path from the connection name. If they
        // differed, the keyfile would name a file the helper never writes.
        Assert.Contains("ca-cert=" + NmConnectionOps.CaCertPath(name), keyfile);
        Assert.Contains("interface-name=enp0s31f6", keyfile);
    }

    [Fact]
    public void Keyfiles_EscapeBackslashesAndALeadingSpace_SoNetworkManagerReadsTheValuesGiven()
    {
        var name = LinuxNetworkAuthService.ConnectionName("eth0");
        // The username holds a backslash, and the password a leading space and a backslash, the
        // characters a keyfile value must escape.
        var cred = new WiredAuthCred { CertFingerPrint = new string('a', 40), Username = "CORP\\alice", Password = " p\\w" };

        var wired = LinuxNetworkAuthService.BuildKeyfileContent(name, "eth0", cred, LinuxWifiService.EapCaCertPath(name)).Replace("\r", "");
        var wifi = LinuxWifiService.BuildPersonalKeyfileContent(LinuxWifiService.WifiConnectionName("Cafe"), "Cafe", "wpa-psk", "pa\\ss").Replace("\r", "");

        // Each '\' is doubled and a leading space becomes '\s', so " p\w" is written as "\sp\\w".
        Assert.Contains("\nidentity=CORP\\\\alice\n", wired);
        Assert.Contains("\npassword=\\sp\\\\w\n", wired);
        Assert.Contains("\npsk=pa\\\\ss\n", wifi);
        Assert.True(NmConnectionOps.IsValidKeyfileBody(wired, out var error, name), error);
    }

    [Fact]
    public void WireGuard_ConfigSentForAFullTunnelPassesTheHelperSanitizer()
    {
        var user = new VpnUserInfoV3 { Address = "10.8.0.2/32", PrivateKey = Key };
        var global = new VpnGlobalInfoV3
        {
            ServerEndpoint = "vpn.example.com:51820",
            ServerPubKey = Key,
            Dns = ["10.8.0.1"],
            Subnets = ["192.168.10.0/24"],
        };

        // As LinuxWgClient.Connect composes it, with LAN access allowed (the /1 halves).
        var body = LinuxWgClient.NormalizeDefaultRouteForLinux(
            WgConfigHelper.RecomposeConfig(new WgConfigData(true, true, user, global)));
        // The sanitizer sees the config after the /1 halves have been folded into /0 routes.
        var sanitized = WgConfigSanitizer.Sanitize(body);

        Assert.Contains("AllowedIPs = 192.168.10.0/24,0.0.0.0/0,::/0", body);
        Assert.Contains("Endpoint = vpn.example.com:51820", sanitized);
        Assert.Contains("192.168.10.0/24", sanitized);
        Assert.Contains("0.0.0.0/0", sanitized);
        // The sanitizer must not turn the folded default route back into halves.
        Assert.DoesNotContain("128.0.0.0/1", sanitized);
    }

    [Fact]
    public void DriveMount_GioUrlCarriesDomainUserAndEscapedShare_AndListingIsReadBack()
    {
        // SplitDomainUser fills out-parameters, which reflection writes back into parts[1] and
        // parts[2] after Invoke.
        var split = Private("SplitDomainUser");
        object[] parts = ["CORP\\alice", null!, null!];
        split.Invoke(null, parts);
        var url = (string)Private("BuildSmbUri").Invoke(null, ["10.0.0.5", "Team Share", parts[1], parts[2]])!;

        Assert.Equal("smb://CORP;alice@10.0.0.5/Team%20Share", url);

        // A `gio mount -l` line names the mount by the URL it was mounted with.
        var hostShare = Private("ExtractHostShare").Invoke(null, [url + "/"]);
        Assert.Equal(("10.0.0.5", "Team Share"), ((string, string))hostShare!);
    }

    /// <summary>
    /// The private methods are found by name, so renaming one fails these tests at run time, not at
    /// build time.
    /// </summary>
    private static MethodInfo Private(string name) =>
        typeof(LinuxDriveMountService).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!;
}
