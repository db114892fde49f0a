using Identity.Net.Json;
using Identity.Net.Mvvm;
using Identity.Net.Rpc;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.ScreenShare;
using MELRAVAN.Common.Vpn;
using MELRAVAN.Platform.Linux;
using MELRAVAN.Platform.Linux.Common.ScreenShare;
using MELRAVAN.PrivilegedHelper.Linux;
using MELRAVAN.Tests.Daemon;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MELRAVAN.Tests.Platform;

// The Linux services as LinuxPlatform.Register joins them, in the daemon tests' collection: it runs
// alone with XDG_RUNTIME_DIR / XDG_CONFIG_HOME / XDG_DATA_HOME pointed at temporary directories, so
// the service locator and the runtime-dir sockets are this class's own while it runs.
[Collection("Daemon socket")]
public class PlatformSocketTests(DaemonSocketFixture fixture)
{
    internal static IServiceProvider RegisterPlatform()
    {
        var services = new ServiceCollection();
        LinuxPlatform.Register(services);
        var provider = services.BuildServiceProvider();
        ServiceLocator.Initialize(provider);
        return provider;
    }

    [Fact]
    public void Register_JoinsOneInstancePerLinuxService()
    {
        var provider = RegisterPlatform();

        Assert.IsType<LinuxServiceIpc>(PlatformServices.ServiceIpc);
        Assert.IsType<LinuxWifiService>(PlatformServices.Wifi);
        Assert.IsType<LinuxNetworkAuthService>(PlatformServices.NetworkAuth);
        Assert.IsType<LinuxVpnClientFactory>(PlatformServices.VpnClientFactory);
        Assert.Same(PlatformServices.CredentialVault, PlatformServices.CredentialVault);
        Assert.Same(provider.GetRequiredService<LinuxScreenShareAvailability>(), provider.GetRequiredService<IScreenShareAvailability>());
    }

    [Fact]
    public void ServiceIpc_CarriesARunCommandToTheDaemonAndItsReplyBack()
    {
        RegisterPlatform();
        using var daemon = new DaemonUnderTest(fixture);

        // WgHelper.SendDisconnectCommand's request, through LinuxServiceIpc's frames.
        SimpleResponse reply = new RunCommandInfo { Type = RunCommandInfo.CmdType.WireGuard, ArgumentValue = "ui-vpn" }
            .GetCommandResponse();

        Assert.True(reply.Result);
        Assert.Equal("wg-down ui-vpn ok", reply.Message);
        Assert.Equal(["wg-down ui-vpn"], daemon.Helper.Calls);
    }

    [Fact]
    public void SplitVpn_AgentConfigIsOneTheHelperKeeps()
    {
        RegisterPlatform();
        var client = new LinuxSplitVpnClient();

        var json = client.GenerateConfig(true, string.Empty).GetAwaiter().GetResult().SerializeObject();
        // The helper allows agent logs under the user's state log dir only (SplitOps.ResolveUserLogDir).
        var logDir = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, ".local/state/BrariRia-Endpoint/log");
        var kept = SplitConfigSanitizer.Sanitize(json, logDir);

        Assert.Contains("\"addr\":\"127.0.0.1:6068\"", kept);
        Assert.Contains(client.Token, kept);
        Assert.Contains(Path.Combine(logDir, "vpn-agent.log"), kept);
    }

    [Fact]
    public void KeyringKey_ALookupTheKeyringFailsIsNoMissingKey_SoNoNewKeyReplacesIt()
    {
        // secret-tool exits 1 both for no match and, with its message on stderr, for an error.
        var bin = Directory.CreateDirectory(Path.Combine(fixture.Root, "bin")).FullName;
        var stored = Path.Combine(fixture.Root, "stored");
        File.WriteAllText(Path.Combine(bin, "secret-tool"), $"""
            #!/bin/sh
            case "$1 $2" in
              "lookup melravan-probe") exit 1 ;;
              lookup*) echo "secret-tool: Cannot get secret of a locked object" >&2; exit 1 ;;
            esac
            touch {stored}
            """);
        File.SetUnixFileMode(Path.Combine(bin, "secret-tool"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            Assert.Null(LibsecretSecret.GetOrCreateKey("platform-test", "master-key", 32, "test key"));
            Assert.False(File.Exists(stored));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void SingleInstance_SecondLaunchHandsItsArgumentsToTheFirst()
    {
        using var first = new LinuxSingleInstanceGuard();
        using var second = new LinuxSingleInstanceGuard();
        var received = new TaskCompletionSource<string[]>();
        first.SecondInstanceArgs += args => received.TrySetResult(args);

        // argv as Program hands it on: the program itself, then the deep link the desktop passed
        string[] argv = ["/usr/lib/BrariRia-Endpoint/MELRAVAN.Avalonia", "identity-standard://identity-standard/?url=https%3A%2F%2Flink.cloud.example%2F%3Fid%3DL1"];
        Assert.True(first.TryAcquire("platform-test", []));
        Assert.False(second.TryAcquire("platform-test", argv));

        Assert.True(received.Task.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal(argv, received.Task.Result);
        // what the first copy's Program takes from them for AppModel.HandleCommandLine
        Assert.True(MELRAVAN.Avalonia.AvaloniaArgvUri.TryExtractDeepLinkUri(received.Task.Result, out var link));
        Assert.Equal(argv[1], link);
    }
}
