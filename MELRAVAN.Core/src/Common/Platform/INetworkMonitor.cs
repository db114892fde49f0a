/*
 * Raises an event when the network address changes, gives WLAN and Ethernet gateway IPs, and gives
 * the connected VPN interface as a pair of strings.
 */
using System;

namespace MELRAVAN.Common.Platform
{
    public interface INetworkMonitor
    {
        public event EventHandler NetworkAddressChanged;

        Tuple<string, string> FetchConnectedVpnInterfaceInfo();

        public string GetWlanGatewayIp();

        public string GetEthernetGatewayIp();

    }
}
