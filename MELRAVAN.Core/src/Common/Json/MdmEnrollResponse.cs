/*
 * Reads only the "windows" object of the JSON into EnrollInfo, which carries an email address and
 * a host.
 */
using Newtonsoft.Json;

namespace MELRAVAN.Common.Json
{
    public class MdmEnrollResponse
    {
        [JsonProperty("windows")]
        public Info EnrollInfo { get; set; }

        public class Info
        {
            [JsonProperty("email_address")]
            public string Email { get; set; }

            [JsonProperty("host")]
            public string Host { get; set; }
        }
    }
}
