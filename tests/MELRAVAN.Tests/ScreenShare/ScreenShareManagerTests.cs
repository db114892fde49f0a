using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MELRAVAN.Common.ScreenShare;
using Microsoft.Extensions.DependencyInjection;
using SIPSorcery.Net;
using Xunit;

namespace MELRAVAN.Tests.ScreenShare
{
    /// <summary>
    /// The screen-share jobs driven through the real ScreenShareManager, with doubles for the
    /// signalling transport and the platform factories.
    /// </summary>
    public class ScreenShareManagerTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so every test starts with fresh doubles and an
        /// empty call log.
        /// </summary>
        private readonly FakeTransport _transport = new();
        private readonly FakePicker _picker = new();
        private readonly FakePeerFactory _peers = new();
        private readonly FakeCaptureFactory _captures = new();
        private readonly FakeInjectorFactory _injectors = new();
        private readonly FakeMonitorFactory _monitors = new();
        private readonly RecordingAuditTransport _audit = new();
        private readonly ScreenShareManager _manager;

        public ScreenShareManagerTests()
        {
            var services = new ServiceCollection()
                .AddSingleton<IScreenSourcePicker>(_picker)
                .AddSingleton<IScreenSharePeerConnectionFactory>(_peers)
                .AddSingleton<IScreenCapturePipelineFactory>(_captures)
                .AddSingleton<IRemoteInputInjectorFactory>(_injectors)
                .AddSingleton<ILocalInputMonitorFactory>(_monitors)
                .AddSingleton<IRemoteControlAuditTransport>(_audit)
                .BuildServiceProvider();
            // A constructor cannot await. The fake transport completes synchronously, so Wait does
            // not block.
            _manager = new ScreenShareManager(_transport, services);
            _manager.InitTransportAsync().Wait();
        }

        [Fact]
        public void RequestArrives_ShowsPendingCard()
        {
            var changes = 0;
            _manager.RequestStateChanged += (_, _) => changes++;

            _transport.RaiseRequest("req-1", "site-a");

            // The constructor's InitTransportAsync must have initialised the transport.
            Assert.True(_transport.Initialized);
            Assert.True(_manager.IsPendingApproval);
            Assert.Equal(1, changes);
            Assert.Equal("Alice", _manager.PendingRequest.UserName);
            Assert.Equal("helpdesk", _manager.PendingRequest.UserRole);
            Assert.Equal(30, _manager.PendingRequest.DurationMinutes);
            Assert.False(_manager.IsSharing);
            // The viewer gets no reply until the local user decides.
            Assert.Empty(_transport.Calls);
        }

        [Fact]
        public void SecondRequest_WhileOneIsPending_IsAnsweredBusy()
        {
            _transport.RaiseRequest("req-1", "site-a");
            _transport.RaiseRequest("req-2", "site-a");

            // The second request is refused at once with "busy", and the first one stays pending.
            Assert.Equal(new[] { "response req-2 False busy" }, _transport.Calls);
            Assert.True(_manager.IsPendingApproval);
        }

        [Fact]
        public void Allow_AnswersViewer_NegotiatesAndStartsCapture()
        {
            var states = new List<SharingStateChangedEventArgs>();
            _manager.SharingStateChanged += (_, e) => states.Add(e);

            StartSharing();

            Assert.False(_manager.IsPendingApproval);
            // The endpoint makes the offer: the reply comes first, then negotiation, the local
            // offer and candidate, and sessionStart only once video flows.
            Assert.Equal(new[] { "response req-1 True ", "initiated req-1", "negotiate req-1", "offer req-1 v=0-offer", "ice req-1 cand-1", "sessionStart req-1" },
                _transport.Calls);
            // The expiry is sent only with an accepting reply.
            Assert.NotNull(_transport.ResponseExpiresAt);
            var capture = _captures.Created.Single();
            Assert.Same(_picker.Source, capture.StartedSource);
            // Capture starts at the 1080p30 tier.
            Assert.Equal(QualityTiers.GetConfig(QualityTier._1080p30).Fps, capture.StartedTier.Fps);

            // The first state event reports starting and the last reports video flowing.
            Assert.True(states[0].IsSharing && states[0].IsStarting);
            Assert.True(states.Last().IsSharing && states.Last().IsVideoFlowing);
            Assert.True(_manager.IsVideoFlowing && _manager.AreScreenUpdatesFlowing);
            Assert.NotNull(_manager.SessionStartUtc);
            Assert.Equal("Display 1", _manager.ActiveCaptureSourceTitle);
            Assert.Contains(_audit.Opens, line => line.Contains("session_open"));

            // Encoded frames go to the peer at the tier's frame duration in 90 kHz ticks.
            capture.RaiseFrame(new byte[] { 1, 2, 3 });
            // 90 kHz divided by 30 fps gives 3000 ticks per frame.
            Assert.Equal(90000u / 30, _peers.Created.Single().FrameTicks.Single());
            // The viewer's answer and candidates reach the peer connection.
            _transport.RaiseAnswer("req-1", "v=0-answer");
            Assert.Equal("v=0-answer", _peers.Created.Single().RemoteAnswer);
        }

