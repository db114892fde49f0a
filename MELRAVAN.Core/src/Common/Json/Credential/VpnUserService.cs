/*
 * VPN service block holding a list of per-site user entries and an error flag.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using MELRAVAN.Common.Json;

namespace MELRAVAN.Common.Json.Credential
{
    public class VpnUserService
    {
        [JsonProperty("list")]
        public List<VpnUserInfoV3> List { get; set; }

        [JsonProperty("has_error")]
        public bool HasError { get; set; }

        public VpnUserInfo FetchVpnInfo(string siteId)
        {
            // Returns the first entry whose SiteId equals siteId by ordinal comparison; a null
            // list or no match gives null.
            return List?.FirstOrDefault(vpnInfo => vpnInfo?.SiteId == siteId) ?? null;
        }
    }
}
