/*
 * Runs the Linux split-tunnel VPN by driving an external agent process. Connect picks a /30 tunnel
 * address and a free local port, writes the agent config to a file, and asks the agent to start
 * through RunSplitVpnData. It then treats the agent as up once LinuxSplitVpnPresence finds its
 * live process, and opens a websocket to the agent on that port using the per-instance token.
 * Reload rewrites the config and posts a reload request to the same port and token. The static
 * HasSetupConnected flag is shared with the network-change handler that Init registers, which
 * fires the shutdown callback when the agent disappears.
 */
using Identity.Net.Json;
using Identity.Net.Security;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.WebSockets;
using MELRAVAN.Common;
using MELRAVAN.Common.ConsoleConnection;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Json.SplitVPN;
using MELRAVAN.Common.Network;
using MELRAVAN.Common.Pipes;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.Vpn;
using MELRAVAN.Common.Vpn.SplitVpn;
using MELRAVAN.Feature.VpnSession;

namespace MELRAVAN.Platform.Linux;

internal sealed class LinuxSplitVpnClient : IVpnClient
{
    // Hard cap on how long Connect waits for the agent to come up.
    private const int ConnectionWaitTime = 30_000;

    /// <summary>
    /// Resolved in the field initializer, so constructing the client throws immediately if the
    /// paths service is not registered.
    /// </summary>
    private readonly ISplitVpnAgentPaths _paths = PlatformServices.SplitVpnAgentPaths
        ?? throw new InvalidOperationException("ISplitVpnAgentPaths not registered in DI");

    private string EncryptedConfigPath => _paths.EncryptedConfigPath;
    private string WorkingDirectory => _paths.WorkingDirectory;

    public bool IsSplit => true;

    [SuppressMessage("Usage", "CA2213:Disposable fields should be disposed", Justification = "ok")]
    private DataContext? _ctx;

    public string? FailureReason { get; private set; }

    private readonly WebsocketConnector _connector;
    private readonly log4net.ILog _wsLogger = log4net.LogManager.GetLogger("vpn", "vpn");
    /// <summary>
    /// A single-slot semaphore, so at most one websocket connect-and-receive loop runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _sem;

    /// <summary>
    /// A random 32-hex-character secret per instance. It goes into the agent config, and it is the
    /// bearer credential for both the websocket and the reload call.
    /// </summary>
    public readonly string Token = Guid.NewGuid().ToString("N");
    /// <summary>
    /// This is only the starting candidate. TryAllocateAvailablePort overwrites it before each
    /// connect, and Reload reuses whatever value the last connect left.
    /// </summary>
    public int Port { get; private set; } = 6068;
    private string ConnectionWebsocketUrl => $"ws://127.0.0.1:{Port}/connections?interval=2000";

    public VpnGlobalService? GlobalService { get; private set; }
    public VpnUserService? UserService { get; private set; }
    public List<VpnGlobalInfoV3>? AllowedVpns { get; private set; }

    public IPAddress? TunIp { get; private set; }
    /// <summary>
    /// Static, so it is shared by every instance and by the static network handler. Connect sets
    /// it, while Disconnect and OnNetworkChanged recompute or clear it.
    /// </summary>
    public static bool HasSetupConnected { get; private set; }

    public static Action? OnSplitVpnShutdown { get; private set; }

    public LinuxSplitVpnClient()
    {
        _sem = new SemaphoreSlim(1, 1);
        _connector = new WebsocketConnector(
            new CancellationTokenSource(),
            OnWebsocketMessage);
    }

    private void OnWebsocketMessage(byte[] data)
    {
        Logger.Debug(_wsLogger, "split-vpn websocket message: " + System.Text.Encoding.UTF8.GetString(data), Logger.Tag.VPN);
    }

    private Dictionary<string, string>? GetWebsocketHeaders()
    {
        return new Dictionary<string, string>
        {
            { "Authorization", "Bearer " + Token }
        };
    }

