// Stand-in for the WebRTC library's RTCP report types, written from their callers in this
// repository (003 Connector.cs, 005 ScreenShare/SipSorcerySessionDescription.cs). The stand-in
// peer connection receives no RTCP, so these only carry what a report holds.
namespace SIPSorcery.Net
{
    /// <summary>RTCP packet types (RFC 3550, RFC 4585); the callers compare the number.</summary>
    public enum RTCPReportTypesEnum
    {
    }

    /// <summary>Payload-specific feedback message types (RFC 4585, RFC 5104).</summary>
    public enum PSFBFeedbackTypesEnum
    {
        PictureLossIndication = 1,
        FullIntraRequest = 4
    }

    public class RTCPHeader
    {
        public RTCPReportTypesEnum PacketType { get; set; }
        public PSFBFeedbackTypesEnum PayloadFeedbackMessageType { get; set; }
    }

    public class RTCPFeedback
    {
        public RTCPHeader Header { get; set; }
    }

    public class RTCPCompoundPacket
    {
        public RTCPFeedback Feedback { get; set; }

        public string GetDebugSummary()
        {
            var header = Feedback?.Header;
            return header == null
                ? "no feedback"
                : $"feedback {header.PacketType} fmt={header.PayloadFeedbackMessageType}";
        }
    }
}
