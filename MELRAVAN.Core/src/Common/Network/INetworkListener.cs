using System;
using System.Collections.Generic;

namespace MELRAVAN.Common.Network
{
    // Network monitoring utility interface:
    //   - Detects Network Gateway IPs, and triggers events when network changes
    internal interface INetworkListener
    {
        /// <summary>
        /// Gateway address of the wireless adapter, and below it the wired one.
        /// </summary>
        string WlanGatewayIp { get; }
        string EthernetGatewayIp { get; }

        /// <summary>
        /// Settable delegate rather than an event, so assigning it replaces the previous handler.
        /// </summary>
        Action OnNetworkChanged { get; set; }

        List<string> GetGatewayIps();
        bool IsNetworkAvailable { get; }
        /// <summary>
        /// Settable delegate that receives the new availability value.
        /// </summary>
        Action<bool> OnNetworkAvailabilityChanged { get; set; }

        // Pause network change notifications during managed WiFi reconnect window.
        void BeginManagedWifiTransition();
        /// <summary>
        /// Must be paired with BeginManagedWifiTransition, or change notifications stay paused.
        /// </summary>
        void EndManagedWifiTransition();
    }
}
