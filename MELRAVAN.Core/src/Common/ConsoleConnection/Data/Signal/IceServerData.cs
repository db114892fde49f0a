/*
 * Describes one ICE server entry for a WebRTC connection, where several URLs share a single
 * username and credential.
 */
using Newtonsoft.Json;

using System.Collections.Generic;

namespace MELRAVAN.Common.ConsoleConnection.Data.Signal
{
    public class IceServerData
    {
        [JsonProperty("credential")]
        public string Credential { get; set; }

        [JsonProperty("urls")]
        public List<string> Urls { get; set; }

        [JsonProperty("username")]
        public string Username { get; set; }
    }
}
