using System;

namespace MELRAVAN.Common.ScreenShare
{
    /// <summary>
    /// The most recent inbound screen-share message of any site connection. MessageType is null
    /// when the payload could not be parsed.
    /// </summary>
    public class LastInboundMessageEventArgs : EventArgs
    {
        public string SiteId { get; set; }
        public string Topic { get; set; }
        public string Payload { get; set; }
        public string MessageType { get; set; }
        public DateTime ReceivedAtUtc { get; set; }
    }
}
