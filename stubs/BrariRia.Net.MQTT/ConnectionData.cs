// Replacement for the maker's MQTT wrapper (not served by any registry), written from its caller
// in this repository (005 ScreenShare/SiteConnection.cs): the broker address and the temporary
// cloud credentials that sign the WebSocket URL.
namespace BrariRia.Net.MQTT.Data
{
    public class ConnectionData
    {
        /// <summary>Broker host name (reached over wss://host/mqtt with a signed URL), or a full
        /// ws:// or wss:// URL that is used as given.</summary>
        public string Host { get; set; }
        public string Region { get; set; }
        public string AccessKey { get; set; }
        public string SecretKey { get; set; }
        /// <summary>Sent with the signed URL when set (temporary credentials).</summary>
        public string SessionToken { get; set; }
        public string ClientId { get; set; }
    }
}
