/*
 * VPN control: resource and config checks, split or full mode and LAN allowance, VPN info lists,
 * connect and disconnect, WireGuard MTU, the split VPN websocket and its debug log, and connected
 * state per site. Init takes two callbacks, for shutdown and reconnect, and OnCurVpnChanged and
 * VpnStateChanged report changes.
 */
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using MELRAVAN.Common.ConsoleConnection;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Json;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Network;
using Identity.Net;
using System.Collections.Generic;

namespace MELRAVAN.Common.Platform
{
    public interface IVpnService
    {

        bool HasVpnResource();

        // Means whether the CurConfig is set to split
        bool IsSplitEnabled { get; }
        bool HasSplitVpnRules { get; }
        bool IsOrgSplitDisabled { get; }

        // Switch split vpn websocket debug log
        void SwitchSplitVpnDebugLog(bool enable);

        void DisconnectOnRemoveCred(string siteId);

        List<VpnGlobalInfo> VpnGlobalInfoList { get; }
        VpnGlobalInfo CurVpnGlobalInfo { get; }
        VpnUserInfo CurVpnUserInfo { get; }

        bool IsAllowLAN();

        event Action OnCurVpnChanged;

        void Init(Action onVpnShutdown, Action onReconnectVpn);
        void UpdateVpnData();

        void CheckSplitVpnWebsocketConnection();

        bool CanSetVpnProxy();

        bool IsVpnConfigProperly();
        /// <summary>
        /// The return says whether there is a reason, and reinstallApp is a second flag with the
        /// same name as ShowVpnDependencyMissing's argument.
        /// </summary>
        bool TryGetUnavailableReason(out bool reinstallApp);
        bool IsCurCredentialVpnConnected(); // Means whether the current console's vpn is connected
        Task<bool> IsVpnNetworkAvailable();
        VpnGlobalInfo GetConnectedVpnInfo();

        Task<Result> Connect(string presharedKey = "");
        Task       Disconnect();

        bool IsGlobal(); // Means whether it is full vpn mode
        /// <summary>
        /// Passing true picks the full mode that IsGlobal reports.
        /// </summary>
        void SwitchVpnMode(bool isGlobal);
        void SwitchVpnAllowLAN(bool isAllow);
        void SetWgMtu(int mtu);

        bool HasConfigException();

        void CancelConnect();

        string GetCurrentConnectIp();

        /// <summary>
        /// Asks about any site id, where IsCurCredentialVpnConnected asks only about the current
        /// console.
        /// </summary>
        bool IsConnectedForSite(string siteId);
        bool IsUidVpnConnected { get; }
        event Action VpnStateChanged;
        void SwitchCurrentVpn(string siteId);
        string ConnectedSiteId { get; }
    }
}
