/*
 * Preference data kept between runs: the last logged-on site, the last VPN connection as a
 * three-string tuple whose first item is a site id, per-workspace VPN site choices, and stored VPN
 * sessions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.Common.Context
{
    public class NormalData
    {
        public string LastLogonSite { get; set; }
        public Tuple<string, string, string> LastConnectedVpn { get; set; }

        public ConcurrentDictionary<string, string> SelectedVpnSiteByWorkspace
        {
            get => _selectedVpnSiteByWorkspace;
            // Assigning null installs an empty dictionary with ordinal comparison, so the getter
            // never returns null.
            set => _selectedVpnSiteByWorkspace = value ?? new ConcurrentDictionary<string, string>(System.StringComparer.Ordinal);
        }

        public bool IsLastVpnConnected(string siteId)
        {
            if (LastConnectedVpn == null)
                return false;
            var connected = PlatformServices.NetworkMonitor?.FetchConnectedVpnInterfaceInfo();
            if (connected == null)
                return false;
            // True only when the stored site equals siteId and the other two items equal the two
            // values reported for the connected VPN interface; no monitor or no connected
            // interface gives false.
            return (LastConnectedVpn.Item1 == siteId) && (LastConnectedVpn.Item2 == connected.Item1) && (LastConnectedVpn.Item3 == connected.Item2);
        }

        public Dictionary<string, VpnSessionPersisted> VpnSessions { get; set; } = new();

        private ConcurrentDictionary<string, string> _selectedVpnSiteByWorkspace = new(System.StringComparer.Ordinal);
    }
}
