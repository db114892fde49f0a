/*
 * Maps a received signaling message from JSON. One flat type serves every event, so only the
 * fields that a given "event" carries are filled and the rest keep their defaults.
 */
using Newtonsoft.Json;

namespace MELRAVAN.Common.ConsoleConnection.Data.Signal
{
    public class SignalReceiveData
    {
        public class FeatureData
        {
            [JsonProperty("mediaStreams")]
            public bool MediaStreams { get; set; }
        }

        public class PayloadData
        {
            [JsonProperty("message")]
            public string Message { get; set; }
        }

        [JsonProperty("event")]
        public string Event { get; set; }

        /// <summary>
        /// Seq and MlineIndex are ints, so a missing key reads as 0 and can't be told apart from an
        /// explicit 0.
        /// </summary>
        [JsonProperty("seq")]
        public int Seq { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("answer")]
        public string Answer { get; set; }

        [JsonProperty("guestFeatures")]
        public FeatureData GuestFeatures { get; set; }

        [JsonProperty("mid")]
        public string Mid { get; set; }

        /// <summary>
        /// The JSON key uses snake_case ("mline_index"), unlike the other camelCase keys in this
        /// type.
        /// </summary>
        [JsonProperty("mline_index")]
        public int MlineIndex { get; set; }

        [JsonProperty("candidate")]
        public string Candidate { get; set; }

        [JsonProperty("payload")]
        public PayloadData Payload { get; set; }
    }
}