    /// <summary>
    /// Walks upward from 6068 past active ports, allowing at most 100 increments. For example, if
    /// 6068 and 6069 are busy, Port ends at 6070 and the result is true. If every port from 6068 to
    /// 6168 is busy, Port stays at 6168 and the result is false.
    /// </summary>
    private bool TryAllocateAvailablePort()
    {
        var ports = NetworkUtils.GetActivePorts();
        Port = 6068;
        var iteration = 0;
        while (iteration++ < 100 && ports.Contains(Port)) Port++;
        return !ports.Contains(Port);
    }

    private void ListenWebsocket()
    {
        // The 2 s delay gives the agent time to open its listener. The semaphore stays held
        // through the whole receive loop, so a second caller waits until that loop ends and then
        // re-checks Connected. The finally block also releases the semaphore on the early return.
        Task.Delay(2000).ContinueWith(async _ =>
        {
            try
            {
                await _sem.WaitAsync();
                if (_connector.Connected) return;

                var connected = await _connector.Connect(ConnectionWebsocketUrl, GetWebsocketHeaders());
                Logger.Info(_wsLogger, $"split-vpn websocket connected: {connected}", Logger.Tag.VPN);
                if (connected) await _connector.ReceiveMessage();
                Logger.Info(_wsLogger, "split-vpn websocket connection end", Logger.Tag.VPN);
            }
            catch (OperationCanceledException)
            {
                Logger.Info(_wsLogger, "split-vpn websocket listener cancelled", Logger.Tag.VPN);
            }
            catch (Exception e)
            {
                Logger.Error(_wsLogger, "split-vpn websocket listen error, ", e, Logger.Tag.VPN);
            }
            finally
            {
                _sem.Release();
            }
        });
    }

    public void CheckWebsocketConnection()
    {
        // This is a cheap pre-check only; ListenWebsocket repeats it under the semaphore.
        if (_connector.Connected) return;
        ListenWebsocket();
    }

    /// <summary>
    /// Depends on SetContext or Reload having filled the services first, because the null-forgiving
    /// operators pass nulls straight through. A null TunIp becomes an empty string in the config.
    /// </summary>
    public async Task<SplitAgentConfig> GenerateConfig(bool isConnect, string presharedKey)
    {
        await OrderVpnsByLocation();
        return new SplitAgentConfig(GlobalService!, UserService!, AllowedVpns!, Token, Port, TunIp?.ToString() ?? string.Empty, presharedKey);
    }

