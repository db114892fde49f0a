/*
 * Holds a cache-file switch that every newly constructed instance already carries as enabled, so a
 * default object serializes with it on.
 */
using Newtonsoft.Json;

namespace MELRAVAN.Common.Json.SplitVPN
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
