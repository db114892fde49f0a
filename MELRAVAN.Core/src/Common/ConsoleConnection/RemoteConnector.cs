using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using Identity.Net.Security;
using Newtonsoft.Json;
using SIPSorcery.Net;

using BrariRia.Net.MQTT.Data;
using BrariRia.Net.WebRTC;

using MELRAVAN.Common.ConsoleConnection.Data;
using MELRAVAN.Common.ConsoleConnection.Data.Signal;
using MELRAVAN.Common.Platform;

using MqttConnector = BrariRia.Net.MQTT.Connector;
using RtcConnector = BrariRia.Net.WebRTC.Connector;

namespace MELRAVAN.Common.ConsoleConnection
{
    /// <summary>
    /// The cloud-relayed channel to the console, used when the LAN can't reach it. Connect fetches
    /// the cloud access config and STS/TURN credentials, joins the MQTT broker for signalling, and
    /// opens the WebRTC "api:1" data channel. SendMsg then carries one UCP request frame over that
    /// channel and waits for the reply frame, whose body lands in LastRequestResult.
    /// </summary>
    public class RemoteConnector
    {
        private const string TAG = Logger.Tag.RTC;
        private const int MQTT_CONNECT_TIMEOUT = 10000;

        // Signalling events exchanged with the console over MQTT.
        private const string EVENT_OFFER = "offer";
        private const string EVENT_ANSWER = "answer";
        private const string EVENT_CANDIDATE = "candidate";
        private const string EVENT_ERROR = "error";

        private readonly string _token;
        private readonly ConnectionType _type;
        // Fills the "windows-{2}" segment of the topics and makes the MQTT client id unique.
        private readonly string _sessionId = Guid.NewGuid().ToString("N");

        private MqttConnector _mqtt;
        private RtcConnector _rtc;
        private CloudAccessConfigData _config;
        private STSCredentialData _sts;
        private string _publishTopic;
        private TaskCompletionSource<RemoteConnectionFailReson?> _openTcs;

        // Local candidates found before the offer is published wait here, so the console gets the
        // offer first.
        private readonly List<string> _pendingCandidates = new();
        private bool _offerSent;

        private readonly MemoryStream _recvBuffer = new();
        private readonly ManualResetEventSlim _replyEvent = new(false);
        private readonly object _recvLock = new();

        public bool Connected { get; private set; }

        public bool TokenExpired { get; private set; }

        public bool HasReceivedMsg { get; private set; }

        public RemoteConnectionFailReson FailReason { get; private set; }

        public RemoteConnectStats RemoteConnectStats { get; private set; }

        public string LastRequestResult { get; private set; }

        /// <param name="token">Guest: the invite token; IdentityUser: the user-token id.</param>
        public RemoteConnector(string token, ConnectionType type)
        {
            _token = token;
            _type = type;
        }

        /// <summary>
        /// Points the WebRTC library's log at the webrtc repository and SIPSorcery's at sip.log.
        /// Called once at start, after log4net is configured.
        /// </summary>
        public static void Init()
        {
            var debug = FileHelper.IsLogEnable();
            var repo = Logger.RepositoryForTag(TAG);
            Configurator.InitLogger(log4net.LogManager.GetLogger(repo, repo), debug, TAG.Trim('[', ']'));
            Logger.ConfigSipLogger(FileHelper.GetAppDataLogPath(), debug);
        }

