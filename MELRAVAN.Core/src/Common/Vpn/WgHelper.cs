using System.Diagnostics;
using System.Reflection;
using Identity.Net;
using Identity.Net.Rpc;
using MELRAVAN.Common.Network;
using STDLog = MELRAVAN.Common.Logger;

namespace MELRAVAN.Common.Vpn;

/// <summary>
/// Tracks the WireGuard tunnel helper process and its tunnel service, and owns the log follower
/// started for each connect.
/// </summary>
internal class WgHelper
{
    private const string _uidWireGuard = "uid_wireguard";
    
    // Poll interval used when waiting for the tunnel service to clear.
    internal const int DisconnectPollIntervalMs = 100;
    // How many disconnect rounds are tried before giving up on a service that never clears.
    internal const int DisconnectMaxAttempts = 3;
    // Backoff between retry attempts.
    internal const int DisconnectRetryBackoffMs = 500;
    
    /// <summary>
    /// Empty when the entry assembly has no directory, so the helper path then resolves relative to
    /// the working directory.
    /// </summary>
    private string _appPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) ??  "";
    private string _wgConfigFile = $"UID-VPN.conf";
    
    private WgLogger _wgLogger = new WgLogger();

    public bool IsWgRunning()
    {
        try
        {
            var process = Process.GetProcessesByName(_uidWireGuard);
            return process is { Length: > 0 };
        }
        catch (Exception ex)
        {
            STDLog.Error("can't get wireguard process info", ex, "[VPN]");
            return false;
        }
    }

    /// <summary>
    /// The tunnel name is the config file name without ".conf", so this follows whichever file name
    /// the last connect chose.
    /// </summary>
    public bool IsWgTunnelSetup() => NetworkUtils.IsWireguardTunnelSetup(_wgConfigFile.Replace(".conf", ""));

    /// <summary>
    /// Returns OK only once both the helper process and the tunnel are seen before the timeout runs
    /// out. Cancellation and exceptions come back as an Invalid result and are not rethrown.
    /// </summary>
    public async Task<Result> ConnectWg(WgConfigData? data, CancellationTokenSource? cts, int timeoutMs = 15000)
    {
        var configData = WgConfigHelper.RecomposeConfig(data);
        // An empty recomposed config means there is nothing to install, so no command is sent.
        if (string.IsNullOrEmpty(configData))
        {
            return new Result(ResultCode.Invalid);
        }
        
        bool isExeRunning = false, isWgRunning = false;
        
        // Read before the install request. The tunnel state is read again below once the new
        // config file name is chosen.
        isExeRunning = IsWgRunning();
        isWgRunning = IsWgTunnelSetup();

        try
        {
            cts?.Token.ThrowIfCancellationRequested();
            
            // Unique per connect so a stale uid_wireguard still holding the previous file
            // does not keep the tunnel on the old instance.
            _wgConfigFile = $"UID-VPN-{new Random().Next(10, 100)}.conf";
            isWgRunning = IsWgTunnelSetup();
        
            STDLog.Info($"start connect wireguard {_wgConfigFile}", "[VPN]");
            var cmdInfo = new RunCommandInfo();
            cmdInfo.Command = Path.Combine(_appPath, $"{_uidWireGuard}.exe");
            cmdInfo.CommandOption = "/installtunnelservice";
            cmdInfo.FileAsArgumentValue = true;
            cmdInfo.ArgumentValue = Security.Protector.EncryptWgConfigData(configData);
            cmdInfo.FileName = _wgConfigFile;
            cmdInfo.Tag = "UID-VPN-WG";
            cmdInfo.Output = true;
            cmdInfo.Type = RunCommandInfo.CmdType.Command;
            // Start the log follower before the install request so the early
            // log lines of the new tunnel are not missed.
            _wgLogger.StartVpnLogThread();
            cmdInfo.SendRunCommandRequest(); 
    
            // The tunnel is checked only after the process is seen. With a 15000 ms timeout and
            // 100 ms polls there are at most 150 checks.
            while (timeoutMs > 0 && (!isExeRunning || !isWgRunning))
            {
                cts?.Token.ThrowIfCancellationRequested();
                await Task.Delay(DisconnectPollIntervalMs);
                timeoutMs -= DisconnectPollIntervalMs;
                
                if (!isExeRunning) 
                    isExeRunning = IsWgRunning();
                else 
                    isWgRunning = IsWgTunnelSetup();
            }
            bool result = isExeRunning && isWgRunning;
            STDLog.Info($"wg exe running: {isExeRunning}, wg tunnel setup: {isWgRunning}", "[VPN]");
            
            // On failure the log follower is stopped, and on success it keeps running until
            // DisconnectWg.
            if (result == false) _wgLogger.StopVpnLogThread();

            return new Result(result ? ResultCode.OK : ResultCode.Invalid);
        }
        catch (OperationCanceledException)
        {
            return new Result(ResultCode.Invalid, "cancellation", "Cancel Connection");
        }
        catch (Exception ex)
        {
            return new Result(ResultCode.Invalid, "exception", ex.GetType().Name, ex);
        }
    }

    public void DisconnectWg()
    {
        try
        {
            CheckAllServiceDisconnect();
            _wgLogger.StopVpnLogThread();
        }
        catch (Exception ex)
        {
            STDLog.Error($"disconnect wg error: ", ex, "[VPN]");
        }
    }

    /// <summary>
    /// A name of the form "prefix$name" is cut to the part after the first '$'. A name without '$'
    /// is used unchanged.
    /// </summary>
    public static void SendDisconnectCommand(string tunnelName)
    {
        var serviceName = tunnelName.Contains('$') ? tunnelName.Split('$')[1] : tunnelName;
        var cmdInfo = new RunCommandInfo();
        cmdInfo.CommandOption = "/uninstalltunnelservice";
        cmdInfo.ArgumentValue = serviceName;
        cmdInfo.Type = RunCommandInfo.CmdType.WireGuard;
        cmdInfo.SendRunCommandRequest();
    }

    /// <summary>
    /// Teardown without any completion poll.
    /// </summary>
    public static void CheckAllServiceDisconnect()
    {
        var wireGuard = Platform.PlatformServices.WireGuardNative;
        if (wireGuard == null)
        {
            STDLog.Warn("IWireGuardNative not registered - tunnel cleanup skipped", "[VPN]");
            return;
        }
        var services = wireGuard.GetInstalledTunnelServiceNames();
        // An empty list means no tunnel service is left, so nothing is sent.
        if (services.Count == 0)
        {
            return;
        }
        STDLog.Warn($"{services.Count} wg service not cleared", "[VPN]");
        foreach (var s in services)
        {
            STDLog.Warn($"remove wg service: {s}", "[VPN]");
            SendDisconnectCommand(s);
        }
    }

    /// <summary>
    /// Waits for any leftover installed WG tunnel services to go away,
    /// retrying a bounded number of disconnect attempts.
    ///
    /// Flow (per attempt):
    ///   - Query installed tunnel services; empty list means clean.
    ///   - Otherwise send /uninstalltunnelservice for each leftover service.
    ///   - Poll every <paramref name="pollIntervalMs"/> up to
    ///     <paramref name="timeoutMs"/> total for the services to be gone.
    ///   - If the services are still present and <paramref name="maxAttempts"/>
    ///     has not been reached, wait <paramref name="retryBackoffMs"/> and retry.
    ///     Otherwise give up and return false.
    /// </summary>
    public static async Task<bool> CheckAllServiceDisconnectAsync(
        int timeoutMs = 15_000,
        int maxAttempts = DisconnectMaxAttempts,
        int pollIntervalMs = DisconnectPollIntervalMs,
        int retryBackoffMs = DisconnectRetryBackoffMs,
        // When the teardown was already sent by the caller, attempt 1 only
        // waits for it to land instead of sending it again.
        bool teardownAlreadySent = false)
    {
        var wireGuard = Platform.PlatformServices.WireGuardNative;

        if (wireGuard == null)
        {
            STDLog.Warn("IWireGuardNative not registered - tunnel cleanup skipped", "[VPN]");
            // Without the native helper nothing can be checked, so this counts as cleared rather
            // than blocking the caller.
            return true;
        }
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            var services = wireGuard.GetInstalledTunnelServiceNames();
            if (services.Count == 0)
            {
                return true;
            }

            if (attempt == 1 && teardownAlreadySent)
            {
                STDLog.Warn($"{services.Count} wg service not cleared (attempt {attempt}/{maxAttempts}) - teardown already sent by the client, waiting for it to land", "[VPN]");
            }
            else
            {
                STDLog.Warn($"{services.Count} wg service not cleared (attempt {attempt}/{maxAttempts})", "[VPN]");
                foreach (var s in services)
                {
                    STDLog.Warn($"remove wg service: {s}", "[VPN]");
                    SendDisconnectCommand(s);
                }
            }

            if (await PollUntilClearedAsync(wireGuard, timeoutMs, pollIntervalMs))
            {
                return true;
            }

            // It is always called with tunnelStillPresent true here, so only the attempt count
            // decides. With the defaults that is 3 attempts and 2 backoffs.
            if (!ShouldRetryDisconnect(attempt, maxAttempts, tunnelStillPresent: true))
            {
                break;
            }
            STDLog.Warn($"wg tunnel still present after poll window, retrying disconnect in {retryBackoffMs}ms", "[VPN]");
            await Task.Delay(retryBackoffMs);
        }

        STDLog.Error("wg tunnel service still present after all disconnect attempts - giving up", "[VPN]");
        return false;
    }

    private static async Task<bool> PollUntilClearedAsync(
        Platform.IWireGuardNative wireGuard,
        int timeoutMs,
        int pollIntervalMs)
    {
        var remaining = timeoutMs;
        while (remaining > 0)
        {
            // The sleep comes first, so the fastest success costs one poll interval.
            await Task.Delay(pollIntervalMs);
            remaining -= pollIntervalMs;
            if (wireGuard.GetInstalledTunnelServiceNames().Count == 0)
            {
                return true;
            }
        }
        // Poll budget gone: one more read instead of assuming the last sleep
        // beat the service removal.
        return wireGuard.GetInstalledTunnelServiceNames().Count == 0;
    }

    /// <summary>
    /// Whether <see cref="CheckAllServiceDisconnectAsync"/> should fire
    /// another disconnect attempt after an attempt ended with the service
    /// still present. Returns false when the tunnel is gone or no attempts
    /// are left.
    /// </summary>
    internal static bool ShouldRetryDisconnect(int attempt, int maxAttempts, bool tunnelStillPresent)
    {
        if (!tunnelStillPresent)
        {
            return false;
        }
        return attempt < maxAttempts;
    }

    public bool IsWgConnected()
    {
        return IsWgRunning() && IsWgTunnelSetup();
    }
}

