/*
 * User-side V3 drive data: one entry per site with its own enabled flag, SMB login data and
 * exchange key, plus a service-wide error flag. Entries carry SiteId, as the global-side entries
 * do.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MELRAVAN.Common.Json.Credential;

public class DriveUserService
{
    [JsonProperty("list")]
    public List<DriveSiteUserInfoV3> List { get; set; }

    [JsonProperty("has_error")]
    public bool HasError { get; set; }
}

public class DriveSiteUserInfoV3
{
    [JsonProperty("site_id")]
    public string SiteId { get; set; }

    [JsonProperty("enabled")]
    public bool Enabled { get; set; }

    [JsonProperty("smb")]
    public UnasUserInfo.SmbUserData Smb { get; set; }

    [JsonProperty("user_exchange_key")]
    public string UserExchangeKey { get; set; }
}
