using System;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using MELRAVAN.Common;
using MELRAVAN.Common.Platform;


namespace MELRAVAN.Platform.Linux
{
    public class LinuxNetworkMonitor : INetworkMonitor
    {
        public event EventHandler? NetworkAddressChanged;

        public LinuxNetworkMonitor()
        {
            // The handler is never detached, so the static NetworkChange event keeps this monitor
            // alive for the life of the process.
            NetworkChange.NetworkAddressChanged += (sender, e) =>
            {
                NetworkAddressChanged?.Invoke(sender, e);
            };
        }

        /// <summary>
        /// Returns the Linux VPN tunnel identity as a (NetIfName, NetIfId) pair.
        /// Prefers the first installed WireGuard tunnel (its NetworkInterface name and id,
        /// falling back to the tunnel name). Falls back to a running split-tunnel helper
        /// (sentinel name &quot;utunnel&quot;, its process id as id).
        /// Returns null when neither is running.
        /// </summary>
        public Tuple<string, string>? FetchConnectedVpnInterfaceInfo()
        {
            try
            {
                var wg = PlatformServices.WireGuardNative?.GetInstalledTunnelServiceNames();
                if (wg != null && wg.Count > 0)
                {
                    // Only the first installed tunnel name is used; when several exist, the order
                    // returned by GetInstalledTunnelServiceNames decides which one is reported.
                    var wgName = wg[0];
                    var ni = NetworkInterface.GetAllNetworkInterfaces()
                        .FirstOrDefault(n => string.Equals(n.Name, wgName, StringComparison.Ordinal));
                    // If no NetworkInterface carries the tunnel name, the name stands in for both
                    // the name and the id.
                    return new Tuple<string, string>(ni?.Name ?? wgName, ni?.Id ?? wgName);
                }

                var pid = LinuxSplitVpnPresence.TryGetRunningPid();
                if (pid.HasValue)
                {
                    return new Tuple<string, string>("utunnel", pid.Value.ToString(CultureInfo.InvariantCulture));
                }

                return null;
            }
            catch (Exception ex)
            {
                Logger.Error("LinuxNetworkMonitor: fetch VPN interface info error", ex, Logger.Tag.VPN);
                return null;
            }
        }

        public string? GetWlanGatewayIp()
        {
            return GetGatewayIp(IsWirelessInterface);
        }

        public string? GetEthernetGatewayIp()
        {
            return GetGatewayIp(IsEthernetInterface);
        }

        private static string? GetGatewayIp(Func<NetworkInterface, bool> match)
        {
            try
            {
                var gateway = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up
                                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Where(match)
                    .SelectMany(n => n.GetIPProperties()?.GatewayAddresses ?? Enumerable.Empty<GatewayIPAddressInformation>())
                    .Select(g => g?.Address)
                    .FirstOrDefault(a => a != null && a.AddressFamily == AddressFamily.InterNetwork);

                return gateway?.ToString();
            }
            catch (Exception ex)
            {
                Logger.Error("LinuxNetworkMonitor: get gateway error", ex, Logger.Tag.DEFAULT);
                return null;
            }
        }

        // Wireless NICs expose /sys/class/net/<iface>/wireless; we gate on that instead
        // of NetworkInterfaceType.Wireless80211.
        private static bool IsWirelessInterface(NetworkInterface ni)
        {
            // Directory.Exists is passed in so tests can supply a fake filesystem check.
            return IsWirelessInterface(ni.Name, Directory.Exists);
        }

        // A real LAN NIC is one with a /sys/class/net/<iface>/device (the bus
        // binding), no wireless leg and no known virtual-adapter name prefix, so a
        // gateway from a virtual or software bridge is not reported as a LAN router.
        private static bool IsEthernetInterface(NetworkInterface ni)
        {
            return IsEthernetInterface(ni.Name, Directory.Exists);
        }

        internal static bool IsWirelessInterface(string name, Func<string, bool> dirExists)
        {
            return dirExists($"/sys/class/net/{name}/wireless");
        }

        internal static bool IsEthernetInterface(string name, Func<string, bool> dirExists)
        {
            // The name-prefix check runs first so virtual adapters are rejected without touching
            // sysfs. Note that "tun" also matches any name beginning with "tunnel".
            if (IsKnownVirtualPrefix(name))
            {
                return false;
            }

            if (dirExists($"/sys/class/net/{name}/wireless"))
            {
                return false;
            }

            // Software interfaces such as bridges and bonds have no device link in sysfs, so they
            // are excluded even when their name prefix is not listed.
            if (!dirExists($"/sys/class/net/{name}/device"))
            {
                return false;
            }

            return true;
        }

        internal static bool IsKnownVirtualPrefix(string name)
        {
            return name.StartsWith("docker", StringComparison.Ordinal)
                   || name.StartsWith("veth", StringComparison.Ordinal)
                   || name.StartsWith("virbr", StringComparison.Ordinal)
                   || name.StartsWith("vmnet", StringComparison.Ordinal)
                   || name.StartsWith("vboxnet", StringComparison.Ordinal)
                   || name.StartsWith("br-", StringComparison.Ordinal)
                   || name.StartsWith("tun", StringComparison.Ordinal)
                   || name.StartsWith("tap", StringComparison.Ordinal)
                   || name.StartsWith("wg", StringComparison.Ordinal)
                   || string.Equals(name, "ui-vpn", StringComparison.Ordinal);
        }

    }
}
