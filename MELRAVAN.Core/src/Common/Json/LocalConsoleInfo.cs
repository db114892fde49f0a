/*
 * Deserialization target describing a local console: three ids, the cloud environment and
 * endpoint, a backup timestamp, a running flag and a service-status string. DeviceId reads the key
 * "anonymous_device_id", not "device_id".
 */
using Newtonsoft.Json;

namespace MELRAVAN.Common.Json
{
    public class LocalConsoleInfo
    {
        [JsonProperty("anonymous_device_id")]
        public string DeviceId { get; set; }

        [JsonProperty("standard_id")]
        public string StandardId { get; set; }

        [JsonProperty("console_id")]
        public string ConsoleId { get; set; }

        [JsonProperty("cloud_env")]
        public string CloudEnv { get; set; }

        [JsonProperty("cloud_endpoint")]
        public string CloudEndpoint { get; set; }

        [JsonProperty("backup_timestamp")]
        public long BackUpTimestamp { get; set; }

        [JsonProperty("running")]
        public bool Running { get; set; }

        [JsonProperty("service_status")]
        public string ServiceStatus { get; set; }
    }
}
