/*
 * Both the cache_file object and its flag are initialized on construction, so by default it
 * serializes with enabled set to true.
 */
using Newtonsoft.Json;

namespace MELRAVAN.Common.Json.Utunnel
{
    public class ExperimentalConfig
    {
        [JsonProperty("cache_file")]
        public CacheFileConfig CacheFile { get; set; } = new CacheFileConfig();

        public class CacheFileConfig
        {
            [JsonProperty("enabled")]
            public bool Enabled { get; set; } = true;
        }
    }
}