        [Fact]
        public void FirstEncodedFrame_StartsTheSession()
        {
            // The Linux capture raises FrameFlowChanged only on a stall and its recovery.
            _transport.RaiseRequest("req-1", "site-a");
            _manager.AllowCurrentRequest();

            // No FrameFlowChanged is raised here, so the first frame alone must mark video flowing
            // and send sessionStart.
            _captures.Created.Single().RaiseFrame(new byte[] { 1 });

            Assert.True(_manager.IsVideoFlowing);
            Assert.Contains("sessionStart req-1", _transport.Calls);
        }

        [Fact]
        public void PickerDeclined_DeclinesTheRequest_AndStartsNothing()
        {
            _picker.Outcome = ScreenSourcePickOutcome.Declined;
            var states = new List<SharingStateChangedEventArgs>();
            _manager.SharingStateChanged += (_, e) => states.Add(e);
            _transport.RaiseRequest("req-1", "site-a");

            _manager.AllowCurrentRequest();

            // The viewer gets the decline and then the session end; no capture is created.
            Assert.Equal(new[] { "response req-1 False declined", "ended req-1" }, _transport.Calls);
            Assert.Empty(_captures.Created);
            Assert.False(_manager.IsSharing);
            Assert.Equal(ScreenShareEndReason.UserStopped, states.Last().Reason);
        }

        [Fact]
        public void Decline_AndAutoDeclineTimeout_SendDeclineWithReason()
        {
            _transport.RaiseRequest("req-1", "site-a");
            _manager.DeclineCurrentRequest();

            Assert.Equal(new[] { "response req-1 False declined" }, _transport.Calls);
            Assert.False(_manager.IsPendingApproval);

            // The timeout is a static field, so it is restored in finally to keep other tests at
            // the normal value.
            var saved = ScreenShareManager.AUTO_DECLINE_SECONDS;
            // Zero makes the auto-decline fire at once, on a timer rather than on this thread.
            ScreenShareManager.AUTO_DECLINE_SECONDS = 0;
            try
            {
                var declined = new ManualResetEventSlim();
                // Set only once the pending state has cleared, which is the auto-decline.
                _manager.RequestStateChanged += (_, _) => { if (!_manager.IsPendingApproval) declined.Set(); };
                _transport.RaiseRequest("req-2", "site-a");
                // The wait is bounded so a decline that never fires fails the test instead of
                // hanging it.
                Assert.True(declined.Wait(TimeSpan.FromSeconds(5)));
            }
            finally
            {
                ScreenShareManager.AUTO_DECLINE_SECONDS = saved;
            }
            Assert.Equal("response req-2 False timeout", _transport.Calls.Last());
            Assert.Equal("timeout", _manager.LastDeclineReason);
        }

        [Fact]
        public void Extend_Allowed_AddsMinutesAndAnswersViewer()
        {
            StartSharing();
            var totals = new List<int>();
            _manager.SessionDurationChanged += (_, total) => totals.Add(total);

            _transport.RaiseExtend("req-1", 15);
            Assert.True(_manager.IsPendingExtendApproval);
            _manager.AllowCurrentExtendRequest();

            Assert.False(_manager.IsPendingExtendApproval);
            // 30 minutes plus 15 gives 45, reported in one event.
            Assert.Equal(new[] { 45 }, totals);
            Assert.Equal(45, _manager.CurrentSessionDurationMinutes);
            Assert.StartsWith("response req-1 True ", _transport.Calls.Last());
        }

