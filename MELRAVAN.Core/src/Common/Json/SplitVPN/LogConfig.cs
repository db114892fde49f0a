/*
 * Maps logging options to JSON keys. Timestamp is a non-nullable bool, so it has no unset state
 * and reads false until assigned.
 */
using Newtonsoft.Json;

namespace MELRAVAN.Common.Json.SplitVPN
{
    public class LogConfig
    {
        [JsonProperty("level")]
        public string Level { get; set; }

        [JsonProperty("timestamp")]
        public bool Timestamp { get; set; }

        [JsonProperty("output")]
        public string Output { get; set; }

        [JsonProperty("stderr_redirect_path")]
        public string StderrRedirectPath { get; set; }
    }
}
