using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using MELRAVAN.Common.Json;

namespace MELRAVAN.Common.Json.Credential
{
    public class UserServices
    {
        [JsonProperty("wifi")]
        public WifiUserService Wifi { get; set; }

        /// <summary>
        /// Mobile VPN service configuration from backend
        /// </summary>
        [JsonProperty("mobile_vpn")]
        public VpnUserService VpnMobile { get; set; }

        /// <summary>
        /// Desktop VPN service configuration from backend
        /// </summary>
        [JsonProperty("desktop_vpn")]
        public VpnUserService VpnDesktop { get; set; }

        /// <summary>
        /// Drive service configuration from backend
        /// </summary>
        [JsonProperty("drive")]
        public DriveUserService Drive { get; set; }

        // 获取 vpn 服务，优先 desktop， 若 list 为空/空值，则返回 mobile 实例
        public VpnUserService FetchVpnService => (VpnDesktop?.List?.Count > 0) ? VpnDesktop : VpnMobile;
    }

    /// <summary>
    /// V3 credential shape: every accessor reads through the nullable Services tree and never
    /// throws on missing sections.
    /// </summary>
    public class UserCredentialV3 : UserCredential
    {
        [JsonProperty("services")]
        public UserServices Services { get; set; }

        /// <summary>
        /// Desktop is preferred when its list has at least one entry; otherwise mobile is used,
        /// even if mobile is also null or empty.
        /// </summary>
        private VpnUserService FetchVpnService => Services?.FetchVpnService;

        public VpnUserInfo FetchVpnInfo(string siteId)
        {
            return FetchVpnService?.FetchVpnInfo(siteId) ?? null;
        }

        /// <summary>
        /// A missing services or VPN section counts as an error (true), not as success.
        /// </summary>
        public override bool FetchVpnHasError() => FetchVpnService?.HasError ?? true;

        public override VpnUserInfo FetchVpnInfo()
        {
            return FetchVpnService?.List?.FirstOrDefault();
        }

        /// <summary>
        /// Returns null rather than an empty list when the service or its list is absent.
        /// </summary>
        public override List<VpnUserInfo> FetchVpnList()
        {
            return FetchVpnService?.List?.ConvertAll(info => (VpnUserInfo)info);
        }

        /// <summary>
        /// Same default as the VPN check: no Wi-Fi section means HasError is true.
        /// </summary>
        public override bool FetchWifiHasError() => Services?.Wifi?.HasError ?? true;

        public override WifiUserInfo FetchWifiInfo()
        {
            return Services?.Wifi?.List?.FirstOrDefault();
        }

        // First match by site id; falls back to FetchWifiInfo when the chosen site has no user
        // entry. Match is case-sensitive ordinal.
        public override WifiUserInfo FetchWifiInfoForNetwork(WifiGlobalInfo selectedGlobal)
        {
            // A plain WifiGlobalInfo that is not V3 carries no site id and takes the fallback
            // path.
            var selectedSiteId = (selectedGlobal as WifiGlobalInfoV3)?.SiteId;
            if (string.IsNullOrEmpty(selectedSiteId))
            {
                return FetchWifiInfo();
            }

            var matched = Services?.Wifi?.List?.FirstOrDefault(w =>
                string.Equals(w?.SiteId, selectedSiteId, StringComparison.Ordinal));
            // The fallback may return a different site's entry, or null when the list is empty.
            return matched ?? FetchWifiInfo();
        }
    }
}
