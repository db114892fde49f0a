/*
 * Static helpers that query the operating system's network interfaces and TCP tables:
 * availability, Ethernet and tunnel presence, IPv4 gateways, a CIDR check, ports in use and a free
 * port. The interface filters drop any adapter whose description mentions "virtual" or "bluetooth"
 * in any letter case, and also those with a null description, since a null-conditional result
 * never equals false. Several queries catch exceptions and return false or null instead of
 * throwing. RefreshIntervalTimer is a separate rate limiter: CheckIfNotRefresh lets a call through
 * at most once per interval, and RecordOutcome can stretch that interval by exponential backoff.
 */
using Identity.Net.Time;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace MELRAVAN.Common.Network
{
    public class NetworkUtils
    {
        /// <summary>
        /// Both availability checks report only whether the OS considers some interface usable;
        /// neither contacts a remote host.
        /// </summary>
        public static bool IsNetworkAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        public static bool IsNetworkAlive()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        /// <summary>
        /// True when at least one Ethernet adapter is up and passes the virtual and Bluetooth
        /// filters; any exception counts as not connected.
        /// </summary>
        public static bool IsEthernetConnected()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    .Where(nic => nic.Description?.ToLower().Contains("virtual") == false)
                    .Where(nic => nic.Description?.ToLower().Contains("bluetooth") == false)
                    .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
                    .Count() > 0;
            }
            catch (Exception e)
            {
                Logger.Warn("failed to check ethernet connection: " + e.Message, "[COMMON]");
                return false;
            }
        }

        public static bool IsWireguardTunnelSetup(string tunnelName)
        {
            try
            {
                // Needs an exact, case-sensitive name match and a description containing
                // "WireGuard Tunnel".
                return NetworkInterface.GetAllNetworkInterfaces().Where(ni => ni.Name.Equals(tunnelName) && ni.Description.Contains("WireGuard Tunnel")).Count() > 0;
            }
            catch (Exception e)
            {
                Logger.Error("can't get wireguard network interface info: " + e.Message, "[VPN]");
            }
            return false;
        }

        public static bool IsSplitVpnTunnelSetup()
        {
            try
            {
                // True if any interface description contains either of the two tunnel descriptions
                // given here.
                return NetworkInterface.GetAllNetworkInterfaces().Where(ni => ni.Description.Contains("sing-tun Tunnel") || ni.Description.Contains("BrariRia Split VPN Tunnel")).Count() > 0;
            }
            catch (Exception e)
            {
                Logger.Error("can't get wireguard network interface info: " + e.Message, "[VPN]");
            }
            return false;
        }

        public static List<string> GetGatewayIps()
        {
            try
            {
                // Counts only Wi-Fi or Ethernet adapters that are up, excludes loopback, and keeps
                // only IPv4 gateway addresses, as strings.
                var gatewayIps = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && n.Description?.ToLower()?.Contains("virtual") == false
                        && n.Description?.ToLower()?.Contains("bluetooth") == false
                        && (n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211
                            || n.NetworkInterfaceType == NetworkInterfaceType.Ethernet))
                    .SelectMany(n => n.GetIPProperties()?.GatewayAddresses)
                    .Select(g => g?.Address)
                    .Where(addr => addr?.AddressFamily == AddressFamily.InterNetwork)
                    .Select(addr => addr?.ToString())
                    .Where(ip => !string.IsNullOrEmpty(ip));
                // The query is lazy, so Any, Aggregate and ToList each enumerate the interfaces
                // again, all inside the try. On failure the method returns null rather than an
                // empty list.
                Logger.Info(
                    "get gateway ips: " + (gatewayIps.Any() ? gatewayIps.Aggregate((first, second) => first + ", " + second) : "null"),
                    "[COMMON]"
                );
                return gatewayIps.ToList();
            }
            catch (Exception e)
            {
                Logger.Error($"get gateway ips error: {e}", "[COMMON]");
            }
            return null;
        }

        /// <summary>
        /// Returns the first Ethernet adapter that passes the description filters, whatever its
        /// operational status, or null if none does.
        /// </summary>
        public static NetworkInterface GetEthernetInterface()
        {
            var nics = NetworkInterface.GetAllNetworkInterfaces();
            if (nics == null)
            {
                return null;
            }
            var physicalAdapters = nics.Where(nic => nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet);
            if (physicalAdapters == null)
            {
                return null;
            }
            var physicalPhysicalAdapters = physicalAdapters
                .Where(nic => nic.Description?.ToLower().Contains("virtual") == false)
                .Where(nic => nic.Description?.ToLower().Contains("bluetooth") == false);
            if (physicalPhysicalAdapters == null)
            {
                return null;
            }
            return physicalPhysicalAdapters.FirstOrDefault();
        }

        /// <summary>
        /// Both this and GetEthernetGUID return null when GetEthernetInterface finds no adapter.
        /// </summary>
        public static string GetEthernetInterfaceName()
        {
            return GetEthernetInterface()?.Name;
        }

        public static string GetEthernetGUID()
        {
            return GetEthernetInterface()?.Id;
        }

        /// <summary>
        /// Any parse or lookup failure, including a null or malformed address or CIDR, returns
        /// false instead of throwing.
        /// </summary>
        public static bool IsIpAddressUnderRange(string address, string cidr)
        {
            try
            {
                var ip = IPAddress.Parse(address);
                var range = IPNetwork.Parse(cidr);
                return range.Contains(ip);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the set of local TCP ports which are currently in use by connections or listeners on the host
        /// </summary>
        public static IEnumerable<int> GetActivePorts()
        {
            // Joins the local ports of active connections with the listener ports; Distinct keeps
            // first occurrences, so the sorted connection ports come first, then the listener
            // ports not already seen.
            var properties = IPGlobalProperties.GetIPGlobalProperties();
            var tcpPorts = properties.GetActiveTcpConnections()
                .Select(i => i.LocalEndPoint.Port)
                .Distinct()
                .OrderBy(port => port);
            var tcpPorts2 = properties.GetActiveTcpListeners()
                .Select(i => i.Port)
                .Distinct()
                .OrderBy(port => port);
            return tcpPorts.Concat(tcpPorts2).Distinct();
        }

        public static int GetAvailablePort()
        {
            // Port 0 lets the OS choose a free loopback port; the listener is stopped before
            // returning, so only the number is handed back.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

    }

    // Adaptive mode:
    //   When constructed with an explicit maxIntervalSec greater than intervalSec,
    //   the effective interval grows with each consecutive failure
    //   (5s -> 10s -> 20s ... capped at maxIntervalSec). Reset to base on the first
    //   successful contact via RecordOutcome(true). The single-arg
    //   constructor keeps a fixed interval.
    internal class RefreshIntervalTimer
    {
        /// <summary>
        /// Seconds timestamp of the last call let through; zero means none yet, so the first check
        /// always passes.
        /// </summary>
        private long _lastRequestTime;
        private long _intervalSec;
        private string _name;
        /// <summary>
        /// Zero unless set by the two-number constructor; ComputeIntervalSec ignores a cap that is
        /// not above the base, so the other constructors keep a fixed interval.
        /// </summary>
        private readonly long _maxIntervalSec;
        private int _consecutiveFailures;

        public RefreshIntervalTimer(long intervalSec = 5)
        {
            _intervalSec = intervalSec;
        }

        public RefreshIntervalTimer(string name, long intervalSec = 5)
        {
            _name = name;
            _intervalSec = intervalSec;
        }

        public RefreshIntervalTimer(long intervalSec, long maxIntervalSec)
        {
            _intervalSec = intervalSec;
            _maxIntervalSec = maxIntervalSec;
        }

        /// <summary>
        /// Returns true when the caller should skip this refresh. Example with a 5 s interval: a
        /// call allowed at 100 means a call at 103 is skipped without changing the timestamp, and a
        /// call at 105 passes and records 105. forceRefresh passes without recording a time.
        /// </summary>
        public bool CheckIfNotRefresh(bool forceRefresh)
        {
            if (forceRefresh) return false;
            var now = TimeHelper.GetTimestampSec();
            if (_lastRequestTime != 0 && now - _lastRequestTime < CurrentIntervalSec)
            {
                if (_name != null)
                {
                    Logger.Info($"{_name} limited", "[COMMON]");
                }
                return true;
            }
            _lastRequestTime = now;
            return false;
        }

        /// <summary>
        /// Force-mark the limiter as just-used, so the next scheduled check within the
        /// interval is skipped.
        /// </summary>
        public void MarkCompleted()
        {
            _lastRequestTime = TimeHelper.GetTimestampSec();
        }

        /// <summary>
        /// Record the outcome of the most recent attempt. Reachable=true resets the
        /// adaptive interval back to the base; reachable=false increments the failure
        /// counter, doubling the next interval up to the configured cap.
        /// </summary>
        public void RecordOutcome(bool reachable)
        {
            if (reachable)
            {
                _consecutiveFailures = 0;
                return;
            }
            // Cap the counter so it can't overflow if a network stops recovering forever.
            if (_consecutiveFailures < 30) _consecutiveFailures++;
        }

        /// <summary>
        /// Computed again on each read from the current failure count.
        /// </summary>
        public long CurrentIntervalSec => ComputeIntervalSec(_intervalSec, _maxIntervalSec, _consecutiveFailures);

        /// <summary>
        /// Pure exponential backoff with a cap.
        /// 0 failures -> baseIntervalSec; each subsequent failure -> 2x; never exceeds maxIntervalSec.
        /// Static so the math is testable in isolation without instantiating the limiter.
        /// </summary>
        internal static long ComputeIntervalSec(long baseIntervalSec, long maxIntervalSec, int consecutiveFailures)
        {
            if (maxIntervalSec <= baseIntervalSec || consecutiveFailures <= 0)
            {
                return baseIntervalSec;
            }
            // Example with base 5 and cap 60: three failures give 5, 10, 20, 40 and return 40;
            // with five failures the doubling stops once 80 passes the cap, and Math.Min returns
            // 60. The loop stops at the cap, so the value never exceeds twice the cap before
            // Math.Min.
            long current = baseIntervalSec;
            for (int i = 0; i < consecutiveFailures && current < maxIntervalSec; i++)
            {
                current *= 2;
            }
            return Math.Min(current, maxIntervalSec);
        }
    }
}
