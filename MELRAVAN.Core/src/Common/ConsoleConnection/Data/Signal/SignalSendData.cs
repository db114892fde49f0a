/*
 * Shapes an outgoing signaling message. The client, version and OS values are get-only properties
 * with JsonProperty attributes, so every serialized message carries these fixed values whatever
 * the event.
 */
using Newtonsoft.Json;

using System.Collections.Generic;

namespace MELRAVAN.Common.ConsoleConnection.Data.Signal
{
    public class SignalSendData
    {
        /// <summary>
        /// Newtonsoft serializes readable get-only properties, so these constants appear in the
        /// JSON output but are ignored when deserializing.
        /// </summary>
        [JsonProperty("client")]
        public string Client => "ucore-windows";

        [JsonProperty("clientVersion")]
        public string ClientVersion => "1.0.0";

        [JsonProperty("os")]
        public string Os => "windows";

        [JsonProperty("event")]
        public string Event { get; set; }

        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("iceServers")]
        public List<IceServerData> IceServers { get; set; }

        [JsonProperty("offer")]
        public string Offer { get; set; }

        [JsonProperty("candidate")]
        public string Candidate { get; set; }
    }
}
