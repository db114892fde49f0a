using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MELRAVAN.Common;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.Vpn;
using MELRAVAN.Common.Json.Credential;
using Identity.Net.Rpc;
using MELRAVAN.Common.Context;

namespace MELRAVAN.Platform.Linux;

/// <summary>
/// IVpnClient for Linux. The config body is handed to the privileged helper as a
/// <see cref="RunCommandInfo"/>; the helper brings the tunnel up.
/// </summary>
internal sealed class LinuxWgClient : IVpnClient
{
    /// <summary>
    /// Fixed interface name for the Linux helper.
    /// </summary>
    public const string LinuxInterfaceName = "ui-vpn";

    private const int PollIntervalMs = 200;

    /// <summary>
    /// Marker the helper puts into the SimpleResponse message when the WG tunnel came up but the
    /// supplied DNS could not be applied. When present, a "VPN DNS not applied" notification is shown.
    /// </summary>
    internal const string VpnDnsNotAppliedMarker = "VPN DNS not applied";

    private DataContext? _ctx;
    private WgConfigData? _wgConfigData;

    public string? FailureReason { get; private set; }

    public bool IsSplit => false;

    public void SetContext(DataContext ctx)
    {
        _ctx = ctx;
    }

    public async Task<bool> Connect(string presharedKey, CancellationTokenSource cts)
    {
        FailureReason = null;
        try
        {
            WgConfigData? data = FetchWgConfigData(presharedKey);
            if (data == null)
                return false;

            _wgConfigData = data;

            string body = WgConfigHelper.RecomposeConfig(data);
            if (string.IsNullOrEmpty(body))
            {
                Logger.Error("LinuxWgClient: WgConfigHelper.RecomposeConfig returned empty", "[VPN]");
                return false;
            }

            // Rewrite the 0.0.0.0/1 + 128.0.0.0/1 default-route trick emitted by the cross-platform
            // WgConfigHelper into the single 0.0.0.0/0 + ::/0 form used on Linux.
            body = NormalizeDefaultRouteForLinux(body);

            // Pass the user-selected site name through RunCommandInfo.SiteName so the Linux
            // helper can use it when applying DNS. Empty SiteName is allowed.
            string siteName = PlatformServices.Vpn?.CurVpnGlobalInfo?.Name ?? string.Empty;

            RunCommandInfo cmd = new RunCommandInfo
            {
                Type = RunCommandInfo.CmdType.ConnectVpn,
                ArgumentValue = body,
                FileName = $"{LinuxInterfaceName}.conf",
                Tag = "UID-VPN-WG-LINUX",
                SiteName = siteName,
                Output = true
            };

            Logger.Info("LinuxWgClient: connecting ui-vpn", "[VPN]");
            SimpleResponse response = cmd.GetCommandResponse();
            if (!response.Result)
            {
                Logger.Error($"LinuxWgClient: helper reported failure: {response.Message}", "[VPN]");
                FailureReason = response.Message;
                return false;
            }

            // Poll until the tunnel is up so the caller doesn't move on before it serves traffic.
            int timeoutMs = 15000;
            while (timeoutMs > 0)
            {
                // Cancellation is checked before each probe, so it surfaces as
                // OperationCanceledException and is turned into a false return below.
                cts.Token.ThrowIfCancellationRequested();
                if (IsConnected())
                {
                    Logger.Info("LinuxWgClient: tunnel ui-vpn up", "[VPN]");
                    // If the helper reported a resolver-apply failure on the connect step,
                    // surface it now as a notification.
                    if (response.Message?.Contains(VpnDnsNotAppliedMarker, StringComparison.OrdinalIgnoreCase) == true)
                    {
                        Logger.Warn($"LinuxWgClient: {response.Message}", "[VPN]");
                        PlatformServices.Notifications?.ShowVpnDnsNotApplied();
                    }
                    return true;
                }
                // Task.Delay gets no token here, so a cancel takes effect only at the next loop
                // check, up to 200 ms later.
                await Task.Delay(PollIntervalMs);
                timeoutMs -= PollIntervalMs;
            }

            Logger.Warn("LinuxWgClient: tunnel did not come up within timeout", "[VPN]");
            return false;
        }
        catch (OperationCanceledException)
        {
            Logger.Info("LinuxWgClient: connect cancelled", "[VPN]");
            return false;
        }
        catch (Exception ex)
        {
            Logger.Error("LinuxWgClient: connect error", ex, "[VPN]");
            return false;
        }
    }

