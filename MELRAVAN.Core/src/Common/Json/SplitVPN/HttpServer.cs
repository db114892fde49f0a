/*
 * Describes an HTTP endpoint's disabled flag, address and token, and formats loopback addresses
 * for it.
 */
using Newtonsoft.Json;

namespace MELRAVAN.Common.Json.SplitVPN
{
    public class HttpServer
    {
        [JsonProperty("disabled")]
        public bool Disabled { get; set; }

        [JsonProperty("addr")]
        public string Address { get; set; }

        [JsonProperty("token")]
        public string Token { get; set; }

        internal static string LoopbackAddress(int port)
        {
            return $"127.0.0.1:{port}";
        }
    }
}