        [Fact]
        public void ControlRequest_Consent_GrantsInput_AndLocalInputRevokes()
        {
            StartSharing();
            _transport.RaiseControlRequest("req-1");
            Assert.True(_manager.IsPendingControlApproval);

            _manager.AllowCurrentControlRequest();

            var injector = _injectors.Created.Single();
            Assert.Same(_picker.Source, injector.Source);
            Assert.True(_manager.IsRemoteControlActive);
            // The manager exposes the injector's consent registry while control is active.
            Assert.Same(injector.ConsentWindows, _manager.GetConsentRegistry());
            Assert.Equal("control req-1 controlGranted ", _transport.Calls.Last());
            Assert.Contains(_audit.Opens, line => line.Contains("grant_open"));

            // Viewer input on the controlInput channel reaches the injector.
            _peers.Created.Single().RaiseControlInput("{\"type\":\"mouseButton\",\"button\":\"left\",\"down\":true,\"x\":0.25,\"y\":0.5}");
            Assert.Equal(new[] { "button left True 0.25 0.5" }, injector.Dispatched);

            // The local user touching the machine takes control back.
            _monitors.Created.Single().RaiseActivity();
            Assert.False(_manager.IsRemoteControlActive);
            Assert.True(injector.Disposed && injector.KeysReleased);
            Assert.True(_monitors.Created.Single().Disposed);
            Assert.Equal("control req-1 controlRevoked local_input", _transport.Calls.Last());
            Assert.Contains(_audit.Closes, line => line.Contains("grant_close") && line.Contains("local_input"));
            Assert.True(_manager.IsSharing);
        }

        [Fact]
        public void ControlRequest_Declined_SendsDenied()
        {
            StartSharing();
            _transport.RaiseControlRequest("req-1");

            _manager.DeclineCurrentControlRequest();

            // Declining control creates no injector.
            Assert.Empty(_injectors.Created);
            Assert.Equal("control req-1 controlDenied user_declined", _transport.Calls.Last());
        }

        [Fact]
        public void NewSession_WhileTheLastOnesGraceIsPending_ArmsAGraceOfItsOwn()
        {
            // The grace source returns 60.
            var latch = new SessionEndLatch("test", () => 60);
            latch.SetActiveSession("s1");
            Assert.True(latch.ArmGrace(_ => { }));

            latch.SetActiveSession("s2");
            // Arming for s2 must succeed even though s1's grace is still pending.
            Assert.True(latch.ArmGrace(_ => { }));
            // This cancels the armed grace so no timer outlives the test.
            latch.CancelGrace();
        }

        [Fact]
        public void Stop_SendsEnd_AndDisposesEverything()
        {
            StartSharing();
            _transport.RaiseControlRequest("req-1");
            // Control is granted first so Stop also has to dispose an injector.
            _manager.AllowCurrentControlRequest();
            var states = new List<SharingStateChangedEventArgs>();
            // The subscription starts after setup, so the only state event seen is the stop.
            _manager.SharingStateChanged += (_, e) => states.Add(e);

            _manager.Stop(endReason: ScreenShareEndReason.UserStopped);

            // The end goes to the viewer before the session is marked ended.
            Assert.Equal(new[] { "end req-1 user_stopped", "ended req-1" }, _transport.Calls.TakeLast(2));
            Assert.True(_captures.Created.Single().Disposed);
            Assert.True(_peers.Created.Single().Disposed);
            Assert.True(_injectors.Created.Single().Disposed);
            Assert.False(_manager.IsSharing || _manager.IsVideoFlowing || _manager.IsRemoteControlActive);
            Assert.Null(_manager.GetConsentRegistry());
            // UserStopped is written to the audit close as "stopped".
            Assert.Contains(_audit.Closes, line => line.Contains("session_close") && line.Contains("\"stopped\""));
            Assert.False(states.Single().IsSharing);
            Assert.Equal(ScreenShareEndReason.UserStopped, states.Single().Reason);
        }

