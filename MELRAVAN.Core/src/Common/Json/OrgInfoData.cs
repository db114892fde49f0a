/*
 * Organization description with a list of identity providers. Several fields accept two key
 * spellings: a camelCase key bound to the public property and a snake_case key bound to a
 * setter-only alias that writes the same property. Newtonsoft applies keys in document order, so
 * when both spellings appear, the later one wins. The aliases have no getter, so serializing
 * writes only the camelCase keys.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace MELRAVAN.Common.Json
{
    public class OrgInfoData
    {
        [JsonProperty("idps")]
        public List<IdpDetail> Idps { get; set; }

        public class IdpDetail
        {
            [JsonProperty("protocol")]
            public string Protocol { get; set; }

            [JsonProperty("domain")]
            public string Domain { get; set; }

            [JsonProperty("systemKey")]
            public string SystemKey { get; set; }

            /// <summary>
            /// Private, but the JsonProperty attribute still lets deserialization reach this
            /// setter, so "system_key" fills SystemKey.
            /// </summary>
            [JsonProperty("system_key")]
            private string SystemKey1 { set => SystemKey = value; }

            [JsonProperty("uniqueId")]
            public string UniqueId { get; set; }

            [JsonProperty("unique_id")]
            private string UniqueId1 { set => UniqueId = value; }

            [JsonProperty("status")]
            public string Status { get; set; }
        }

        /// <summary>
        /// Starts as None, so a response without "idpProvider" leaves it at None.
        /// </summary>
        [JsonProperty("idpProvider")]
        public DirectoryType IdpProvider { get; set; } = DirectoryType.None;

        [JsonProperty("subdomain")]
        public string OrgDomain { get; set; }

        /// <summary>
        /// Public setter-only alias; having no getter keeps "org_domain" out of serialized output.
        /// </summary>
        [JsonProperty("org_domain")]
        public string OrgDomain1 { set => OrgDomain = value; }

        [JsonProperty("logoUrl")]
        public string OrgIcon { get; set; }

        [JsonProperty("org_icon")]
        public string OrgIcon1 { set => OrgIcon = value; }

        [JsonProperty("logoId")]
        public string OrgIconId { get; set; }

        [JsonProperty("orgId")]
        public string OrgId { get; set; }

        [JsonProperty("org_id")]
        public string OrgId1 { set => OrgId = value; }

        [JsonProperty("name")]
        public string OrgName { get; set; }

        [JsonProperty("org_name")]
        public string OrgName1 { set => OrgName = value; }

        [JsonProperty("owner")]
        public string OrgOwner { get; set; }
    }
}
