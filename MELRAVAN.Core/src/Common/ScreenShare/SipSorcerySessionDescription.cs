/*
 * Wraps a SIPSorcery RTCPeerConnection behind the screen-share peer abstraction. The constructor
 * builds the connection with a send-only H.264 track on payload type 96, and forwards
 * connection-state changes, keyframe-request reports and local ICE candidates as events.
 * StartAsync opens two ordered data channels, then either answers a remote offer or creates its
 * own offer with H.264 feedback lines spliced in; in both cases the local SDP goes out through
 * LocalDescriptionReady. On the offer path, SetRemoteAnswer completes negotiation. Dispose closes
 * everything and drops all subscribers, and a small factory creates new instances.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace MELRAVAN.Common.ScreenShare
{
    /// <summary>
    /// Production <see cref="IScreenSharePeerConnection"/> over SIPSorcery's
    /// <see cref="RTCPeerConnection"/>. Owns the send-only H.264 video track, the
    /// "control" DataChannel, the "controlInput" DataChannel, keyframe-request
    /// feedback, and H.264 RTCP feedback SDP.
    /// </summary>
    internal sealed class SipSorceryScreenSharePeerConnection : IScreenSharePeerConnection, IDisposable
    {
        /// <summary>
        /// Payload type 96 in these lines must match the track format and SendVideoFrame; changing
        /// one alone leaves the SDP describing a payload the frames don't use.
        /// </summary>
        private const string FMTP_LINE = "a=fmtp:96 profile-level-id=42e02a;packetization-mode=1";
        private const string RTCP_FB_PLI = "a=rtcp-fb:96 nack pli";
        private const string RTCP_FB_FIR = "a=rtcp-fb:96 ccm fir";
        private const string H264_RTPMAP = "a=rtpmap:96 H264/90000";
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("screen-share", "screen-share");
        private readonly RTCPeerConnection _pc;
        private RTCDataChannel _controlChannel;
        private RTCDataChannel _controlInputChannel;

        public event Action<string> LocalDescriptionReady;
        public event Action<ScreenShareIceCandidate> LocalIceCandidate;
        public event Action<ScreenShareConnectionState> ConnectionStateChanged;
        public event Action KeyframeRequested;
        public event Action<string> ControlMessageReceived;
        public event Action ControlChannelOpened;
        public event Action<byte[]> ControlInputMessageReceived;
        public event Action ControlInputChannelClosed;

        public SipSorceryScreenSharePeerConnection(RTCIceServer[] iceServers)
        {
            _pc = new RTCPeerConnection(new RTCConfiguration
            {
                iceServers = new List<RTCIceServer>(iceServers),
                X_ICEIncludeAllInterfaceAddresses = false,
            });

            var videoTrack = new MediaStreamTrack(new VideoFormat(VideoCodecsEnum.H264, 96, 90000, null), MediaStreamStatusEnum.SendOnly);
            _pc.addTrack(videoTrack);

            // States are translated through MapState, so subscribers only ever see
            // ScreenShareConnectionState values.
            _pc.onconnectionstatechange += state => ConnectionStateChanged?.Invoke(MapState(state));
            // Every incoming RTCP report is checked, but only PLI or FIR feedback raises
            // KeyframeRequested; all other reports are ignored.
            _pc.OnReceiveReport += (endPoint, mediaType, report) =>
            {
                if (IsKeyframeRequest(report)) KeyframeRequested?.Invoke();
            };
            _pc.onicecandidate += candidate =>
            {
                // A null candidate is dropped rather than forwarded, so LocalIceCandidate
                // subscribers always receive a real candidate.
                if (candidate == null) return;
                LocalIceCandidate?.Invoke(new ScreenShareIceCandidate(candidate.candidate, candidate.sdpMid, candidate.sdpMLineIndex));
            };
        }

        public bool IsControlInputOpen => _controlInputChannel?.readyState == RTCDataChannelState.open;

        public async Task StartAsync(string remoteOffer, IReadOnlyList<ScreenShareIceCandidate> remoteCandidates)
        {
            // Both channels are created before any SDP is produced, and both are ordered, so
            // messages on each arrive in send order.
            _controlChannel = await _pc.createDataChannel("control", new RTCDataChannelInit { ordered = true });
            _controlChannel.onmessage += (dc, protocol, data) =>
            {
                // Decode errors and subscriber exceptions are logged and swallowed here, so they
                // never propagate into the SIPSorcery callback.
                try
                {
                    ControlMessageReceived?.Invoke(Encoding.UTF8.GetString(data));
                }
                catch (Exception ex)
                {
                    Log.Warn("[SCREENSHARE] DataChannel message error: " + ex.Message);
                }
            };
            _controlChannel.onopen += () => ControlChannelOpened?.Invoke();

            _controlInputChannel = await _pc.createDataChannel("controlInput", new RTCDataChannelInit { ordered = true });
            // Input messages pass through as raw bytes with no decoding and, unlike the control
            // channel, no exception guard.
            _controlInputChannel.onmessage += (dc, protocol, data) => ControlInputMessageReceived?.Invoke(data);
            _controlInputChannel.onclose += () => ControlInputChannelClosed?.Invoke();

            // A null remote offer means this side acts as the offerer and must later receive
            // SetRemoteAnswer.
            if (remoteOffer != null)
            {
                var remoteSdp = SIPSorcery.Net.SDP.ParseSDPDescription(remoteOffer);
                _pc.SetRemoteDescription(SIPSorcery.SIP.App.SdpType.offer, remoteSdp);
                // Candidates gathered before the offer arrived are applied only after
                // SetRemoteDescription, once there is a remote description for them to attach to.
                if (remoteCandidates != null)
                {
                    foreach (var c in remoteCandidates)
                        _pc.addIceCandidate(ToInit(c));
                }
                // The answer goes out as SIPSorcery generated it; only the offer path rewrites the
                // SDP with AddH264FeedbackAttributes.
                var answer = _pc.createAnswer(null);
                await _pc.setLocalDescription(answer);
                LocalDescriptionReady?.Invoke(answer.sdp);
            }
            else
            {
                var offer = _pc.createOffer(new RTCOfferOptions());
                await _pc.setLocalDescription(offer);
                LocalDescriptionReady?.Invoke(AddH264FeedbackAttributes(offer.sdp));
            }
        }

        /// <summary>
        /// Only meaningful after StartAsync was called with a null offer.
        /// </summary>
        public void SetRemoteAnswer(string sdp)
        {
            var answerSdp = SIPSorcery.Net.SDP.ParseSDPDescription(sdp);
            _pc.SetRemoteDescription(SIPSorcery.SIP.App.SdpType.answer, answerSdp);
        }

        public void AddRemoteIceCandidate(ScreenShareIceCandidate candidate)
        {
            _pc.addIceCandidate(ToInit(candidate));
        }

        public void SendVideoFrame(byte[] h264AccessUnit, uint rtpDurationTicks)
        {
            // Durations use the 90000 Hz clock declared for the track; at 30 fps each frame is
            // 90000 / 30 = 3000 ticks. If there is no video stream, the frame is silently dropped.
            _pc.VideoStream?.SendH264Frame(rtpDurationTicks, 96, h264AccessUnit);
        }

        public void SendControlText(string message)
        {
            // Text sent before the channel opens, or after it closes, is dropped rather than
            // queued.
            if (_controlChannel?.readyState == RTCDataChannelState.open)
                _controlChannel.send(message);
        }

        public void Dispose()
        {
            // Each close sits in its own try, so one failure doesn't skip the rest. The events are
            // nulled afterwards so that late library callbacks reach no subscriber.
            try { _controlChannel?.close(); } catch (Exception ex) { Log.Debug("[SCREENSHARE] DataChannel close: " + ex.Message); }
            try { _controlInputChannel?.close(); } catch (Exception ex) { Log.Debug("[SCREENSHARE] controlInput DataChannel close: " + ex.Message); }
            try { _pc.Close("session ended"); } catch (Exception ex) { Log.Debug("[SCREENSHARE] PeerConnection close: " + ex.Message); }
            LocalDescriptionReady = null;
            LocalIceCandidate = null;
            ConnectionStateChanged = null;
            KeyframeRequested = null;
            ControlMessageReceived = null;
            ControlChannelOpened = null;
            ControlInputMessageReceived = null;
            ControlInputChannelClosed = null;
        }

        private static RTCIceCandidateInit ToInit(ScreenShareIceCandidate candidate) => new RTCIceCandidateInit
        {
            candidate = candidate.Candidate,
            sdpMid = candidate.SdpMid,
            sdpMLineIndex = (ushort)candidate.SdpMLineIndex
        };

        /// <summary>
        /// Any state not listed here, including new, maps to New.
        /// </summary>
        private static ScreenShareConnectionState MapState(RTCPeerConnectionState state)
        {
            switch (state)
            {
                case RTCPeerConnectionState.connecting:
                    return ScreenShareConnectionState.Connecting;
                case RTCPeerConnectionState.connected:
                    return ScreenShareConnectionState.Connected;
                case RTCPeerConnectionState.disconnected:
                    return ScreenShareConnectionState.Disconnected;
                case RTCPeerConnectionState.failed:
                    return ScreenShareConnectionState.Failed;
                case RTCPeerConnectionState.closed:
                    return ScreenShareConnectionState.Closed;
                default:
                    return ScreenShareConnectionState.New;
            }
        }

        /// <summary>
        /// For example, an offer holding "a=rtpmap:96 H264/90000" but no fmtp or feedback lines has
        /// that line replaced by itself plus the fmtp, nack pli and ccm fir lines, joined by CRLF.
        /// Lines already present are not added twice, and SDP without the rtpmap line is returned
        /// unchanged.
        /// </summary>
        internal static string AddH264FeedbackAttributes(string sdp)
        {
            if (string.IsNullOrEmpty(sdp) || !sdp.Contains(H264_RTPMAP))
                return sdp;

            var builder = new StringBuilder(H264_RTPMAP);
            if (!sdp.Contains("a=fmtp:96"))
                builder.Append("\r\n").Append(FMTP_LINE);
            if (!sdp.Contains(RTCP_FB_PLI))
                builder.Append("\r\n").Append(RTCP_FB_PLI);
            if (!sdp.Contains(RTCP_FB_FIR))
                builder.Append("\r\n").Append(RTCP_FB_FIR);
            return sdp.Replace(H264_RTPMAP, builder.ToString());
        }

        /// <summary>
        /// Packet type 206 is RTCP payload-specific feedback; both Picture Loss Indication and Full
        /// Intra Request count as keyframe requests. A null report or missing feedback header
        /// yields false.
        /// </summary>
        internal static bool IsKeyframeRequest(RTCPCompoundPacket report)
        {
            var header = report?.Feedback?.Header;
            return header != null
                && (int)header.PacketType == 206
                && (header.PayloadFeedbackMessageType == PSFBFeedbackTypesEnum.PictureLossIndication ||
                    header.PayloadFeedbackMessageType == PSFBFeedbackTypesEnum.FullIntraRequest);
        }
    }

    /// <summary>
    /// Production factory — wraps <see cref="RTCPeerConnection"/> in the
    /// injectable abstraction so tests can supply a simulated peer.
    /// </summary>
    internal sealed class SipSorceryScreenSharePeerConnectionFactory : IScreenSharePeerConnectionFactory
    {
        /// <summary>
        /// Each call builds a fresh connection, which the caller owns and must dispose.
        /// </summary>
        public IScreenSharePeerConnection Create(RTCIceServer[] iceServers)
            => new SipSorceryScreenSharePeerConnection(iceServers);
    }
}