    private void WriteConfigPlaintext(SplitAgentConfig config)
    {
        var json = config.SerializeObject();
        Logger.Info("generate split vpn config: " + json.DesenJsonString(), Logger.Tag.VPN);

        // Working directory is restricted to its owner (0700).
        Directory.CreateDirectory(WorkingDirectory);
        try
        {
            // A chmod failure is logged but not fatal, so the config is still written.
            File.SetUnixFileMode(
                WorkingDirectory,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        catch (Exception e)
        {
            Logger.Warn("chmod 0700 split-vpn working dir failed: " + e.Message, Logger.Tag.VPN);
        }

        // Written to a temp file (0600) first, then moved into place.
        var tmpPath = EncryptedConfigPath + ".tmp";
        var written = false;
        try
        {
            File.WriteAllText(tmpPath, json);
            try
            {
                File.SetUnixFileMode(tmpPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            catch (Exception e)
            {
                Logger.Warn("failed to chmod 0600 split-vpn config tmp: " + e.Message, Logger.Tag.VPN);
            }
            File.Move(tmpPath, EncryptedConfigPath, overwrite: true);
            written = true;
        }
        finally
        {
            // The temp file is deleted only when the write or move failed, and the original
            // exception still propagates.
            if (!written)
            {
                try { File.Delete(tmpPath); }
                catch (Exception e) { Logger.Warn("split-vpn config tmp cleanup failed: " + e.Message, Logger.Tag.VPN); }
            }
        }

        // Each log path the agent will use gets its rotated copies pruned and is made readable by
        // the user before the agent starts.
        foreach (var candidate in EnumerateAgentLogPaths(config.Log))
        {
            FileHelper.PruneRotatedAgentLogs(candidate);
            FileHelper.EnsureUserReadableLogFile(candidate);
        }
        Logger.Info("split-vpn agent log level=" + config.Log?.Level, Logger.Tag.VPN);
    }

    /// <summary>
    /// Yields the Output path plus a sibling "-connection.log", then any stderr redirect path. For
    /// example, "/var/log/a/agent.log" yields "/var/log/a/agent.log" and
    /// "/var/log/a/agent-connection.log". A null log yields nothing.
    /// </summary>
    internal static IEnumerable<string> EnumerateAgentLogPaths(LogConfig? log)
    {
        if (!string.IsNullOrEmpty(log?.Output))
        {
            yield return log!.Output!;
            var dir = Path.GetDirectoryName(log.Output!);
            var stem = Path.GetFileNameWithoutExtension(log.Output!);
            if (!string.IsNullOrEmpty(dir) && !string.IsNullOrEmpty(stem))
            {
                yield return Path.Combine(dir, stem + "-connection.log");
            }
        }
        var stderrRedirect = log?.StderrRedirectPath;
        if (!string.IsNullOrEmpty(stderrRedirect))
        {
            yield return stderrRedirect!;
        }
    }

    /// <summary>
    /// The config is rewritten only when starting with a config supplied. FailureReason is recorded
    /// only for a failed start.
    /// </summary>
    private bool SendCommand(bool run, SplitAgentConfig? config = null)
    {
        if (run && config != null) WriteConfigPlaintext(config);

        var runSplitVpn = new RunSplitVpnData
        {
            Run = run,
            Dir = WorkingDirectory,
            ConfigPath = EncryptedConfigPath,
        };
        var ok = runSplitVpn.Send(out var error);
        if (run && !ok) FailureReason = error;
        return ok;
    }

    /// <summary>
    /// The handler is removed before it is added, so repeated Init calls leave exactly one
    /// subscription.
    /// </summary>
    public static void Init(Action onSplitVpnShutdown)
    {
        OnSplitVpnShutdown = onSplitVpnShutdown;
        var listener = NetworkListener.GetInstance();
        listener.OnNetworkChanged -= OnNetworkChanged;
        listener.OnNetworkChanged += OnNetworkChanged;
    }

    private static void OnNetworkChanged()
    {
        // Ignores network events unless a connect has succeeded and has not since been marked
        // down.
        if (!HasSetupConnected) return;
        if (IsLinuxSplitVpnTunnelSetup()) return;

        // A network event after which the agent is no longer running means
        // the tunnel is gone. Mark disconnected so the GUI does not stay in
        // a false-green state.
        Logger.Info("split-vpn shut down (network transition observed no tun interface)", Logger.Tag.VPN);
        HasSetupConnected = false;
        OnSplitVpnShutdown?.Invoke();
    }

    public void SetContext(DataContext? ctx)
    {
        _ctx = ctx;
        GlobalService = (ctx?.GlobalCred as GlobalCredentialV3)?.Services?.Vpn;
        UserService   = (ctx?.UserCred   as UserCredentialV3)?.Services?.FetchVpnService;
        AllowedVpns   = PlatformServices.Vpn?.VpnGlobalInfoList?.ConvertAll(vpn => (VpnGlobalInfoV3)vpn);
    }

    /// <summary>
    /// FailureReason is cleared first, so any value left afterwards comes from this attempt only.
    /// </summary>
    public async Task<bool> Connect(string presharedKey, CancellationTokenSource? cts)
    {
        Logger.Info("connecting split-vpn (linux)...", Logger.Tag.VPN);
        FailureReason = null;
        TunIp = NetworkFinder.FindAvailableSubnet(PrefixLength.CIDR30)?.DefaultIpAddress;

        if (!TryAllocateAvailablePort())
        {
            Logger.Warn("split-vpn connect aborted: no free local port in 100 iterations from 6068 (all candidate websocket ports are in use)", Logger.Tag.VPN);
            return false;
        }

        var config = await GenerateConfig(true, presharedKey);
        if (!SendCommand(true, config))
        {
            Logger.Warn("split-vpn helper rejected start", Logger.Tag.VPN);
            return false;
        }

        // Polls presence every 200 ms until ConnectionWaitTime runs out, which is at most 150
        // checks over 30 s.
        HasSetupConnected = false;
        var elapsedMs = 0;
        while (elapsedMs < ConnectionWaitTime)
        {
            if (IsLinuxSplitVpnTunnelSetup())
            {
                HasSetupConnected = true;
                break;
            }
            await Task.Delay(200);
            elapsedMs += 200;
        }

        Logger.Info($"split-vpn nic existed: {HasSetupConnected}", Logger.Tag.VPN);
        // The websocket is opened only after the agent process is seen, since it is the agent that
        // listens on Port.
        if (HasSetupConnected) ListenWebsocket();
        return HasSetupConnected;
    }

    public void Disconnect()
    {
        Logger.Info("disconnecting split-vpn (linux)...", Logger.Tag.VPN);
        // The websocket is cancelled before the stop command is sent, so the listener does not log
        // errors while the agent goes away.
        _connector.Cancel();
        SendCommand(false);
        try
        {
            File.Delete(EncryptedConfigPath);
        }
        catch (Exception e)
        {
            Logger.Warn("split-vpn config cleanup failed: " + e.Message, Logger.Tag.VPN);
        }
        // The flag is recomputed from actual process presence, so it stays true if the agent
        // survives the stop request.
        HasSetupConnected = IsLinuxSplitVpnTunnelSetup();
        Logger.Info($"split-vpn nic existed: {HasSetupConnected}", Logger.Tag.VPN);
    }

    /// <summary>
    /// Connection state comes from the agent process check, not from the websocket.
    /// </summary>
    public bool IsConnected() => IsLinuxSplitVpnTunnelSetup();

    public string FetchConnectedIp() => string.Empty;

    /// <summary>
    /// The body posted with a reload. It points the agent at the config path, with encrypted fixed
    /// to false.
    /// </summary>
    private sealed class ReloadRequest
    {
        public bool encrypted { get; set; } = false;
        public string path { get; set; } = string.Empty;

        public ReloadRequest(string path)
        {
            this.path = path;
            this.encrypted = false;
        }
    }

    /// <summary>
    /// Refreshes the services the same way SetContext does. The preshared key comes from the active
    /// session cache for standardId, and an empty key is used when there is no cache hit.
    /// </summary>
    public async Task<bool> Reload(string? standardId, DataContext? ctx)
    {
        _ctx = ctx;
        GlobalService = (ctx?.GlobalCred as GlobalCredentialV3)?.Services?.Vpn;
        UserService   = (ctx?.UserCred   as UserCredentialV3)?.Services?.FetchVpnService;
        AllowedVpns   = PlatformServices.Vpn?.VpnGlobalInfoList?.ConvertAll(vpn => (VpnGlobalInfoV3)vpn);

        var presharedKey = string.Empty;
        var cacheHit = false;
        if (!string.IsNullOrEmpty(standardId) &&
            VpnSessionManager.Instance.TryGetActive(standardId, out var persisted))
        {
            cacheHit = true;
            presharedKey = persisted.PresharedKey ?? string.Empty;
        }

        // When MFA is enforced and no cached session exists, the method aborts before touching the
        // config file.
        if (VpnSessionMfaFlipDetector.ReadMfaEnforced(ctx?.GlobalCred) && !cacheHit)
        {
            Logger.Info("split-vpn reload aborted: mfa enforced + no cached session for site=" + standardId.GetDesenValue(), Logger.Tag.VPN);
            return false;
        }

        var config = await GenerateConfig(false, presharedKey);
        WriteConfigPlaintext(config);

        IUidApi? api;
        // By this point the new config is already on disk, so failing to resolve the API leaves
        // the file rewritten but unreloaded.
        try { api = PlatformServices.UidApi; }
        catch (Exception ex)
        {
            Logger.Warn("split-vpn reload skipped: IUidApi resolve threw: " + ex.Message, Logger.Tag.VPN);
            return false;
        }
        if (api is null)
        {
            Logger.Warn("split-vpn reload skipped: IUidApi not registered", Logger.Tag.VPN);
            return false;
        }
        var result = await api.PostReloadSplitVpn(Port, Token, new ReloadRequest(this.EncryptedConfigPath));
        Logger.Info($"split-vpn reload result: {result?.code}, {result?.msg}", Logger.Tag.VPN);
        // Only a response with code 0 counts as success; a null response returns false.
        return result?.code == 0;
    }

    private Task OrderVpnsByLocation()
    {
        return Task.CompletedTask;
    }

    private static bool IsLinuxSplitVpnTunnelSetup() => LinuxSplitVpnPresence.IsRunning();

    public static void CheckSplitVpnDisconnect()
    {
        CheckSplitVpnDisconnect(IsLinuxSplitVpnTunnelSetup);
    }

    /// <summary>
    /// The predicate parameter makes the presence check replaceable. The stop command is sent
    /// without Dir or ConfigPath, and its result is discarded.
    /// </summary>
    internal static void CheckSplitVpnDisconnect(Func<bool> isAgentRunning)
    {
        if (!isAgentRunning())
        {
            Logger.Info("no utunnel agent running - skipping teardown round trip", Logger.Tag.VPN);
            return;
        }

        Logger.Info("requesting utunnel agent teardown (idempotent)", Logger.Tag.VPN);
        var runSplitVpn = new RunSplitVpnData { Run = false };
        _ = runSplitVpn.Send();
    }
}

// Liveness probe. Reads the agent's PID file, confirms the process is alive,
// and confirms its comm name is "utunnel" so a PID recycled to an unrelated
// process does not read as the agent's presence.
internal static class LinuxSplitVpnPresence
{
    internal const string UtunnelPidPath = "/run/BrariRia-Endpoint/utunnel.pid";
    internal const string UtunnelExpectedComm = "utunnel";

    internal static int? TryGetRunningPid() => TryGetRunningPid(UtunnelPidPath, UtunnelExpectedComm);

    internal static int? TryGetRunningPid(string pidPath, string expectedComm)
    {
        try
        {
            if (!File.Exists(pidPath)) return null;
            // File content that does not parse as an integer after trimming, such as an empty
            // file, reads as no agent.
            if (!int.TryParse(File.ReadAllText(pidPath).Trim(), out var pid)) return null;
            if (pid <= 0) return null;

            // A missing /proc entry means no process currently holds that PID.
            if (!Directory.Exists($"/proc/{pid}")) return null;

            var commPath = $"/proc/{pid}/comm";
            if (!File.Exists(commPath)) return null;
            var comm = File.ReadAllText(commPath).Trim();
            // /proc comm ends in a newline, hence the Trim before the exact ordinal match.
            return string.Equals(comm, expectedComm, StringComparison.Ordinal) ? pid : null;
        }
        catch (Exception ex)
        {
            Logger.Warn("linux split-vpn agent presence check failed: " + ex.Message, Logger.Tag.VPN);
            return null;
        }
    }

    internal static bool IsRunning() => TryGetRunningPid().HasValue;

    internal static bool IsRunning(string pidPath, string expectedComm) =>
        TryGetRunningPid(pidPath, expectedComm).HasValue;
}
