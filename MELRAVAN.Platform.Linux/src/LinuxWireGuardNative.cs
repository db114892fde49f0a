using MELRAVAN.Common;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.Platform.Linux;

/// <summary>
/// The Linux half of the WireGuard support the overlay needs: finds the
/// installed WireGuard link by checking whether its network interface exists
/// in sysfs.
/// </summary>
internal sealed class LinuxWireGuardNative : IWireGuardNative
{
    /// <summary>
    /// The name of the WireGuard interface whose presence is probed.
    /// </summary>
    public const string LinuxInterfaceName = "ui-vpn";

    /// <summary>
    /// Returns the tunnel interface name when its sysfs entry exists, otherwise an empty list.
    /// </summary>
    public IReadOnlyList<string> GetInstalledTunnelServiceNames()
    {
        // The probe only asks whether the directory exists, so a link that is present but down
        // still counts as installed.
        return ProbeInstalledTunnels(path => Directory.Exists(path));
    }

    /// <summary>
    /// The decision, separated from the filesystem behind it so it can be
    /// tested without a WireGuard interface being present.
    /// </summary>
    internal static IReadOnlyList<string> ProbeInstalledTunnels(Func<string, bool> existsProbe)
    {
        // A probe that fails is logged and treated as "no tunnel found".
        try
        {
            if (existsProbe($"/sys/class/net/{LinuxInterfaceName}"))
                return [LinuxInterfaceName];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access failures are absorbed here; any other exception from the probe
            // reaches the caller.
            Logger.Warn($"LinuxWireGuardNative: sysfs probe failed -> {ex.GetType().Name}: {ex.Message}", "[VPN]");
        }

        // An empty list, not null, is the answer for both a missing interface and a failed probe.
        return [];
    }
}
