extern alias daemon;

using System.Net.Sockets;
using daemon::MELRAVAN.Common.Pipes;
using Xunit;

namespace MELRAVAN.Tests.Daemon;

// The rules the daemon's jobs rest on: who may ask, how much, and for what.
[Collection("Daemon socket")]
public class DaemonRuleTests(DaemonSocketFixture fixture)
{
    [Fact]
    public void UnverifiedPeer_IsRefusedBeforeAnyHandler()
    {
        // The expected app executable differs from this test process, so the peer check fails.
        using var daemon = new DaemonUnderTest(fixture, appExe: "/usr/lib/BrariRia-Endpoint/MELRAVAN.Avalonia");

        var reply = daemon.Send(STDMessageType.STD_RUN_COMMAND_REQUEST, new { Type = 1, ArgumentValue = "ui-vpn" });

        Assert.False(reply!["Result"].GetBoolean());
        Assert.Equal("request refused: peer is not the app", reply["Message"].GetString());
        Assert.Empty(daemon.Helper.Calls);
    }

    [Fact]
    public void FrameOverOneMiB_IsDroppedUnread()
    {
        using var daemon = new DaemonUnderTest(fixture);
        using var socket = daemon.Connect();

        // A four-byte length prefix in host byte order, one byte over 1 MiB: 1,048,577.
        socket.Send(BitConverter.GetBytes((1 << 20) + 1));
        socket.Send(new byte[64 * 1024]);

        // The daemon drops the connection without replying. A null reply is turned into a throw so
        // that both outcomes pass.
        Assert.ThrowsAny<Exception>(() => DaemonUnderTest.ReadReply(socket) ?? throw new EndOfStreamException());
        Assert.Empty(daemon.Helper.Calls);
    }

    [Fact]
    public void RunCommandStop_RefusesAnInterfaceNameThatIsNoName()
    {
        using var daemon = new DaemonUnderTest(fixture);

        // The semicolon makes the name invalid, and it is refused before any helper call.
        var reply = daemon.Send(STDMessageType.STD_RUN_COMMAND_REQUEST, new { Type = 1, ArgumentValue = "ui-vpn;reboot" });

        Assert.Equal("STOP_VPN: invalid interface name 'ui-vpn;reboot'", reply!["Message"].GetString());
        Assert.Empty(daemon.Helper.Calls);
    }

    [Fact]
    public void InstallCert_RefusesAPathOutsideTheDaemonDataDir()
    {
        var outside = Path.Combine(fixture.Root, "ca.pem");
        File.WriteAllText(outside, "-----BEGIN CERTIFICATE-----");
        var link = Path.Combine(fixture.Dir("XDG_DATA_HOME"), "link.pem");
        // A link inside the data dir that points outside is refused as well, so the check goes by
        // the link's target.
        File.CreateSymbolicLink(link, outside);
        using var daemon = new DaemonUnderTest(fixture);

        foreach (var path in new[] { outside, link })
        {
            var reply = daemon.Send(STDMessageType.InstallCerFile, new { Install = true, Path = path, FingerPrint = new string('A', 40) });
            Assert.False(reply!["Result"].GetBoolean());
        }
        Assert.Empty(daemon.Helper.Calls);
    }

    [Fact]
    public void RunSplitVpn_RefusesAConfigOutsideTheAllowedRoots()
    {
        // The name shares the allowed directory's prefix, so a plain string-prefix check would let
        // it through.
        var outside = Path.Combine(fixture.Dir("XDG_CONFIG_HOME"), "BrariRia-Endpoint2.json");
        File.WriteAllText(outside, "{}");
        using var daemon = new DaemonUnderTest(fixture);

        var reply = daemon.Send(STDMessageType.RunSplitVPN, new { Run = true, ConfigPath = outside });

        Assert.Equal("RunSplitVpn: ConfigPath '" + outside + "' outside allowed XDG roots", reply!["Message"].GetString());
        Assert.Empty(daemon.Helper.Calls);
    }
}