        [Fact]
        public void StopIfForSite_EndsOnlyThatSitesShare_AndViewerEndIsNotEchoed()
        {
            StartSharing();
            // A share for another site is left running.
            _manager.StopIfForSite("site-b");
            Assert.True(_manager.IsSharing);

            _manager.StopIfForSite("site-a");
            Assert.False(_manager.IsSharing);
            // Stopping by site sends credential_removed as the end reason.
            Assert.Equal(new[] { "end req-1 credential_removed", "ended req-1" }, _transport.Calls.TakeLast(2));
            Assert.True(_captures.Created.Single().Disposed);

            // An end from the viewer tears down without sending an end back.
            _transport.Calls.Clear();
            // The call log is cleared first, so only the second session is checked.
            StartSharing("req-2");
            _transport.RaiseEnd("req-2", "viewer_stopped");
            Assert.False(_manager.IsSharing);
            // This asserts that "ended" is the last call sent for the second session.
            Assert.Equal(new[] { "ended req-2" }, _transport.Calls.SkipWhile(c => !c.StartsWith("ended")));
            // The second session created a new peer, so the last peer is the one checked.
            Assert.True(_peers.Created.Last().Disposed);
        }

        private void StartSharing(string id = "req-1")
        {
            _transport.RaiseRequest(id, "site-a");
            _manager.AllowCurrentRequest();
            // Each session creates a new capture; raising flow on the newest one completes the
            // start.
            _captures.Created.Last().RaiseFlow(true);
        }

        #region doubles

        /// <summary>
        /// Each outbound call is logged as one line of text. The events it never raises are there
        /// only because the interface declares them.
        /// </summary>
        private sealed class FakeTransport : ISignalingTransport
        {
            public readonly List<string> Calls = new();
            public bool Initialized;
            public DateTime? ResponseExpiresAt;

            public bool IsConnected => true;
            public event EventHandler ConnectionStateChanged;
            public event EventHandler<ScreenShareRequestEventArgs> RequestReceived;
            public event EventHandler<NegotiationReadyEventArgs> NegotiationReady;
            public event EventHandler<RemoteDescriptionEventArgs> RemoteDescriptionReceived;
            public event EventHandler<IceCandidateEventArgs> IceCandidateReceived;
            public event EventHandler<SessionEndEventArgs> SessionEndReceived;
            public event EventHandler<SessionEndEventArgs> LateSessionEndReceived;
            public event EventHandler<ExtendRequestEventArgs> ExtendRequestReceived;
            public event EventHandler<ControlRequestEventArgs> ControlRequestReceived;
            public event EventHandler<ControlReleaseEventArgs> ControlReleaseReceived;
            public event EventHandler<SessionRequestCancelEventArgs> RequestCancelReceived;
            public event EventHandler<SessionExtendCancelEventArgs> ExtendCancelReceived;
            public event EventHandler<SessionControlCancelEventArgs> ControlCancelReceived;

            public Task InitializeAsync() { Initialized = true; return Task.CompletedTask; }
            public void Shutdown() { }

            /// <summary>
            /// The expiry is recorded only for accepting replies.
            /// </summary>
            public Task SendResponseAsync(string sessionId, bool accepted, string reason = null, DateTime? expiresAt = null)
            {
                if (accepted) ResponseExpiresAt = expiresAt;
                return Record($"response {sessionId} {accepted} {reason}");
            }

            public Task StartNegotiationAsync(string sessionId)
            {
                Record($"negotiate {sessionId}");
                // Like the real transport, the endpoint makes the offer.
                NegotiationReady?.Invoke(this, new NegotiationReadyEventArgs { SessionId = sessionId, IceServers = Array.Empty<RTCIceServer>() });
                return Task.CompletedTask;
            }

            public Task SendLocalDescriptionAsync(string sessionId, string sdp, DateTime? expiresAt = null) => Record($"offer {sessionId} {sdp}");
            public Task SendIceCandidateAsync(string sessionId, string candidate, string sdpMid, ushort sdpMLineIndex) => Record($"ice {sessionId} {candidate}");
            public Task<bool> SendSessionStartAsync(string sessionId, DateTime startedAt) { Record($"sessionStart {sessionId}"); return Task.FromResult(true); }
            public Task SendEndAsync(string sessionId, string reason = null) => Record($"end {sessionId} {reason}");
            public Task SendControlStateAsync(string sessionId, string state, string reason = null) => Record($"control {sessionId} {state} {reason}");
            public Task OnSessionInitiated(string sessionId) => Record($"initiated {sessionId}");
            public Task OnSessionEnded(string sessionId) => Record($"ended {sessionId}");

            /// <summary>
            /// The auto-decline answers from a timer thread, so the log is locked.
            /// </summary>
            private Task Record(string call)
            {
                lock (Calls) Calls.Add(call);
                return Task.CompletedTask;
            }

