// Stand-in for the WebRTC library's media types, written from their callers in this repository
// (005 ScreenShare/SipSorcerySessionDescription.cs). A track only describes what the SDP offers
// (a send-only video track, the one kind the callers add); VideoStream accepts frames and drops
// them: this stand-in sends no media.
namespace SIPSorceryMedia.Abstractions
{
    public enum VideoCodecsEnum
    {
        H264
    }

    public class VideoFormat
    {
        public VideoCodecsEnum Codec { get; }
        public int FormatID { get; }
        public int ClockRate { get; }
        /// <summary>The fmtp parameters, or null for none.</summary>
        public string Parameters { get; }

        public VideoFormat(VideoCodecsEnum codec, int formatID, int clockRate = 90000, string parameters = null)
        {
            Codec = codec;
            FormatID = formatID;
            ClockRate = clockRate;
            Parameters = parameters;
        }
    }
}

namespace SIPSorcery.Net
{
    using SIPSorceryMedia.Abstractions;

    public enum MediaStreamStatusEnum
    {
        SendOnly
    }

    public class MediaStreamTrack
    {
        public SDPMediaTypesEnum Kind { get; }
        public VideoFormat Format { get; }

        public MediaStreamTrack(VideoFormat format, MediaStreamStatusEnum streamStatus)
        {
            Kind = SDPMediaTypesEnum.video;
            Format = format;
        }
    }

    public class VideoStream
    {
        internal VideoStream()
        {
        }

        /// <summary>Drops the frame: there is no RTP transport behind this stand-in.</summary>
        public void SendH264Frame(uint durationRtpUnits, int payloadTypeID, byte[] accessUnit)
        {
        }
    }
}