        public async Task<bool> Connect()
        {
            RemoteConnectStats = new RemoteConnectStats();
            // RunContinuationsAsynchronously keeps the code after ConnectRtc's wait from running
            // inline on the data channel or MQTT callback thread that completes this source.
            _openTcs = new TaskCompletionSource<RemoteConnectionFailReson?>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                // Stages run in order, and each needs the one before: MQTT reads _config and _sts,
                // and WebRTC publishes through _mqtt. Each stage's end time is recorded even when
                // it fails.
                var fail = await FetchConfig();
                RemoteConnectStats.EndFetchConfig();
                if (fail == null)
                {
                    fail = await ConnectMqtt();
                    RemoteConnectStats.EndConnectMqtt();
                }
                if (fail == null)
                {
                    fail = await ConnectRtc();
                    RemoteConnectStats.EndConnectRtc();
                }

                if (fail != null)
                {
                    FailReason = fail.Value;
                    Logger.Warn($"remote connect ({_type}) failed: {FailReason}", TAG);
                    // Releases whichever of MQTT and WebRTC were created before the failing stage.
                    await Disconnect();
                    return false;
                }

                Connected = true;
                Logger.Info($"remote connect ({_type}) done in {RemoteConnectStats.GetTotal():N3}s", TAG);
                return true;
            }
            catch (Exception e)
            {
                FailReason = Fail(RTCFailReason.exception, e.GetType().Name);
                Logger.Error($"remote connect ({_type}) error", e, TAG);
                await Disconnect();
                return false;
            }
        }

        public async Task Disconnect()
        {
            Connected = false;
            // Completes a ConnectRtc wait that is still open with "canceled", so Connect returns
            // at once instead of waiting out the data channel timeout. When the wait has already
            // finished, TrySetResult does nothing.
            _openTcs?.TrySetResult(Fail(RTCFailReason.canceled, null));
            // The fields are cleared before the awaits. SendMsg and Publish read them once into
            // locals and then see null, and a second Disconnect finds nothing to close.
            var rtc = _rtc;
            var mqtt = _mqtt;
            _rtc = null;
            _mqtt = null;
            try
            {
                rtc?.Disconnect();
                if (mqtt != null)
                    await mqtt.Disconnect();
            }
            catch (Exception e)
            {
                Logger.Warn("remote disconnect error", e, TAG);
            }
        }

        /// <summary>
        /// Sends one request frame and blocks until its reply frame arrives or timeoutMs passes.
        /// False when not connected, when the frame can't be built, or on timeout.
        /// </summary>
        public bool SendMsg(string path, string json, int timeoutMs)
        {
            // Read once, since Disconnect can null the field while this runs.
            var rtc = _rtc;
            if (!Connected || rtc == null)
            {
                Logger.Warn($"send msg skipped, not connected: {path}", TAG);
                return false;
            }

            var frame = UCPHelper.GenerateMessage(path, json);
            if (frame == null)
                return false;

            // Drops leftover bytes of an earlier frame and the previous result before sending,
            // under the same lock as the receive side.
            lock (_recvLock)
            {
                _recvBuffer.SetLength(0);
                _replyEvent.Reset();
                LastRequestResult = null;
            }

            rtc.SendMessage(frame);
            // Blocks the calling thread; the reply is set from the data channel callback in
            // OnDataChannelMessage.
            var replied = _replyEvent.Wait(timeoutMs);
            Logger.Info($"send msg {path}: {(replied ? "reply received" : "timeout")}", TAG);
            return replied;
        }

        /// <summary>
        /// Data channel bytes may split a frame; they are gathered until a whole frame parses.
        /// </summary>
        internal void OnDataChannelMessage(byte[] data)
        {
            lock (_recvLock)
            {
                _recvBuffer.Write(data, 0, data.Length);
                var frame = _recvBuffer.ToArray();
                // IsMessageCanParse takes the frame by ref, so ParseMessage gets whatever array it
                // leaves there. An incomplete frame stays buffered and the reply event stays
                // unset.
                if (!UCPHelper.IsMessageCanParse(ref frame))
                    return;

                var msg = UCPHelper.ParseMessage(frame);
                Logger.Debug($"reply header: {Desensitizer.DesenJsonString(msg.header.data)}", TAG);
                LastRequestResult = msg.body.data;
                HasReceivedMsg = true;
                // The buffer is emptied after each whole frame, so the next frame starts at offset
                // 0.
                _recvBuffer.SetLength(0);
                _replyEvent.Set();
            }
        }

        private static RemoteConnectionFailReson Fail(RTCFailReason reason, string detail)
            => new RemoteConnectionFailReson { reason = reason, detail = detail };

