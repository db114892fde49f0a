extern alias daemon;

using System.Net.Sockets;
using System.Text.Json;
using daemon::MELRAVAN.Common.Pipes;
using daemon::MELRAVAN.Daemon.Linux;
using daemon::MELRAVAN.Daemon.Linux.Privilege;
using Xunit;

namespace MELRAVAN.Tests.Daemon;

/// <summary>
/// A temporary runtime dir (the socket), data dir (certs) and config dir (split configs), set in
/// this process's environment for the daemon tests, which therefore run alone.
/// </summary>
public sealed class DaemonSocketFixture : IDisposable
{
    private static readonly string[] Vars = ["XDG_RUNTIME_DIR", "XDG_DATA_HOME", "XDG_CONFIG_HOME"];
    private readonly Dictionary<string, string?> _saved = new();
    public readonly string Root = Directory.CreateTempSubdirectory("daemon-test-").FullName;

    public DaemonSocketFixture()
    {
        foreach (var name in Vars)
        {
            _saved[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, Directory.CreateDirectory(Path.Combine(Root, name)).FullName);
        }
    }

    public string Dir(string name) => Environment.GetEnvironmentVariable(name)!;

    public void Dispose()
    {
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(Root, recursive: true);
    }
}

[CollectionDefinition("Daemon socket", DisableParallelization = true)]
public sealed class DaemonSocketCollection : ICollectionFixture<DaemonSocketFixture> { }

/// <summary>Records each privileged call and answers it as done.</summary>
internal sealed class FakeHelper : IPrivilegedHelper
{
    public readonly List<string> Calls = new();

    private Task<HelperResult> Done(string call)
    {
        Calls.Add(call);
        return Task.FromResult(new HelperResult(true, call + " ok"));
    }

    public Task<HelperResult> InstallCertAsync(string certPem, string fingerprint) => Done($"cert-install {fingerprint} {certPem}");
    public Task<HelperResult> UninstallCertAsync(string fingerprint) => Done("cert-uninstall " + fingerprint);
    public Task<HelperResult> WireGuardUpAsync(string interfaceName, string configText, string siteName) => Done($"wg-up {interfaceName} {siteName} {configText}");
    public Task<HelperResult> WireGuardDownAsync(string interfaceName) => Done("wg-down " + interfaceName);
    public Task<HelperResult> SplitVpnUpAsync(string utunnelConfigJson) => Done("split-up " + utunnelConfigJson);
    public Task<HelperResult> SplitVpnDownAsync() => Done("split-down");
    public Task<HelperResult> InstallWiredAuthAsync(string connectionName, string keyfileContent, string caCertContent) => Done($"wired-auth-install {connectionName} {keyfileContent}{caCertContent}");
    public Task<HelperResult> UninstallWiredAuthAsync(string connectionName) => Done("wired-auth-uninstall " + connectionName);
    public Task<HelperResult> ReconcileVpnDnsAsync() => Done("dns-reconcile");
}

/// <summary>
/// The daemon as Program joins it (SocketServer over Program.BuildDispatcher), with a fake helper,
/// and a client that frames requests as the app does (envelope of LinuxServiceIpc, shared codec).
/// </summary>
internal sealed class DaemonUnderTest : IDisposable
{
    public readonly FakeHelper Helper = new();
    public readonly AppPresenceMonitor Monitor = new();
    private readonly SocketServer _server;
    private readonly string _socketPath;

    /// <param name="appExe">the binary accepted as the app; by default this test process</param>
    public DaemonUnderTest(DaemonSocketFixture fixture, string? appExe = null)
    {
        _server = new SocketServer(Program.BuildDispatcher(Helper, Monitor),
            appExe: appExe ?? PeerIdentityChecker.ReadExe(Environment.ProcessId));
        _server.Start();
        _socketPath = Path.Combine(fixture.Dir("XDG_RUNTIME_DIR"), SocketServer.SocketFileName);
    }

    public Socket Connect()
    {
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified) { ReceiveTimeout = 10_000 };
        socket.Connect(new UnixDomainSocketEndPoint(_socketPath));
        return socket;
    }

    /// <summary>Sends one request; returns the reply object, or null when the daemon sent no frame.</summary>
    public Dictionary<string, JsonElement>? Send(STDMessageType type, object data)
    {
        using var socket = Connect();
        Frame.Write(socket, JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["MsgType"] = (byte)type,
            ["Data"] = JsonSerializer.Serialize(data),
        }));
        return ReadReply(socket);
    }

    public static Dictionary<string, JsonElement>? ReadReply(Socket socket)
    {
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(Frame.Read(socket));
        }
        catch (EndOfStreamException)
        {
            return null;
        }
    }

    public void Dispose() => _server.Stop();
}
