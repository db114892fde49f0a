/*
 * Wi-Fi service block holding the user entry list and an error flag.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace MELRAVAN.Common.Json.Credential
{
    public class WifiUserService
    {
        [JsonProperty("list")]
        public List<WifiUserInfoV3> List { get; set; }

        [JsonProperty("has_error")]
        public bool HasError { get; set; }
    }
}