        // Stage 1: cloud access config, then STS credentials (with TURN) for this token.
        private async Task<RemoteConnectionFailReson?> FetchConfig()
        {
            var api = PlatformServices.UidApi;
            if (api == null)
                return Fail(RTCFailReason.get_access_config_failed, "no api");
            Logger.Info($"remote connect ({_type}): fetch config", TAG);

            _config = await api.GetCloudAccessConfigData();
            if (_config?.AccessConfig?.Iot == null)
                return Fail(RTCFailReason.get_access_config_failed, null);

            // The guest call reports its HTTP status: a refused invite token means it expired.
            HttpStatusCode? status = null;
            _sts = _type == ConnectionType.Guest
                ? await api.PostGuestCredentialData(_token, call => status = (HttpStatusCode?)call.Response?.StatusCode)
                : await api.PostRemoteCredentialData(_token);
            if (_sts == null)
            {
                // Only the guest call fills status, so a user connection never reports
                // TokenExpired. The detail is the numeric code, for example "401".
                TokenExpired = status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
                return Fail(RTCFailReason.get_sts_credential_failed, status == null ? null : ((int)status).ToString());
            }

            return null;
        }

        // Stage 2: the MQTT broker, subscribed to the console's replies before anything is sent.
        private async Task<RemoteConnectionFailReson?> ConnectMqtt()
        {
            var iot = _config.AccessConfig.Iot;
            // The dedicated MQTT host is preferred, with the IoT host as fallback.
            var host = !string.IsNullOrEmpty(iot.MqttHost) ? iot.MqttHost : iot.Host;
            Logger.Info($"remote connect ({_type}): mqtt {host}", TAG);
            var guest = _type == ConnectionType.Guest;
            // The topic templates take the identity id, device id and this session's id, in that
            // order.
            _publishTopic = string.Format(guest ? Constants.MQTT_TOPIC_PUBLISH_GUEST : Constants.MQTT_TOPIC_PUBLISH_USER,
                _sts.IdentityId, _sts.DeviceId, _sessionId);
            var subscribeTopic = string.Format(guest ? Constants.MQTT_TOPIC_SUBCRIBE_GUEST : Constants.MQTT_TOPIC_SUBCRIBE_USER,
                _sts.IdentityId, _sts.DeviceId, _sessionId);

            var mqtt = _mqtt = new MqttConnector { OnTopicMessageReceived = OnSignal };
            bool connected;
            try
            {
                // WaitAsync throws TimeoutException after 10000 ms. That and any other connect
                // exception are reported as mqtt_connect_timeout, with the exception type name as
                // detail.
                connected = await mqtt.Connect(new ConnectionData
                {
                    Host = host,
                    Region = _sts.Region,
                    AccessKey = _sts.AccessKeyId,
                    SecretKey = _sts.SecretKey,
                    SessionToken = _sts.SessionToken,
                    ClientId = "melravan-" + _sessionId,
                }).WaitAsync(TimeSpan.FromMilliseconds(MQTT_CONNECT_TIMEOUT));
            }
            catch (Exception e)
            {
                return Fail(RTCFailReason.mqtt_connect_timeout, e.GetType().Name);
            }

            if (!connected)
                return Fail(RTCFailReason.mqtt_connect_timeout, null);
            // The subscription is in place before ConnectRtc publishes the offer, so the console's
            // answer can't arrive unheard.
            await mqtt.SubscribeTo(subscribeTopic);
            return null;
        }