/// <summary>
/// Copies the tunnel's ring log into the "vpn" log4net logger on a background loop, for as long as
/// _wgRunning is set.
/// </summary>
internal class WgLogger 
{
    private Identity.Net.Files.RingLogger? _ringLogger;
    
    /// <summary>
    /// Raised on a pool thread when a followed line contains "Shutting down", so it never runs on
    /// the log loop.
    /// </summary>
    public static Action OnShutDown;
    
    private readonly log4net.ILog _logger = log4net.LogManager.GetLogger("vpn", "vpn");
    private bool _wgRunning = false;
    
    private Thread? _logThread;

    public void StartVpnLogThread()
    {
        // Set before the log path check, so when there is no path the flag stays on but no thread
        // is started.
        _wgRunning = true;
        
        var logPath = Platform.PlatformServices.AppConfig?.LogPath;
        if (string.IsNullOrEmpty(logPath))
        {
            STDLog.Warn("can't get log path", "[VPN]");
            return;
        }
        var wgLoggerFile = Path.Combine(logPath, "uidvpn.bin");
        
        // The old ring file is deleted so the follower, which starts at CursorAll, only replays
        // the new tunnel's lines.
        FileHelper.DeleteFile(wgLoggerFile);
        _ringLogger = new Identity.Net.Files.RingLogger(wgLoggerFile, "VPN");
        _logThread = new Thread(LogExecute);
        _logThread.Start();
    }