            /// <summary>
            /// SessionId and RequestId share the id. The name, role and 30 minutes match the
            /// pending-card assertions.
            /// </summary>
            public void RaiseRequest(string id, string siteId) => RequestReceived?.Invoke(this, new ScreenShareRequestEventArgs
            {
                SessionId = id, RequestId = id, UserName = "Alice", UserRole = "helpdesk", SiteId = siteId, DurationMinutes = 30, PeerId = "peer-1",
            });
            public void RaiseAnswer(string id, string sdp) => RemoteDescriptionReceived?.Invoke(this, new RemoteDescriptionEventArgs { SessionId = id, Sdp = sdp });
            public void RaiseExtend(string id, int minutes) => ExtendRequestReceived?.Invoke(this, new ExtendRequestEventArgs { SessionId = id, DurationMinutes = minutes });
            public void RaiseControlRequest(string id) => ControlRequestReceived?.Invoke(this, new ControlRequestEventArgs { SessionId = id, PeerId = "peer-1" });
            public void RaiseEnd(string id, string reason) => SessionEndReceived?.Invoke(this, new SessionEndEventArgs { SessionId = id, Reason = reason });
        }

        private sealed class FakePicker : IScreenSourcePicker
        {
            public ScreenSourcePickOutcome Outcome = ScreenSourcePickOutcome.Selected;
            public readonly ScreenShareSource Source = new(42, ScreenShareSourceKind.Monitor, "Display 1", new ScreenShareSourceBounds(0, 0, 1920, 1080), false);

            /// <summary>
            /// Any outcome other than Selected or Declined gives Abandoned.
            /// </summary>
            public Task<ScreenSourcePickResult> PickAsync() => Task.FromResult(Outcome switch
            {
                ScreenSourcePickOutcome.Selected => ScreenSourcePickResult.Selected(Source),
                ScreenSourcePickOutcome.Declined => ScreenSourcePickResult.Declined(),
                _ => ScreenSourcePickResult.Abandoned(),
            });
        }

        private sealed class FakePeerFactory : IScreenSharePeerConnectionFactory
        {
            public readonly List<FakePeer> Created = new();
            public IScreenSharePeerConnection Create(RTCIceServer[] iceServers) { var p = new FakePeer(); Created.Add(p); return p; }
        }

        private sealed class FakePeer : IScreenSharePeerConnection
        {
            public readonly List<uint> FrameTicks = new();
            public string RemoteAnswer;
            public bool Disposed;

            public event Action<string> LocalDescriptionReady;
            public event Action<ScreenShareIceCandidate> LocalIceCandidate;
            public event Action<ScreenShareConnectionState> ConnectionStateChanged;
            public event Action KeyframeRequested;
            public event Action<string> ControlMessageReceived;
            public event Action ControlChannelOpened;
            public event Action<byte[]> ControlInputMessageReceived;
            public event Action ControlInputChannelClosed;

            public bool IsControlInputOpen => true;

            public Task StartAsync(string remoteOffer, IReadOnlyList<ScreenShareIceCandidate> remoteCandidates)
            {
                // A null remote offer means this side makes the offer, hence "v=0-offer".
                LocalDescriptionReady?.Invoke(remoteOffer == null ? "v=0-offer" : "v=0-answer");
                LocalIceCandidate?.Invoke(new ScreenShareIceCandidate("cand-1", "0", 0));
                return Task.CompletedTask;
            }

            public void SetRemoteAnswer(string sdp) => RemoteAnswer = sdp;
            public void AddRemoteIceCandidate(ScreenShareIceCandidate candidate) { }
            /// <summary>
            /// Only the frame duration is kept; the frame assertions check ticks alone.
            /// </summary>
            public void SendVideoFrame(byte[] h264AccessUnit, uint rtpDurationTicks) => FrameTicks.Add(rtpDurationTicks);
            public void SendControlText(string message) { }
            public void Dispose() => Disposed = true;

            public void RaiseControlInput(string json) => ControlInputMessageReceived?.Invoke(Encoding.UTF8.GetBytes(json));
        }

        private sealed class FakeCaptureFactory : IScreenCapturePipelineFactory
        {
            public readonly List<FakeCapture> Created = new();
            public IScreenCapturePipeline Create() { var c = new FakeCapture(); Created.Add(c); return c; }
        }

