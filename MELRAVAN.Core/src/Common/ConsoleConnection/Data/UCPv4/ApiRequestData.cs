/*
 * Defines the routing header that UCPHelper.GenerateMessage serializes as the first data component
 * of a UCP v4 frame. The field initializers supply the defaults: id "1", method POST and type
 * "httpRequest".
 */
using Newtonsoft.Json;

namespace MELRAVAN.Common.ConsoleConnection.Data.UCPv4
{
    public class ApiRequestData
    {
        public string id = "1";
        public string path;
        public string method = "POST";
        public string type = "httpRequest";
        public ApiHeaders headers;

        public class ApiHeaders
        {
            /// <summary>
            /// Filled with the body's UTF-8 byte count by GenerateMessage.
            /// </summary>
            [JsonProperty("Content-Length")]
            public string content_length;

            [JsonProperty("Content-Type")]
            public string content_type = "application/json; charset=utf-8";

            /// <summary>
            /// Left null for unauthenticated requests. GenerateMessage serializes with
            /// NullValueHandling.Ignore, so the Authorization key is then left out of the JSON
            /// entirely.
            /// </summary>
            [JsonProperty("Authorization")]
            public string authorization;

            [JsonProperty("Accept")]
            public string accept = "application/json";
        }
    }
}