    public void StopVpnLogThread()
    {
        try
        {
            _wgRunning = false;
            // LogExecute only queues a task and returns, so Join mostly waits for that brief
            // thread. The task stops on its next check of _wgRunning.
            _logThread?.Interrupt();
            _logThread?.Join();
            STDLog.Info("vpn logging stopped", "[VPN]");
        }
        catch (Exception ex)
        {
            STDLog.Error("stop vpn log error ",ex, "[VPN]");
        }
    }

    // Lines carrying tokens, private keys or preshared keys are never logged.
    internal static bool IsSensitiveLine(string? line)
    {
        // The match ignores case, so for example "Token" and "PRIVATE_KEY" lines are dropped too.
        if (string.IsNullOrEmpty(line)) return false;
        return line.IndexOf("token", StringComparison.OrdinalIgnoreCase) >= 0
               || line.IndexOf("private_key", StringComparison.OrdinalIgnoreCase) >= 0
               || line.IndexOf("preshared", StringComparison.OrdinalIgnoreCase) >= 0;
    }
    
    private void LogExecute()
    {
        Task.Run(async () =>
        {
            var cursor = Identity.Net.Files.RingLogger.CursorAll;
            while (_wgRunning)
            {
                var lines = _ringLogger?.FollowFromCursor(ref cursor);
                // The 300 ms delay runs only when lines is non-null. A null result loops again
                // without waiting.
                if (lines != null)
                {
                    foreach (var line in lines)
                    {
                        try
                        {
                            if (string.IsNullOrEmpty(line)) continue;
                            if (IsSensitiveLine(line)) continue;
                            _logger?.Info(line);

                            if (!line.Contains("Shutting down")) continue;
                            Task.Run(() => { OnShutDown?.Invoke(); });
                        }
                        catch
                        {
                            // ignored
                        }
                    }

                    try
                    {
                        await Task.Delay(300);
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
        });
    }
}