        private sealed class FakeCapture : IScreenCapturePipeline
        {
            public ScreenShareSource StartedSource;
            public QualityTierConfig StartedTier;
            public bool Disposed;

            public event Action<byte[]> FrameEncoded;
            public event EventHandler<ScreenCaptureStopCause> CaptureStopped;
            public event EventHandler<bool> FrameFlowChanged;
            public event EventHandler NoContent;

            public Task<bool> StartAsync(ScreenShareSource source, QualityTierConfig initialTier)
            {
                StartedSource = source;
                StartedTier = initialTier;
                return Task.FromResult(true);
            }

            public void SetTier(QualityTierConfig tier) { }
            public void ForceKeyframe() { }
            public void Stop() { }
            public void Dispose() => Disposed = true;

            /// <summary>
            /// This stands in for the pipeline reporting that frames have started or stopped
            /// flowing.
            /// </summary>
            public void RaiseFlow(bool flowing) => FrameFlowChanged?.Invoke(this, flowing);
            public void RaiseFrame(byte[] frame) => FrameEncoded?.Invoke(frame);
        }

        private sealed class FakeInjectorFactory : IRemoteInputInjectorFactory
        {
            public readonly List<FakeInjector> Created = new();
            public bool IsRemoteControlSupported => true;
            /// <summary>
            /// The injector keeps the source so the test can check it targets the picked screen.
            /// </summary>
            public IRemoteInputInjector Create(ScreenShareSource source) { var i = new FakeInjector { Source = source }; Created.Add(i); return i; }
        }

        private sealed class FakeInjector : IRemoteInputInjector
        {
            public ScreenShareSource Source;
            public readonly List<string> Dispatched = new();
            public bool Disposed, KeysReleased;

            public ConsentWindowRegistry ConsentWindows { get; } = new();
            public bool IsDropPersisting => false;
            public event EventHandler<DropPersistenceEventArgs> DropPersistenceChanged;
            public event EventHandler<PerEventDropEventArgs> PerEventDrop;

            public bool IsCaptureOnTargetNow() => true;
            public void PrepareControlStart() { }
            public void ReleaseHeldKeys() => KeysReleased = true;
            public void ResetDropPersistence() { }
            public void DispatchMouseMove(double normalizedX, double normalizedY) => Dispatched.Add($"move {normalizedX} {normalizedY}");
            /// <summary>
            /// Each dispatch is logged as text; the mouse-button line is compared word for word.
            /// </summary>
            public void DispatchMouseButton(string button, bool down, double normalizedX, double normalizedY) => Dispatched.Add($"button {button} {down} {normalizedX} {normalizedY}");
            public void DispatchWheel(double dx, double dy, int deltaMode, double normalizedX, double normalizedY) => Dispatched.Add($"wheel {dx} {dy}");
            public void DispatchKeyDown(string code, string key, KeyboardModifiers modifiers) => Dispatched.Add($"down {code}");
            public void DispatchKeyUp(string code, string key, KeyboardModifiers modifiers) => Dispatched.Add($"up {code}");
            public void Dispose() => Disposed = true;
        }

        private sealed class FakeMonitorFactory : ILocalInputMonitorFactory
        {
            public readonly List<FakeMonitor> Created = new();
            public ILocalInputMonitor Create() { var m = new FakeMonitor(); Created.Add(m); return m; }
        }

        private sealed class FakeMonitor : ILocalInputMonitor
        {
            public bool Disposed;
            public event EventHandler<LocalActivityEventArgs> LocalActivityDetected;
            public void RaiseActivity() => LocalActivityDetected?.Invoke(this, new LocalActivityEventArgs(DateTime.UtcNow));
            public void Dispose() => Disposed = true;
        }

        private sealed class RecordingAuditTransport : IRemoteControlAuditTransport
        {
            public readonly List<string> Opens = new();
            public readonly List<string> Closes = new();
            /// <summary>
            /// The audit may be sent from other threads, so both lists are locked.
            /// </summary>
            public Task SendOpen(RemoteControlAuditOpenData data) { lock (Opens) Opens.Add(data.JsonLine); return Task.CompletedTask; }
            public Task SendLine(RemoteControlAuditLineData data) => Task.CompletedTask;
            public Task SendClose(RemoteControlAuditCloseData data) { lock (Closes) Closes.Add(data.JsonLine); return Task.CompletedTask; }
        }

        #endregion
    }
}
