/*
 * Maps one console record from JSON onto properties by snake_case key, including its list of site
 * ids and a hashed standard id. It holds no logic, and any absent key leaves its property null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MELRAVAN.Common.Json.Credential
{
    public class ConsoleEntry
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("mac")]
        public string Mac { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("site_ids")]
        public List<string> SiteIds { get; set; }

        [JsonProperty("standard_id_hashed")]
        public string StandardIdHashed { get; set; }
    }
}
