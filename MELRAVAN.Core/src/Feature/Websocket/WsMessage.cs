/*
 * Maps a websocket message's "event" field and classifies it as a user or global credential
 * update; WsData maps a "user_id" field.
 */
using Newtonsoft.Json;

namespace MELRAVAN.Feature.Websocket;

internal class WsMessage
{
    [JsonProperty("event")] public string Event { get; set; }

    public bool IsUserCredUpdate => Event == "ids_user_creds_update";
    public bool IsGlobalCredUpdate => Event == "ids_global_creds_update";

    public class WsData
    {
        [JsonProperty("user_id")]
        public string UserId { get; set; }
    }
}
