using Newtonsoft.Json;
using MELRAVAN.Common.Json;

namespace MELRAVAN.Common.Json.Credential
{
    /// <summary>
    /// V3 VPN user info type: adds the site_id and id fields to VpnUserInfo.
    /// </summary>
    public class VpnUserInfoV3 : VpnUserInfo
    {
        /// <summary>
        /// Inherits every VpnUserInfo field; FetchVpnInfo(siteId) in VpnUserService matches on
        /// SiteId.
        /// </summary>
        [JsonProperty("site_id")]
        public string SiteId { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }
    }
}
