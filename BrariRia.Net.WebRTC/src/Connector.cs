/*
 * Drives a single WebRTC peer connection from the offering side and reports its progress through
 * public callback fields. Connect closes any previous connection, creates a new one with the given
 * ICE servers, opens the ordered "api:1" data channel, attaches the event handlers and stores a
 * candidate-free offer in Sdp. SetRemoteDescription and SetIceCandidate return early while no
 * connection exists, so they only take effect after Connect. Messages go out on that channel
 * through SendMessage, and messages from every channel arrive through OnDataChannelMessage. ICE
 * candidate types and STUN traffic are counted in shared fields and logged as a summary when
 * gathering completes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using SIPSorcery.Net;
using BrariRia.Net.WebRTC.Utils;

namespace BrariRia.Net.WebRTC
{
    /// <summary>
    /// Wraps one RTCPeerConnection acting as the offerer: Connect builds the local offer, then the
    /// caller supplies the remote answer and candidates. Calling Connect again closes the old
    /// connection before replacing it.
    /// </summary>
    public class Connector
    {
        private RTCPeerConnection _pc;
        private RTCDataChannel _signalDataChannel;

        public Action<RTCPeerConnectionState> OnConnectionStateChanged;
        public Action<RTCSignalingState> OnSignalStateChanged;
        public Action<RTCDataChannelState, string> OnDataChannelStateChanged;
        public Action<RTCSctpTransportState> OnSctpStateChanged;
        public Action<string> OnIceCandidate;//候选地址
        public Action<byte[]> OnDataChannelMessage;
        public string Sdp { get; private set; }
        /// <summary>
        /// With no connection these properties fall back to fixed values: closed for connection and
        /// signaling, new for ICE gathering and ICE connection, and the enum default for SCTP.
        /// </summary>
        public RTCPeerConnectionState PeerConnectionState { get { return _pc?.connectionState ?? RTCPeerConnectionState.closed; } }
        public RTCSignalingState SignalState { get { return _pc?.signalingState ?? RTCSignalingState.closed; } }
        /// <summary>
        /// Before the signal channel exists, or after Disconnect, this reports connecting rather
        /// than closed.
        /// </summary>
        public RTCDataChannelState SignalDataChannelState { get { return _signalDataChannel?.readyState ?? RTCDataChannelState.connecting; } }
        public RTCSctpTransportState SctpTransportState { get { return _pc?.sctp?.state ?? default; } }

        public RTCIceGatheringState IceGatheringState { get { return _pc?.iceGatheringState ?? RTCIceGatheringState.@new; } }
        public RTCIceConnectionState IceConnectionState { get { return _pc?.iceConnectionState ?? RTCIceConnectionState.@new; } }

        /// <summary>
        /// Restarted at the start of each Connect and read when gathering completes, so the logged
        /// elapsed time runs from Connect to the end of candidate gathering.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch _connectStopwatch = new System.Diagnostics.Stopwatch();

        /// <summary>
        /// The order of steps matters. The ondatachannel handler is attached first, and the signal
        /// channel is created before the offer so that it exists when the offer is built. The offer
        /// comes last, so once this task finishes, Sdp holds the offer to send to the remote peer.
        /// </summary>
        public async Task Connect(List<RTCIceServer> iceServers)
        {
            Logger.Info("connecting rtc peer connection...");
            _connectStopwatch.Restart();

            // The previous connection is closed and replaced, never reused, so an instance holds
            // at most one connection in _pc.
            if (_pc != null)
                Disconnect();
            _pc = new RTCPeerConnection(new RTCConfiguration
            {
                iceServers = iceServers,

            });
            // Channels opened by the remote peer are reported under the label "remote" in state
            // events, whatever their own label is, and their messages share OnDataChannelMessage
            // with the signal channel.
            _pc.ondatachannel += rdc =>
            {
                SetDataChannelDelegate(ref rdc, "remote", false);
            };
            await CreateSignalDataChannel();
            SetDelegate();
            await CreateLocalSDP();
        }

        /// <summary>
        /// Closes the channel before the connection and clears both fields, so afterwards
        /// SendMessage drops messages and the Set methods return early; with nothing open it only
        /// logs.
        /// </summary>
        public void Disconnect()
        {
            Logger.Info("disconnecting rtc peer connection...");
            _signalDataChannel?.close();
            _signalDataChannel = null;

            _pc?.Close("disconnect on purpose");
            _pc = null;
        }

        public void SendMessage(byte[] msg)
        {
            // Messages are dropped without any error unless the signal channel exists and is open;
            // nothing is queued for later.
            if (_signalDataChannel?.readyState != RTCDataChannelState.open)
                return;
            Logger.Info($"send msg to datachannel {_signalDataChannel.label}, length: {msg.Length}");
            Logger.Debug($"send msg: {ToSafePrintable(msg)}");
            _signalDataChannel.send(msg);
        }

        /// <summary>
        /// Builds log-friendly text: CR, LF, tab and printable ASCII 32 to 126 are kept, and every
        /// other byte becomes a dot. For example, the bytes 0x48, 0x00, 0x0A, 0xFF give H, dot,
        /// newline, dot. Null or empty input gives an empty string.
        /// </summary>
        private static string ToSafePrintable(byte[] data)
        {
            if (data == null || data.Length == 0)
                return string.Empty;
            var sb = new StringBuilder(data.Length);
            foreach (var b in data)
            {
                if (b == '\r' || b == '\n' || b == '\t' || (b >= 32 && b < 127))
                    sb.Append((char)b);
                else
                    sb.Append('.');
            }
            return sb.ToString();
        }

        public void SetRemoteDescription(string answer)
        {
            // Empty text or a missing connection is ignored without logging; otherwise the text is
            // parsed and applied as an answer, matching the offer that CreateLocalSDP made.
            if (string.IsNullOrEmpty(answer) || _pc == null)
                return;
            Logger.Info($"set remote description...");
            var rsdp = SDP.ParseSDPDescription(answer);
            _pc.SetRemoteDescription(SIPSorcery.SIP.App.SdpType.answer, rsdp);
        }

        public void SetIceCandidate(string candidate, string mid, ushort mline_index)
        {
            // Adds one remote candidate together with its media id and m-line index; empty
            // candidates and calls made before Connect are ignored.
            if (string.IsNullOrEmpty(candidate) || _pc == null)
                return;
            Logger.Info($"set remote ice candidate...");
            RTCIceCandidateInit iceCandidateInit = new RTCIceCandidateInit();
            iceCandidateInit.candidate = candidate;
            iceCandidateInit.sdpMid = mid;
            iceCandidateInit.sdpMLineIndex = mline_index;
            _pc.addIceCandidate(iceCandidateInit);
        }

        private async Task CreateLocalSDP()
        {
            // Candidates are kept out of the offer; they reach the caller one at a time through
            // OnIceCandidate instead.
            var offer = _pc.createOffer(new RTCOfferOptions
            {
                X_ExcludeIceCandidates = true,
            });
            // The offer is parsed, its session name set to "-", and serialized again; Sdp stores
            // this edited text, which is also the text passed to setLocalDescription.
            var sdp = SDP.ParseSDPDescription(offer.sdp);
            sdp.SessionName = "-";
            offer.sdp = sdp.ToString();
            Sdp = offer.sdp;
            Logger.Debug($"sdp type : {offer.type}\n{offer.sdp}");
            await _pc.setLocalDescription(offer);
        }

        private async Task CreateSignalDataChannel()
        {
            if (_pc == null)
                return;
            Logger.Info($"create signal datachannel...");
            // With negotiated set to false, the remote side learns of this ordered channel through
            // the connection instead of creating a matching channel itself; SendMessage writes
            // only to this channel.
            var dc = await _pc.createDataChannel("api:1", new RTCDataChannelInit() { ordered = true, negotiated = false });
            _signalDataChannel = dc;
            // Passing the field by ref attaches the handlers to the stored channel, and its own
            // label "api:1" is used in state events.
            SetDataChannelDelegate(ref _signalDataChannel, _signalDataChannel.label, true);
        }

        /// <summary>
        /// Open and close are logged and forwarded as OnDataChannelStateChanged with the given
        /// label. Every received payload is forwarded unchanged to OnDataChannelMessage, which does
        /// not say which channel it came from. Errors are only logged.
        /// </summary>
        private void SetDataChannelDelegate(ref RTCDataChannel dc, string label, bool isSignal)
        {
            dc.onopen += () =>
            {
                Logger.Info($"{label} datachannel onopen");
                OnDataChannelStateChanged?.Invoke(RTCDataChannelState.open, label);
            };
            dc.onclose += () =>
            {
                Logger.Info($"{label} datachannel onclose");
                OnDataChannelStateChanged?.Invoke(RTCDataChannelState.closed, label);
            };
            dc.onmessage += (RTCDataChannel rdc, DataChannelPayloadProtocols type, byte[] data) =>
            {
                Logger.Info($"{rdc.label} datachannel recv msg, type: {type}, length: {data.Length}");
                Logger.Debug($"{rdc.label} datachannel recv msg: {ToSafePrintable(data)}");
                OnDataChannelMessage?.Invoke(data);
            };
            dc.onerror += (obj) =>
            {
                Logger.Error($"datachannel onerror: {obj}");
            };
        }

        /// <summary>
        /// Wires connection, ICE, RTP channel, report and SCTP events to logging, counters and the
        /// public callbacks; it needs _pc to be set and runs once per connection from Connect.
        /// </summary>
        private void SetDelegate()
        {
            // The signaling handler also reads this local copy, so its events report the state of
            // the connection they came from rather than a later replacement.
            var pc = _pc;
            _pc.onconnectionstatechange += (RTCPeerConnectionState state) =>
            {
                Logger.Info($"onconnectionstatechange state {state}");
                OnConnectionStateChanged?.Invoke(state);
                // After a failure the connection closes itself but _pc stays set, so the state
                // properties read from the closed connection until Connect or Disconnect is
                // called.
                if (state == RTCPeerConnectionState.failed)
                {
                    Logger.Info($"ice disconnection, close peer connection...");
                    // This closes the connection that raised the event, captured when the
                    // handler was attached.
                    pc.Close("ice disconnection");
                }
            };


            _pc.GetRtpChannel().OnIceCandidateError += (RTCIceCandidate ric, string description) =>
            {
                Logger.Warn($"ice candidate error: server={ric?.address}:{ric?.port}, detail={description}");
            };
            _pc.GetRtpChannel().OnControlDataReceived += (arg1, arg2, arg3) =>
            {
                Logger.Debug($"OnControlDataReceived {arg2.Address}, {arg2.Port}");
            };
            _pc.GetRtpChannel().OnRTPDataReceived += (arg1, arg2, arg3) =>
            {
                Logger.Debug($"OnRTPDataReceived {arg2.Address}, {arg2.Port}");
            };
            _pc.GetRtpChannel().OnIceCandidate += (RTCIceCandidate ric) =>
            {
                // Each local candidate is counted by type and its full candidate string is passed
                // to OnIceCandidate; the info log shows the address only after it passes through
                // Desensitizer.GetDesenValue.
                Logger.Info($"local ice candidate: type={ric.type}, proto={ric.protocol}, " +
                            $"address={Identity.Net.Security.Desensitizer.GetDesenValue(ric.address)}:{ric.port}, foundation={ric.foundation}");
                Logger.Debug($"OnIceCandidate {ric.candidate}");
                TrackLocalCandidate(ric.type);
                OnIceCandidate?.Invoke(ric.candidate);
            };

            _pc.GetRtpChannel().OnStunMessageSent += (msg, ep, isRelay) =>
            {
                // Interlocked keeps these counts exact if events arrive on more than one thread;
                // messages flagged as relay are counted apart from direct ones.
                if (isRelay)
                    System.Threading.Interlocked.Increment(ref _stunSentRelay);
                else
                    System.Threading.Interlocked.Increment(ref _stunSentDirect);
            };
            _pc.GetRtpChannel().OnStunMessageReceived += (msg, ep, isRelay) =>
            {
                if (isRelay)
                    System.Threading.Interlocked.Increment(ref _stunRecvRelay);
                else
                    System.Threading.Interlocked.Increment(ref _stunRecvDirect);
            };

            _pc.oniceconnectionstatechange += (state) =>
            {
                Logger.Info($"ice connection state: {state}");
            };

            _pc.onsignalingstatechange += () =>
            {
                Logger.Info($"onsignalingstatechange state {pc.signalingState}.");
                OnSignalStateChanged?.Invoke(pc.signalingState);
            };
            _pc.onicegatheringstatechange += (state) =>
            {
                Logger.Info($"onicegatheringstatechange state {state}");
                // The summary is logged only on complete, using the counts gathered up to that
                // point.
                if (state == RTCIceGatheringState.complete)
                {
                    LogGatheringSummary();
                }
            };
            _pc.OnReceiveReport += (re, media, rr) =>
            {
                Logger.Debug($"OnReceiveReport {media} from {re}\n{rr.GetDebugSummary()}");
            };
            _pc.OnSendReport += (media, sr) =>
            {
                Logger.Debug($"OnSendReport {media}\n{sr.GetDebugSummary()}");
            };
            _pc.sctp.OnStateChanged += (state) =>
            {
                Logger.Info($"sctp OnStateChanged {state}");
                OnSctpStateChanged?.Invoke(state);
            };
        }

        // ---- ICE candidate & STUN diagnostics ------------------------
        private int _stunSentDirect, _stunSentRelay;
        /// <summary>
        /// Connect never resets these counters, so after a reconnect they also include traffic from
        /// earlier connections.
        /// </summary>
        private int _stunRecvDirect, _stunRecvRelay;

        /// <summary>
        /// One counter per candidate type, filled by TrackLocalCandidate from the OnIceCandidate
        /// handler.
        /// </summary>
        private int _localCandHost, _localCandSrflx, _localCandRelay, _localCandPrflx;

        /// <summary>
        /// For example, two host candidates and one srflx candidate give
        /// "host=2,srflx=1,relay=0,prflx=0".
        /// </summary>
        public string LocalCandidateSummary => $"host={_localCandHost},srflx={_localCandSrflx}," +
                                               $"relay={_localCandRelay},prflx={_localCandPrflx}";
        public string StunCounterSummary => $"sent-direct={_stunSentDirect},sent-relay={_stunSentRelay}," +
                                            $"recv-direct={_stunRecvDirect},recv-relay={_stunRecvRelay}";

        public string NominatedPairDescription
        {
            get
            {
                // Returns "none" when there is no connection, no nominated entry, or a missing
                // local or remote candidate.
                var pair = _pc?.GetRtpChannel()?.NominatedEntry;
                if (pair?.LocalCandidate == null || pair.RemoteCandidate == null)
                    return "none";
                var lc = pair.LocalCandidate;
                var rc = pair.RemoteCandidate;
                return $"local={lc.type}/{lc.protocol} {Identity.Net.Security.Desensitizer.GetDesenValue(lc.address)}:{lc.port}" +
                       $" <-> remote={rc.type}/{rc.protocol} {Identity.Net.Security.Desensitizer.GetDesenValue(rc.address)}:{rc.port}" +
                       $" (checksSent={pair.ChecksSent})";
            }
        }

        private void TrackLocalCandidate(RTCIceCandidateType type)
        {
            // Candidate types other than these four are not counted.
            switch (type)
            {
                case RTCIceCandidateType.host:
                    System.Threading.Interlocked.Increment(ref _localCandHost);
                    break;
                case RTCIceCandidateType.srflx:
                    System.Threading.Interlocked.Increment(ref _localCandSrflx);
                    break;
                case RTCIceCandidateType.relay:
                    System.Threading.Interlocked.Increment(ref _localCandRelay);
                    break;
                case RTCIceCandidateType.prflx:
                    System.Threading.Interlocked.Increment(ref _localCandPrflx);
                    break;
            }
        }

        /// <summary>
        /// The elapsed time is measured from the most recent Connect, not from when gathering
        /// began.
        /// </summary>
        private void LogGatheringSummary()
        {
            Logger.Info($"ice gathering summary: elapsed={_connectStopwatch.ElapsedMilliseconds}ms, " +
                        $"local-cands({LocalCandidateSummary}), " +
                        $"stun({StunCounterSummary})");
        }
    }
}
