/*
 * Response carrying a console version, a device id and a private key string on top of BaseJson.
 */
using Newtonsoft.Json;
using MELRAVAN.Common.Json;

namespace MELRAVAN.Common.Json
{
    public class PrivateKeyResponse : BaseJson
    {
        [JsonProperty("console_version")]
        public string ConsoleVersion { get; set; }

        [JsonProperty("device_id")]
        public string DeviceId { get; set; }

        [JsonProperty("private_key")]
        public string PrivateKey { get; set; }
    }
}
