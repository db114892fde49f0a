/*
 * V3 drive data: the global drive service lists one entry per site, pairing its id and name with
 * the same UnasGlobalInfo shape that V2 uses for its single console.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MELRAVAN.Common.Json.Credential;

public class DriveGlobalService : GlobalServiceBase
{
    [JsonProperty("list")]
    public List<DriveSiteGlobalInfoV3> List { get; set; }
}

public class DriveSiteGlobalInfoV3
{
    [JsonProperty("site_id")]
    public string SiteId { get; set; }

    [JsonProperty("site_name")]
    public string SiteName { get; set; }

    [JsonProperty("credential")]
    public UnasGlobalInfo Credential { get; set; }
}