        // Stage 3: offer over MQTT, answer and candidates back, until "api:1" opens or the time is up.
        private async Task<RemoteConnectionFailReson?> ConnectRtc()
        {
            Logger.Info($"remote connect ({_type}): webrtc", TAG);
            var turn = _sts.TurnCredentials;
            // With no TURN credentials the list is empty, so the Select below never dereferences a
            // null turn and no ICE servers are passed.
            var uris = turn?.Uris ?? new List<string>();
            var rtc = _rtc = new RtcConnector
            {
                OnIceCandidate = OnLocalCandidate,
                OnDataChannelMessage = OnDataChannelMessage,
                OnDataChannelStateChanged = (state, label) =>
                {
                    if (state == RTCDataChannelState.open)
                        _openTcs.TrySetResult(null);
                    else if (state == RTCDataChannelState.closed)
                        Connected = false;
                },
            };
            await rtc.Connect(uris.Select(u => new RTCIceServer { urls = u, username = turn.Username, credential = turn.Password }).ToList());

            var offer = new SignalSendData
            {
                Event = EVENT_OFFER,
                Token = string.IsNullOrEmpty(_sts.UserToken) ? _token : _sts.UserToken,
                IceServers = new List<IceServerData> { new() { Urls = uris, Username = turn?.Username, Credential = turn?.Password } },
                Offer = rtc.Sdp,
            };
            // The offer is published before _offerSent flips, so candidates found meanwhile are
            // queued and sent right after it. The shared lock puts each candidate either in the
            // queue before the flag flips or straight out after it, so none is sent twice or lost.
            await Publish(offer);
            string[] pending;
            lock (_pendingCandidates)
            {
                _offerSent = true;
                pending = _pendingCandidates.ToArray();
                _pendingCandidates.Clear();
            }
            foreach (var candidate in pending)
                await Publish(new SignalSendData { Event = EVENT_CANDIDATE, Candidate = candidate });

            // The open event yields null, while an error event or Disconnect yields its failure.
            var done = await Task.WhenAny(_openTcs.Task, Task.Delay(Constants.WEBRTC_DATACHANNEL_TIMEOUT));
            if (done == _openTcs.Task)
                return _openTcs.Task.Result;
            // A peer that connected without opening the data channel is a data channel timeout,
            // and anything else is a peer connection timeout. The detail names the peer state.
            return Fail(rtc.PeerConnectionState == RTCPeerConnectionState.connected
                ? RTCFailReason.rtc_datachannel_timeout
                : RTCFailReason.rtc_peer_connection_timeout, rtc.PeerConnectionState.ToString());
        }

        private Task<bool> Publish(SignalSendData data)
        {
            var mqtt = _mqtt;
            if (mqtt == null)
                return Task.FromResult(false);
            Logger.Debug($"signal send {data.Event}", TAG);
            return mqtt.PublishMessage(JsonConvert.SerializeObject(data), _publishTopic);
        }

        private void OnLocalCandidate(string candidate)
        {
            lock (_pendingCandidates)
            {
                if (!_offerSent)
                {
                    _pendingCandidates.Add(candidate);
                    return;
                }
            }
            // Fire and forget. After Disconnect, Publish just returns false.
            _ = Publish(new SignalSendData { Event = EVENT_CANDIDATE, Candidate = candidate });
        }

        private void OnSignal(string topic, string payload)
        {
            // Runs on the MQTT callback, so a malformed payload is logged and dropped instead of
            // thrown.
            try
            {
                var data = JsonConvert.DeserializeObject<SignalReceiveData>(payload);
                Logger.Info($"signal recv {data?.Event}", TAG);
                switch (data?.Event)
                {
                    case EVENT_ANSWER:
                        _rtc?.SetRemoteDescription(data.Answer);
                        break;
                    case EVENT_CANDIDATE:
                        _rtc?.SetIceCandidate(data.Candidate, data.Mid, (ushort)data.MlineIndex);
                        break;
                    case EVENT_ERROR:
                        // Console error codes are matched by enum member name. An unknown code
                        // becomes mqtt_recv_error_event, with the code as detail when no message
                        // came.
                        var reason = data.Code switch
                        {
                            nameof(RTCFailReason.device_offline) => RTCFailReason.device_offline,
                            nameof(RTCFailReason.max_connection) => RTCFailReason.max_connection,
                            _ => RTCFailReason.mqtt_recv_error_event,
                        };
                        // Ends the ConnectRtc wait early. Once the channel has opened this does
                        // nothing, so later errors don't change the connect result.
                        _openTcs?.TrySetResult(Fail(reason, data.Payload?.Message ?? data.Code));
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.Error("signal handle error", e, TAG);
            }
        }
    }
}