    public void Disconnect()
    {
        try
        {
            WgHelper.CheckAllServiceDisconnect();
        }
        catch (Exception ex)
        {
            Logger.Error("LinuxWgClient: disconnect error", ex, "[VPN]");
        }
    }

    public bool IsConnected()
    {
        // Connected when at least one tunnel is installed.
        IWireGuardNative? native = PlatformServices.WireGuardNative;
        if (native == null)
            return false;
        // Any installed tunnel counts, not only ui-vpn, so this reports true while another tunnel
        // is up.
        return native.GetInstalledTunnelServiceNames().Count > 0;
    }

    public bool HasInternet()
    {
        // Not supported on Linux.
        throw new NotSupportedException();
    }

    public string FetchConnectedIp()
    {
        return _wgConfigData?.Address?.Split('/', StringSplitOptions.None)[0] ?? string.Empty;
    }

    public Task<bool> Reload(string standardId, DataContext ctx)
    {
        return Task.FromResult(false);
    }

    public void CheckWebsocketConnection()
    {
        // No-op on Linux; kept to satisfy the IVpnClient contract.
    }

    /// <summary>
    /// Rewrites the cross-platform default-route trick into the Linux-syntax form before handing
    /// the body to the privileged helper. The cross-platform WgConfigHelper emits
    /// <c>AllowedIPs = 0.0.0.0/1, 128.0.0.0/1, ::/1, 8000::/1, &lt;other routes&gt;</c>.
    ///
    /// This helper does a line-anchored rewrite: on any line starting with <c>AllowedIPs</c>,
    /// <c>0.0.0.0/1</c> becomes <c>0.0.0.0/0</c>, <c>::/1</c> becomes <c>::/0</c>, and the
    /// <c>128.0.0.0/1</c> / <c>8000::/1</c> halves are dropped; the comma list is then tidied
    /// (whitespace around commas, repeated and trailing commas removed). Other keys
    /// (Endpoint, DNS, etc.) are never touched. Ranges such as <c>10.0.0.0/16</c> are not
    /// affected because each match must not be surrounded by further digits.
    /// </summary>
    internal static string NormalizeDefaultRouteForLinux(string config)
    {
        if (string.IsNullOrEmpty(config))
            return config;

        // Multiline makes ^ and $ match per line, so only AllowedIPs lines are rewritten and other
        // keys pass through unchanged.
        return Regex.Replace(config, @"^(AllowedIPs\s*=\s*)(.*)$",
            static (Match m) =>
            {
                string prefix = m.Groups[1].Value;
                string vals   = m.Groups[2].Value;

                vals = Regex.Replace(vals, @"(?<!\d)0\.0\.0\.0/1(?!\d)",   "0.0.0.0/0");
                vals = Regex.Replace(vals, @"(?<!\d)128\.0\.0\.0/1(?!\d)", "");
                // The hex-or-colon lookbehind keeps "::/1" from matching inside a longer IPv6
                // prefix such as "fd00::/1".
                vals = Regex.Replace(vals, @"(?<![0-9a-fA-F:])::/1(?!\d)",     "::/0");
                vals = Regex.Replace(vals, @"(?<![0-9a-fA-F:])8000::/1(?!\d)", "");

                vals = Regex.Replace(vals, @"\s*,\s*", ",");
                vals = Regex.Replace(vals, @",+", ",");
                // A removed half at the end of the list would otherwise leave a trailing comma.
                vals = vals.Trim(',', ' ');

                return prefix + vals;
            },
            RegexOptions.Multiline);
    }

    private static WgConfigData? FetchWgConfigData(string presharedKey)
    {
        // A missing service is an error and is thrown, while missing user or global info only
        // returns null; both end in a false return from Connect.
        IVpnService vpn = PlatformServices.Vpn ?? throw new InvalidOperationException("IVpnService not registered in DI");
        VpnUserInfo? userInfo = vpn.CurVpnUserInfo;
        VpnGlobalInfo? globalInfo = vpn.CurVpnGlobalInfo;
        if (userInfo == null || globalInfo == null)
        {
            Logger.Warn($"LinuxWgClient: no VPN info to build config (user={userInfo != null}, global={globalInfo != null})", "[VPN]");
            return null;
        }

        return new WgConfigData(vpn.IsGlobal(), vpn.IsAllowLAN(), userInfo, globalInfo, presharedKey);
    }
}
