// Stand-in for the WebRTC library's data channel, written from its callers in this repository
// (003 Connector.cs, 005 ScreenShare/SipSorcerySessionDescription.cs). A channel is created in
// the connecting state and stays there until it is closed: with no SCTP transport behind this
// stand-in it never opens, so it carries no messages.
namespace SIPSorcery.Net
{
    public enum RTCDataChannelState
    {
        connecting,
        open,
        closed
    }

    /// <summary>SCTP payload protocol of a data channel message (RFC 8831); no message arrives
    /// through this stand-in, so it names none.</summary>
    public enum DataChannelPayloadProtocols
    {
    }

    public class RTCDataChannelInit
    {
        public bool? ordered { get; set; }
        public bool? negotiated { get; set; }
    }

    public class RTCDataChannel
    {
        public string label { get; }
        public RTCDataChannelState readyState { get; private set; } = RTCDataChannelState.connecting;

        public event Action onopen;
        public event Action onclose;
        public event Action<RTCDataChannel, DataChannelPayloadProtocols, byte[]> onmessage;
        public event Action<string> onerror;

        internal RTCDataChannel(string label)
        {
            this.label = label;
        }

        public void send(string message) => send(System.Text.Encoding.UTF8.GetBytes(message ?? string.Empty));

        public void send(byte[] data)
        {
            // As in WebRTC, sending on a channel that is not open is an invalid-state error.
            if (readyState != RTCDataChannelState.open)
                throw new InvalidOperationException($"data channel {label} is {readyState}, not open");
        }

        public void close()
        {
            if (readyState == RTCDataChannelState.closed)
                return;
            readyState = RTCDataChannelState.closed;
            onclose?.Invoke();
        }
    }
}
