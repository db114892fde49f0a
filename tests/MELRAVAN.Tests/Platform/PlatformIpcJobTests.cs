using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Identity.Net.Json;
using Identity.Net.Rpc;
using MELRAVAN.Common.Pipes;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.Vpn;
using MELRAVAN.Feature.SSLInspection;
using MELRAVAN.Feature.WiredAuth;
using MELRAVAN.Platform.Linux;
using MELRAVAN.Tests.Daemon;
using Xunit;

namespace MELRAVAN.Tests.Platform;

// Each job that crosses app -> daemon -> helper, from the app's own request object (serialized by
// LinuxServiceIpc) through the real daemon socket to the helper double, and the app's reader of the
// reply. Runs in the daemon tests' collection: the XDG dirs are the fixture's temporary ones.
[Collection("Daemon socket")]
public class PlatformIpcJobTests(DaemonSocketFixture fixture)
{
    [Fact]
    public void VpnUp_ConfigAndSiteReachWgUpOnTheFixedInterface()
    {
        PlatformSocketTests.RegisterPlatform();
        using var daemon = new DaemonUnderTest(fixture);
        const string body = "[Interface]\nPrivateKey = k\n";

        // LinuxWgClient.Connect's request.
        SimpleResponse reply = new RunCommandInfo
        {
            Type = RunCommandInfo.CmdType.ConnectVpn,
            ArgumentValue = body,
            FileName = $"{LinuxWgClient.LinuxInterfaceName}.conf",
            Tag = "UID-VPN-WG-LINUX",
            SiteName = "Office",
            Output = true,
        }.GetCommandResponse();

        Assert.True(reply.Result);
        // The helper receives the fixed interface name, the site and the config text, in that
        // order.
        Assert.Equal([$"wg-up ui-vpn Office {body}"], daemon.Helper.Calls);
        Assert.Equal($"wg-up ui-vpn Office {body} ok", reply.Message);
    }

    [Fact]
    public void SplitVpn_ConfigTheClientWritesIsReadByTheDaemonAndTornDown()
    {
        PlatformSocketTests.RegisterPlatform();
        using var daemon = new DaemonUnderTest(fixture);
        var client = new LinuxSplitVpnClient();
        var paths = PlatformServices.SplitVpnAgentPaths;
        // The generated config is serialized and written as is, the way the client leaves it for
        // the daemon.
        var json = client.GenerateConfig(true, string.Empty).GetAwaiter().GetResult().SerializeObject();
        Directory.CreateDirectory(paths.WorkingDirectory);
        File.WriteAllText(paths.EncryptedConfigPath, json);

        // SendCommand(run: true) without a config sends the file already in place.
        var sent = (bool)typeof(LinuxSplitVpnClient).GetMethod("SendCommand", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(client, [true, null])!;
        // Disconnect brings the agent down through split-down and deletes the config file.
        client.Disconnect();

        Assert.True(sent);
        Assert.Equal(["split-up " + json, "split-down"], daemon.Helper.Calls);
        Assert.False(File.Exists(paths.EncryptedConfigPath));
    }

    [Fact]
    public void CertInstall_FileTheAppWritesIsInsideTheDaemonDataDir()
    {
        PlatformSocketTests.RegisterPlatform();
        using var daemon = new DaemonUnderTest(fixture);
        using var key = ECDsa.Create();
        using var cert = new CertificateRequest("CN=inspection", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
        var pem = cert.ExportCertificatePem();
        // The fingerprint is sent lowercase with colons. The helper call shows it uppercased
        // without them.
        var fingerprint = string.Join(':', Convert.FromHexString(cert.GetCertHashString()).Select(b => b.ToString("x2")));
        // The app's data dir exists once its context has been saved.
        Directory.CreateDirectory(XdgPaths.AppDataHome);

        var installed = (bool)typeof(InspectionManager).GetMethod("InstallCert", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(InspectionManager.GetInstance(), [pem, fingerprint])!;

        Assert.True(installed);
        Assert.Equal([$"cert-install {cert.GetCertHashString()} {pem}"], daemon.Helper.Calls);
        // The temporary .cer file the app wrote for the daemon is removed after the install.
        Assert.False(File.Exists(Path.Combine(XdgPaths.AppDataHome, "BrariRia SSL Certificate.cer")));
    }

    [Fact]
    public void WiredAuth_KeyfileAndCaReachTheHelperAndRemoveProfileUninstalls()
    {
        PlatformSocketTests.RegisterPlatform();
        using var daemon = new DaemonUnderTest(fixture);
        var name = LinuxNetworkAuthService.ConnectionName("enp0s31f6");
        var cred = new WiredAuthCred { CertFingerPrint = new string('A', 40), Username = "alice", Password = "pw" };
        // The keyfile's ca-cert path comes from the Wi-Fi service's EAP CA path for the same
        // connection name.
        var keyfile = LinuxNetworkAuthService.BuildKeyfileContent(name, "enp0s31f6", cred, LinuxWifiService.EapCaCertPath(name));

        // LinuxNetworkAuthService.InstallProfile's request (its nmcli and CA-file checks aside).
        var (ok, message) = WiredAuthIpcData.Send(new WiredAuthIpcData
        {
            Install = true,
            ConnectionName = name,
            KeyfileContent = keyfile,
            CaCertContent = "-----BEGIN CERTIFICATE-----",
        });
        var removed = new LinuxNetworkAuthService().RemoveProfile("enp0s31f6");

        Assert.True(ok);
        Assert.EndsWith(" ok", message);
        Assert.True(removed.IsSuccess);
        // The helper double appends the CA content straight after the keyfile text in its call
        // line.
        Assert.Equal([$"wired-auth-install {name} {keyfile}-----BEGIN CERTIFICATE-----", "wired-auth-uninstall " + name], daemon.Helper.Calls);
    }

    [Fact]
    public void AppPresence_TheAppsPidIsRegisteredAndSaysGoodbye()
    {
        PlatformSocketTests.RegisterPlatform();
        using var daemon = new DaemonUnderTest(fixture);

        // What App sends at start and at exit, fire-and-forget.
        PlatformServices.ServiceIpc.Send(STDMessageType.AppPresence, new AppPresenceData { Pid = Environment.ProcessId });
        // Presence messages are fire-and-forget with no reply, so the test polls for up to 5 s.
        Assert.True(SpinWait.SpinUntil(() => daemon.Monitor.Pids.Contains(Environment.ProcessId), 5_000));
        PlatformServices.ServiceIpc.Send(STDMessageType.AppPresence, new AppPresenceData { Pid = Environment.ProcessId, Goodbye = true });
        Assert.True(SpinWait.SpinUntil(() => daemon.Monitor.Pids.Count == 0, 5_000));
    }
}
