/*
 * Carries a single string from the JSON key "url" on top of BaseJson.
 */
using Newtonsoft.Json;
using MELRAVAN.Common.Json;

namespace MELRAVAN.Common.Json
{
    public class IdpUrlData : BaseJson
    {
        [JsonProperty("url")]
        public string Url { get; set; }
    }
}
