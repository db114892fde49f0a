extern alias daemon;

using System.Diagnostics;
using System.Text.Json;
using daemon::MELRAVAN.Common.Pipes;
using Xunit;

namespace MELRAVAN.Tests.Daemon;

// One test per request type the daemon serves, over its real socket.
[Collection("Daemon socket")]
public class DaemonRequestTests(DaemonSocketFixture fixture)
{
    /// <summary>
    /// Twenty colon-joined "ab" pairs. The helper receives them uppercased with the colons removed:
    /// 40 hex characters.
    /// </summary>
    private static readonly string Fingerprint = string.Concat(Enumerable.Repeat("ab:", 19)) + "ab";

    [Fact]
    public void AppPresence_RegistersAndDeregistersWithoutReply()
    {
        using var daemon = new DaemonUnderTest(fixture);

        // AppPresence gets no reply at all, so Send returns null. Registration shows only in the
        // monitor's pid list.
        Assert.Null(daemon.Send(STDMessageType.AppPresence, new { Pid = 4242, Goodbye = false }));
        Assert.Equal([4242], daemon.Monitor.Pids);
        Assert.Null(daemon.Send(STDMessageType.AppPresence, new { Pid = 4242, Goodbye = true }));
        Assert.Empty(daemon.Monitor.Pids);
    }

    [Fact]
    public void InstallCert_ForwardsTheFileInTheDataDirToTheHelper()
    {
        var certPath = Path.Combine(fixture.Dir("XDG_DATA_HOME"), "ca.pem");
        // The file starts with a byte order mark. The helper call shows the mark stripped before
        // the text is forwarded.
        File.WriteAllText(certPath, "\uFEFF-----BEGIN CERTIFICATE-----");
        using var daemon = new DaemonUnderTest(fixture);

        var reply = daemon.Send(STDMessageType.InstallCerFile, new { Install = true, Path = certPath, FingerPrint = Fingerprint });

        Assert.True(reply!["Result"].GetBoolean());
        Assert.Equal(["cert-install ABABABABABABABABABABABABABABABABABABABAB -----BEGIN CERTIFICATE-----"], daemon.Helper.Calls);
    }

    [Fact]
    public void SetWiredAuth_ForwardsTheKeyfileToTheHelper()
    {
        using var daemon = new DaemonUnderTest(fixture);

        var reply = daemon.Send(STDMessageType.SetWiredAuth, new
        {
            Install = true,
            ConnectionName = "BrariRia-Endpoint-WiredAuth-office",
            KeyfileContent = "[connection]\nid=office\n",
        });

        Assert.True(reply!["Result"].GetBoolean());
        Assert.Equal(["wired-auth-install BrariRia-Endpoint-WiredAuth-office [connection]\nid=office\n"], daemon.Helper.Calls);
    }

    [Fact]
    public void RunCommand_StopTakesTheInterfaceDown()
    {
        using var daemon = new DaemonUnderTest(fixture);

        // Type 1 is the stop request. ArgumentValue is the interface name.
        var reply = daemon.Send(STDMessageType.STD_RUN_COMMAND_REQUEST, new { Type = 1, ArgumentValue = "ui-vpn", SiteName = "" });

        // The helper double answers with its call line plus " ok", and the daemon passes that on
        // as Message.
        Assert.Equal("wg-down ui-vpn ok", reply!["Message"].GetString());
        Assert.False(reply["UserDeclined"].GetBoolean());
        Assert.Equal(["wg-down ui-vpn"], daemon.Helper.Calls);
    }

    [Fact]
    public void RunSplitVpn_SendsTheConfigFileTextToTheHelper()
    {
        // The config must sit in the app's own directory under XDG_CONFIG_HOME. A sibling name is
        // refused in DaemonRuleTests.
        var dir = Directory.CreateDirectory(Path.Combine(fixture.Dir("XDG_CONFIG_HOME"), "BrariRia-Endpoint")).FullName;
        var configPath = Path.Combine(dir, "split.json");
        File.WriteAllText(configPath, "{\"tun\":{}}");
        using var daemon = new DaemonUnderTest(fixture);

        // The daemon reads the file itself and forwards its text, not the path, to the helper.
        var reply = daemon.Send(STDMessageType.RunSplitVPN, new { Run = true, ConfigPath = configPath, Dir = "" });

        Assert.True(reply!["Result"].GetBoolean());
        Assert.Equal(["split-up {\"tun\":{}}"], daemon.Helper.Calls);
    }

    [Fact]
    public void KillProcess_EndsTheAppProcess()
    {
        // Never touch an app that is really running here.
        if (Process.GetProcessesByName("MELRAVAN.Avalonia").Length > 0) return;
        // A copy of sleep named like the app, so KillProcess finds it by process name. It runs 60
        // s, long enough to still be alive.
        var app = Path.Combine(fixture.Root, "MELRAVAN.Avalonia");
        File.Copy("/bin/sleep", app, overwrite: true);
        using var victim = Process.Start(app, "60");
        using var daemon = new DaemonUnderTest(fixture);

        Assert.Null(daemon.Send(STDMessageType.KillProcess, new { ProcessName = "MELRAVAN.Avalonia" }));

        // The process must be gone within 5 s of the request.
        Assert.True(victim.WaitForExit(5_000));
    }

    [Fact]
    public void SetRegister_IsAnsweredAsNotImplemented()
    {
        using var daemon = new DaemonUnderTest(fixture);

        // There is no handler for this type. The reply says so and the helper is never called.
        var reply = daemon.Send(STDMessageType.SetRegister, new { Key = "k", Value = "v" });

        Assert.False(reply!["Result"].GetBoolean());
        Assert.Contains("not implemented", reply["Message"].GetString());
        Assert.Empty(daemon.Helper.Calls);
    }
}
