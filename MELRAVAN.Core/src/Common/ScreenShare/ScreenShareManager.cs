using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Identity.Net.Mvvm;
using Newtonsoft.Json.Linq;

namespace MELRAVAN.Common.ScreenShare;

/// <summary>
/// The endpoint side of a screen share. Holds the one pending request and the one active session,
/// answers the viewer over the signalling transport, picks the source, negotiates the peer
/// connection, runs capture, and grants or revokes remote control. The platform parts (source
/// picker, capture, peer connection, input injector, local input monitor, audit transport) are
/// resolved from the service registrations when a session needs them.
/// Events are raised off the UI thread; the view models marshal them.
/// </summary>
internal sealed class ScreenShareManager
{
    private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("screen-share", "screen-share");

    /// <summary>Seconds a request waits for Allow before it is declined with "timeout".</summary>
    public static int AUTO_DECLINE_SECONDS = 60;

    /// <summary>Seconds an extend request waits for an answer before it is declined.</summary>
    public static int EXTEND_APPROVAL_SECONDS = 60;

    /// <summary>Seconds a control request waits for an answer before it is denied.</summary>
    public static int CONTROL_APPROVAL_SECONDS = 30;

    /// <summary>RTP clock of the H.264 video track.</summary>
    private const uint RtpClockRate = 90000;

    /// <summary>
    /// Uses the real transport, and null services means registrations come from ServiceLocator.
    /// </summary>
    private static readonly Lazy<ScreenShareManager> _instance = new(() => new ScreenShareManager(new NcaSignalingTransport(), null));

    public static ScreenShareManager GetInstance() => _instance.Value;

    private readonly ISignalingTransport _transport;
    /// <summary>Null means the app's ServiceLocator registrations.</summary>
    private readonly IServiceProvider _services;
    private readonly object _gate = new();
    /// <summary>
    /// Interlocked.Exchange attaches the handlers once even across repeated or concurrent calls.
    /// InitializeAsync still runs on every call.
    /// </summary>
    private int _transportWired;

    private ScreenShareSession _pending;
    private Timer _pendingTimer;
    private ScreenShareSession _active;
    private Timer _durationTimer;
    private PendingExtendRequest _pendingExtend;
    private Timer _extendTimer;
    private PendingControlRequest _pendingControl;
    private Timer _controlTimer;

    private IScreenSharePeerConnection _peer;
    private IScreenCapturePipeline _capture;
    private QualityController _quality;
    private int _fps;
    private ScreenShareSessionAuditLogger _sessionAudit;

    private IRemoteInputInjector _injector;
    private ILocalInputMonitor _localInput;
    private RemoteControlAuditLogger _controlAudit;

    internal ScreenShareManager(ISignalingTransport transport, IServiceProvider services)
    {
        _transport = transport;
        _services = services;
    }

    #region events and state

    public event EventHandler RequestStateChanged;
    public event EventHandler ExtendStateChanged;
    public event EventHandler ControlStateChanged;
    public event EventHandler<SharingStateChangedEventArgs> SharingStateChanged;
    /// <summary>Carries the session's new total duration in minutes.</summary>
    public event EventHandler<int> SessionDurationChanged;
    public event EventHandler<bool> ScreenUpdatesFlowingChanged;

    public bool IsPendingApproval => _pending != null;
    public bool IsPendingExtendApproval => _pendingExtend != null;
    public bool IsPendingControlApproval => _pendingControl != null;
    public bool IsSharing => _active != null;
    /// <summary>True from the first captured frame until the session ends.</summary>
    public bool IsVideoFlowing { get; private set; }
    public bool IsRemoteControlActive => _injector != null;
    /// <summary>False while capture delivers no new frames (a frozen source).</summary>
    public bool AreScreenUpdatesFlowing { get; private set; }

    /// <summary>
    /// Builds a new wrapper on every read.
    /// </summary>
    public PendingScreenShareRequest PendingRequest => _pending is { } p ? new PendingScreenShareRequest(p) : null;
    public PendingExtendRequest PendingExtend => _pendingExtend;
    public PendingControlRequest PendingControlRequest => _pendingControl;

    /// <summary>How the last request was declined ("declined", "timeout"), until cleared.</summary>
    public string LastDeclineReason { get; private set; }

    public string ActiveUserName => _active?.UserName;
    public string ActiveUserRole => _active?.UserRole;
    public string ActiveSiteId => _active?.SiteId;
    public string ActiveCaptureSourceTitle => _active?.CaptureSource?.Title;
    public ScreenShareSourceBounds? ActiveSourceBounds => _active?.CaptureSource?.Bounds;
    /// <summary>
    /// The default value means video has not flowed yet, so this reports null.
    /// </summary>
    public DateTime? SessionStartUtc => _active is { } s && s.SessionStartUtc != default ? s.SessionStartUtc : null;
    /// <summary>0 means no limit.</summary>
    public int CurrentSessionDurationMinutes => _active?.DurationMinutes ?? 0;

    public void ClearLastDeclineReason() => LastDeclineReason = null;

    /// <summary>True when the feature is on and some site can carry a share request.</summary>
    public bool HasScreenShareResource()
    {
        if (!Product.FeatureControl.EnableScreenShare) return false;
        var sites = MELRAVAN.Common.Context.GlobalContext.Instance.ContextDict?.Values.ToList();
        return sites != null && sites.Any(c => !c.IsImportPending && !c.CredUnavailable && !c.IsSessionTimedOut);
    }

    /// <summary>Remote input is dropped while any window registered here is open.</summary>
    public ConsentWindowRegistry GetConsentRegistry() => _injector?.ConsentWindows;

    /// <summary>Makes the given session the active one, without transport or capture.</summary>
    internal void SetSessionForTesting(ScreenShareSession session)
    {
        lock (_gate) _active = session;
    }

    #endregion

    #region transport

    /// <summary>Wires the transport's events once and connects every site.</summary>
    public async Task InitTransportAsync()
    {
        if (Interlocked.Exchange(ref _transportWired, 1) == 0)
        {
            _transport.RequestReceived += OnRequestReceived;
            _transport.RequestCancelReceived += (_, e) => CancelPending(ref _pending, ref _pendingTimer, e.SessionId, RequestStateChanged);
            _transport.NegotiationReady += (_, e) => Run(() => OnNegotiationReadyAsync(e), "negotiation");
            // Answers and candidates for any other or ended session are dropped.
            _transport.RemoteDescriptionReceived += (_, e) => { if (IsActive(e.SessionId)) _peer?.SetRemoteAnswer(e.Sdp); };
            _transport.IceCandidateReceived += (_, e) =>
            {
                if (IsActive(e.SessionId)) _peer?.AddRemoteIceCandidate(new ScreenShareIceCandidate(e.Candidate, e.SdpMid, e.SdpMLineIndex));
            };
            _transport.SessionEndReceived += (_, e) => OnSessionEndReceived(e);
            _transport.LateSessionEndReceived += (_, e) =>
                SharingStateChanged?.Invoke(this, new SharingStateChangedEventArgs { IsSharing = false, Reason = ScreenShareEndReason.ViewerStopped, IsCorrection = true });
            _transport.ExtendRequestReceived += OnExtendRequestReceived;
            _transport.ExtendCancelReceived += (_, e) => CancelPending(ref _pendingExtend, ref _extendTimer, e.SessionId, ExtendStateChanged);
            _transport.ControlRequestReceived += OnControlRequestReceived;
            _transport.ControlCancelReceived += (_, e) => CancelPending(ref _pendingControl, ref _controlTimer, e.SessionId, ControlStateChanged);
            _transport.ControlReleaseReceived += (_, e) => { if (IsActive(e.SessionId)) EndControl("released", notifyViewer: false); };
            if (_transport is NcaSignalingTransport nca)
                nca.SiteTeardownRequested += siteId => StopForSite(siteId, ScreenShareEndReason.TransportDisconnected);
        }

        // An init failure is logged, not thrown. The handlers stay wired, so a later call retries
        // only the init.
        try
        {
            await _transport.InitializeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Error($"[SCREENSHARE] Transport init failed: {ex.Message}", ex);
        }
    }

    private void OnRequestReceived(object sender, ScreenShareRequestEventArgs e)
    {
        bool busy;
        lock (_gate)
        {
            // Only one request or session exists at a time. A second request is answered "busy"
            // and the current one is left as it is.
            busy = _pending != null || _active != null;
            if (!busy)
            {
                _pending = new ScreenShareSession
                {
                    RequestId = e.RequestId,
                    SessionId = e.SessionId,
                    UserName = e.UserName,
                    UserRole = e.UserRole,
                    Reason = e.Reason,
                    SiteId = e.SiteId,
                    DurationMinutes = e.DurationMinutes,
                    RequestedAt = e.RequestedAt,
                    TargetDeviceId = e.TargetDeviceId,
                    PeerId = e.PeerId,
                    ClientVersion = e.ClientVersion,
                    UserAgent = e.UserAgent,
                };
                LastDeclineReason = null;
                var request = _pending;
                // The callback captures this request and compares by reference, so a timer firing
                // after Allow, Decline or a newer request does nothing.
                _pendingTimer = Arm(AUTO_DECLINE_SECONDS, () => { if (_pending == request) DeclinePending(SignalingReasons.Timeout); });
            }
        }

        if (busy)
        {
            Log.Info($"[SCREENSHARE] Request {e.SessionId} declined - another request or session is in progress");
            Send(_transport.SendResponseAsync(e.SessionId, false, SignalingReasons.Busy), "busy response");
            return;
        }
        RequestStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnSessionEndReceived(SessionEndEventArgs e)
    {
        if (IsActive(e.SessionId))
        {
            // The viewer ended it, so no end is sent back.
            EndSession(MapEndReason(e.Reason), notifyViewer: false);
            return;
        }
        // Otherwise the end may belong to the request still awaiting Allow.
        CancelPending(ref _pending, ref _pendingTimer, e.SessionId, RequestStateChanged);
    }

    #endregion

    #region request

    public void AllowCurrentRequest()
    {
        ScreenShareSession session;
        lock (_gate)
        {
            session = _pending;
            if (session == null) return;
            _pending = null;
            Disarm(ref _pendingTimer);
            // The request becomes active before the picker opens, so new requests get "busy" and
            // Stop can end it while the user is picking.
            _active = session;
        }
        RequestStateChanged?.Invoke(this, EventArgs.Empty);
        SharingStateChanged?.Invoke(this, new SharingStateChangedEventArgs { IsSharing = true, IsStarting = true });
        Run(() => StartSessionAsync(session), "start");
    }

    public void DeclineCurrentRequest() => DeclinePending(SignalingReasons.Declined);

    private void DeclinePending(string reason)
    {
        ScreenShareSession session;
        lock (_gate)
        {
            session = _pending;
            if (session == null) return;
            _pending = null;
            Disarm(ref _pendingTimer);
            LastDeclineReason = reason;
        }
        Log.Info($"[SCREENSHARE] Request {session.SessionId} declined ({reason})");
        Send(_transport.SendResponseAsync(session.SessionId, false, reason), "decline");
        RequestStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Checks the platform, lets the user pick a source, accepts, and starts negotiation.</summary>
    private async Task StartSessionAsync(ScreenShareSession session)
    {
        // When no availability check is registered, the share goes on.
        if (Resolve<IScreenShareAvailability>() is { } availability
            && availability.TryGetUnavailableReason(out _, out var unavailable))
        {
            Log.Warn($"[SCREENSHARE] Screen share unavailable: {unavailable}");
            await RefuseAsync(session, SignalingReasons.CaptureUnavailable, ScreenShareEndReason.CaptureUnavailable).ConfigureAwait(false);
            return;
        }

        var picker = Resolve<IScreenSourcePicker>();
        ScreenSourcePickResult pick;
        try
        {
            // No registered picker counts as abandoned and ends the session with Error.
            pick = picker != null ? await picker.PickAsync().ConfigureAwait(false) : ScreenSourcePickResult.Abandoned();
        }
        catch (Exception ex)
        {
            Log.Error($"[SCREENSHARE] Source pick failed: {ex.Message}", ex);
            pick = ScreenSourcePickResult.Abandoned();
        }

        if (pick.Outcome != ScreenSourcePickOutcome.Selected)
        {
            Log.Info($"[SCREENSHARE] No source picked ({pick.Outcome})");
            await RefuseAsync(session, SignalingReasons.Declined,
                pick.Outcome == ScreenSourcePickOutcome.Declined ? ScreenShareEndReason.UserStopped : ScreenShareEndReason.Error).ConfigureAwait(false);
            return;
        }

        lock (_gate)
        {
            // Stopped while the picker was open.
            if (_active != session) return;
            session.CaptureSource = pick.Source;
            // The deadline counts from the pick, for example 30 minutes gives now plus 30. Zero
            // gives null, meaning no limit. ArmDuration, armed at the first frame, uses this same
            // deadline.
            session.ExpiresAt = session.DurationMinutes > 0 ? DateTime.UtcNow.AddMinutes(session.DurationMinutes) : null;
        }

        // The accept, carrying ExpiresAt, goes out before the transport records the session and
        // starts negotiation.
        await _transport.SendResponseAsync(session.SessionId, true, null, session.ExpiresAt).ConfigureAwait(false);
        await _transport.OnSessionInitiated(session.SessionId).ConfigureAwait(false);
        await _transport.StartNegotiationAsync(session.SessionId).ConfigureAwait(false);
    }

    /// <summary>Declines an allowed request that could not start, and ends it locally.</summary>
    private async Task RefuseAsync(ScreenShareSession session, string wireReason, ScreenShareEndReason reason)
    {
        // Does nothing when the session was stopped in the meantime.
        if (_active != session) return;
        await _transport.SendResponseAsync(session.SessionId, false, wireReason).ConfigureAwait(false);
        // The refusal was just sent, so no end message follows it.
        EndSession(reason, notifyViewer: false);
    }

    #endregion

    #region media

    private async Task OnNegotiationReadyAsync(NegotiationReadyEventArgs e)
    {
        var session = _active;
        // Negotiation proceeds only for the active session after its source was picked.
        if (session?.CaptureSource == null || !IsActive(e.SessionId)) return;

        var peerFactory = Resolve<IScreenSharePeerConnectionFactory>();
        var captureFactory = Resolve<IScreenCapturePipelineFactory>();
        if (peerFactory == null || captureFactory == null)
        {
            Log.Error("[SCREENSHARE] No peer connection or capture pipeline registered");
            EndSession(ScreenShareEndReason.CaptureUnavailable, notifyViewer: true);
            return;
        }

        var peer = peerFactory.Create(e.IceServers);
        peer.LocalDescriptionReady += sdp => Send(_transport.SendLocalDescriptionAsync(session.SessionId, sdp, session.ExpiresAt), "offer");
        peer.LocalIceCandidate += c => Send(_transport.SendIceCandidateAsync(session.SessionId, c.Candidate, c.SdpMid, (ushort)c.SdpMLineIndex), "ice");
        peer.ConnectionStateChanged += state =>
        {
            // Only the peer still stored may end the session, so a stale peer's failure can't end
            // a newer one.
            if (state == ScreenShareConnectionState.Failed && _peer == peer) EndSession(ScreenShareEndReason.TransportDisconnected, notifyViewer: true);
        };
        peer.KeyframeRequested += () => _capture?.ForceKeyframe();
        peer.ControlMessageReceived += OnControlMessage;
        peer.ControlInputMessageReceived += OnControlInput;
        peer.ControlInputChannelClosed += () => EndControl(SignalingReasons.TransportDisconnected, notifyViewer: false);

        var quality = new QualityController();
        var capture = captureFactory.Create();
        capture.FrameEncoded += frame =>
        {
            // The capture raises FrameFlowChanged only on a stall and its recovery: the first
            // encoded frame is what starts the session.
            if (!IsVideoFlowing) OnFrameFlowChanged(session, flowing: true);
            quality.NoteFrameProduced();
            // Timestamp step per frame is 90000 / fps, so 30 fps gives 3000 ticks. Math.Max keeps
            // an fps of 0 from dividing by zero.
            _peer?.SendVideoFrame(frame, RtpClockRate / (uint)Math.Max(1, _fps));
        };
        capture.FrameFlowChanged += (_, flowing) => OnFrameFlowChanged(session, flowing);
        capture.NoContent += (_, _) =>
        {
            if (!IsVideoFlowing && _active == session)
                SharingStateChanged?.Invoke(this, new SharingStateChangedEventArgs { IsSharing = true, IsStarting = true, IsWaitingForContent = true });
        };
        capture.CaptureStopped += (_, cause) =>
        {
            Log.Warn($"[SCREENSHARE] Capture stopped: {cause}");
            // Same guard as the peer: a capture that was already replaced or released ends
            // nothing.
            if (_capture == capture) EndSession(ScreenShareEndReason.CaptureUnavailable, notifyViewer: true);
        };
        quality.TierChanged += (_, t) =>
        {
            _fps = t.Config.Fps;
            _capture?.SetTier(t.Config);
        };

        // Handlers are attached before the objects are stored. If the session ended while they
        // were being created, they are disposed and never stored.
        lock (_gate)
        {
            if (_active != session)
            {
                peer.Dispose();
                capture.Dispose();
                return;
            }
            _peer = peer;
            _capture = capture;
            _quality = quality;
            // Fps is seeded from the starting tier, and TierChanged updates it afterwards.
            _fps = QualityTiers.GetConfig(quality.CurrentTier).Fps;
        }

        var remoteCandidates = e.RemoteCandidates?.Select(c => new ScreenShareIceCandidate(c.candidate, c.sdpMid, c.sdpMLineIndex)).ToList();
        await peer.StartAsync(e.RemoteDescription, remoteCandidates).ConfigureAwait(false);
        if (!await capture.StartAsync(session.CaptureSource, QualityTiers.GetConfig(quality.CurrentTier)).ConfigureAwait(false))
        {
            Log.Warn("[SCREENSHARE] Capture could not start");
            if (_capture == capture) EndSession(ScreenShareEndReason.CaptureUnavailable, notifyViewer: true);
        }
    }

    private void OnFrameFlowChanged(ScreenShareSession session, bool flowing)
    {
        bool first = false;
        lock (_gate)
        {
            // The first flowing frame marks the session start, arms the duration timer and opens
            // the session audit. Later stalls and recoveries only flip AreScreenUpdatesFlowing.
            if (_active != session) return;
            if (flowing && !IsVideoFlowing)
            {
                first = true;
                IsVideoFlowing = true;
                session.SessionStartUtc = DateTime.UtcNow;
                ArmDuration(session);
                _sessionAudit = new ScreenShareSessionAuditLogger(AuditTransport(), session.UserName, session.UserRole, session.RequestId,
                    session.CaptureSource.Kind.ToString(), session.CaptureSource.Title, session.SessionId, session.PeerId, session.SiteId,
                    Environment.UserName, Environment.MachineName, session.ClientVersion, session.UserAgent);
            }
            AreScreenUpdatesFlowing = flowing;
        }

        // The transport, audit and events run outside the gate.
        if (first)
        {
            Log.Info($"[SCREENSHARE] Video flowing for session {session.SessionId}");
            Send(_transport.SendSessionStartAsync(session.SessionId, session.SessionStartUtc), "sessionStart");
            Send(_sessionAudit.OpenSession(), "audit open");
            SharingStateChanged?.Invoke(this, new SharingStateChangedEventArgs { IsSharing = true, IsVideoFlowing = true });
        }
        ScreenUpdatesFlowingChanged?.Invoke(this, flowing);
    }

    /// <summary>Viewer messages on the control channel; "viewerFeedback" drives the quality tier.</summary>
    private void OnControlMessage(string message)
    {
        try
        {
            var json = JObject.Parse(message);
            // Other message types are ignored, and unparsable messages are logged at debug only.
            if ((string)json["type"] == "viewerFeedback")
                _quality?.ProcessViewerFeedback(ViewerFeedbackEventArgs.FromJson(json));
        }
        catch (Exception ex)
        {
            Log.Debug($"[SCREENSHARE] Control message ignored: {ex.Message}");
        }
    }

    #endregion

    #region extend

    private void OnExtendRequestReceived(object sender, ExtendRequestEventArgs e)
    {
        lock (_gate)
        {
            // Extends count only for the active session. A newer extend replaces the pending one
            // and restarts its timer.
            if (!IsActive(e.SessionId)) return;
            var extend = _pendingExtend = new PendingExtendRequest(e.DurationMinutes, DateTime.UtcNow);
            Disarm(ref _extendTimer);
            _extendTimer = Arm(EXTEND_APPROVAL_SECONDS, () => { if (_pendingExtend == extend) AnswerExtend(false, SignalingReasons.Timeout); });
        }
        ExtendStateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void AllowCurrentExtendRequest() => AnswerExtend(true, null);

    public void DeclineCurrentExtendRequest() => AnswerExtend(false, SignalingReasons.Declined);

    private void AnswerExtend(bool accepted, string reason)
    {
        PendingExtendRequest extend;
        ScreenShareSession session;
        lock (_gate)
        {
            extend = _pendingExtend;
            session = _active;
            // The pending extend and its timer are cleared before the null check, so a stray
            // answer also clears them.
            _pendingExtend = null;
            Disarm(ref _extendTimer);
            if (extend == null || session == null) return;
            // An unlimited session (0) stays unlimited, and the accept is still answered. For
            // example 30 + 15 gives 45 minutes and moves ExpiresAt 15 minutes later.
            if (accepted && session.DurationMinutes > 0)
            {
                session.DurationMinutes += extend.DurationMinutes;
                session.ExpiresAt = session.ExpiresAt?.AddMinutes(extend.DurationMinutes);
                // Re-armed only once video flows. Before that, the first frame arms the timer with
                // the new ExpiresAt.
                if (IsVideoFlowing) ArmDuration(session);
            }
        }
        Send(_transport.SendResponseAsync(session.SessionId, accepted, reason, accepted ? session.ExpiresAt : null), "extend response");
        if (accepted) SessionDurationChanged?.Invoke(this, session.DurationMinutes);
        ExtendStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ArmDuration(ScreenShareSession session)
    {
        Disarm(ref _durationTimer);
        if (session.ExpiresAt is not { } expires) return;
        // A deadline already past fires at once instead of passing a negative due time.
        var left = Math.Max(0, (expires - DateTime.UtcNow).TotalSeconds);
        _durationTimer = Arm(left, () => { if (_active == session) EndSession(ScreenShareEndReason.DurationExpired, notifyViewer: true); });
    }

    #endregion

    #region remote control

    private void OnControlRequestReceived(object sender, ControlRequestEventArgs e)
    {
        var factory = Resolve<IRemoteInputInjectorFactory>();
        lock (_gate)
        {
            // Ignored without any reply when not for the active session or while control is
            // already granted.
            if (!IsActive(e.SessionId) || _injector != null) return;
            // Denied when remote control is unsupported, no injector factory is registered, or no
            // source was picked.
            if (factory?.IsRemoteControlSupported == true && _active.CaptureSource != null)
            {
                var request = _pendingControl = new PendingControlRequest(e.PeerId, DateTime.UtcNow, e.ClientVersion, e.UserAgent);
                Disarm(ref _controlTimer);
                _controlTimer = Arm(CONTROL_APPROVAL_SECONDS, () => { if (_pendingControl == request) DenyControl(SignalingReasons.ApprovalTimeout); });
            }
        }
        if (_pendingControl == null)
        {
            Log.Info("[SCREENSHARE] Control request denied - remote control is not supported for this session");
            Send(_transport.SendControlStateAsync(e.SessionId, SignalingMessageTypes.ControlDenied), "controlDenied");
            return;
        }
        ControlStateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void DeclineCurrentControlRequest() => DenyControl(SignalingReasons.UserDeclined);

    private void DenyControl(string reason)
    {
        ScreenShareSession session;
        lock (_gate)
        {
            if (_pendingControl == null) return;
            _pendingControl = null;
            Disarm(ref _controlTimer);
            session = _active;
        }
        if (session != null) Send(_transport.SendControlStateAsync(session.SessionId, SignalingMessageTypes.ControlDenied, reason), "controlDenied");
        ControlStateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void AllowCurrentControlRequest()
    {
        ScreenShareSession session;
        PendingControlRequest request;
        lock (_gate)
        {
            request = _pendingControl;
            session = _active;
            _pendingControl = null;
            Disarm(ref _controlTimer);
            if (request == null || session?.CaptureSource == null) return;
        }

        try
        {
            // Any exception from here on answers controlDenied with reason "error" instead of a
            // grant.
            var injector = Resolve<IRemoteInputInjectorFactory>().Create(session.CaptureSource);
            injector.PrepareControlStart();
            var audit = new RemoteControlAuditLogger(AuditTransport(), session.UserName, session.UserRole, session.RequestId,
                session.CaptureSource.Kind.ToString(), session.CaptureSource.Title, session.SessionId, request.PeerId, session.SiteId,
                Environment.UserName, Environment.MachineName, request.ClientVersion, request.UserAgent);
            // The grant is opened in the audit before the injector is attached to it.
            Send(audit.OpenGrant(), "grant open");
            audit.AttachInjector(injector);
            var monitor = Resolve<ILocalInputMonitorFactory>()?.Create();
            // Local mouse or keyboard activity revokes control and tells the viewer.
            if (monitor != null) monitor.LocalActivityDetected += (_, _) => EndControl(SignalingReasons.LocalInput, notifyViewer: true);
            // OnControlInput reads _injector without the gate, so viewer input is injected only
            // from this point, and controlGranted goes out after it.
            lock (_gate)
            {
                _injector = injector;
                _controlAudit = audit;
                _localInput = monitor;
            }
            Send(_transport.SendControlStateAsync(session.SessionId, SignalingMessageTypes.ControlGranted), "controlGranted");
        }
        catch (Exception ex)
        {
            Log.Error($"[SCREENSHARE] Remote control could not start: {ex.Message}", ex);
            Send(_transport.SendControlStateAsync(session.SessionId, SignalingMessageTypes.ControlDenied, SignalingReasons.Error), "controlDenied");
        }
        ControlStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Input from the viewer on the controlInput channel: one UTF-8 JSON object per message, named
    /// after the injector's Dispatch methods, with normalised x/y.
    /// </summary>
    private void OnControlInput(byte[] data)
    {
        var injector = _injector;
        if (injector == null) return;
        try
        {
            var m = JObject.Parse(Encoding.UTF8.GetString(data));
            // Missing coordinates default to 0 and missing flags to false. Unknown types fall
            // through the switch and are ignored.
            double x = m.Value<double?>("x") ?? 0, y = m.Value<double?>("y") ?? 0;
            var modifiers = new KeyboardModifiers(m.Value<bool>("ctrl"), m.Value<bool>("shift"), m.Value<bool>("alt"), m.Value<bool>("meta"));
            switch ((string)m["type"])
            {
                case "mouseMove": injector.DispatchMouseMove(x, y); break;
                case "mouseButton": injector.DispatchMouseButton((string)m["button"], m.Value<bool>("down"), x, y); break;
                case "wheel": injector.DispatchWheel(m.Value<double>("dx"), m.Value<double>("dy"), m.Value<int>("deltaMode"), x, y); break;
                case "keyDown": injector.DispatchKeyDown((string)m["code"], (string)m["key"], modifiers); break;
                case "keyUp": injector.DispatchKeyUp((string)m["code"], (string)m["key"], modifiers); break;
            }
        }
        catch (Exception ex)
        {
            Log.Debug($"[SCREENSHARE] Control input ignored: {ex.Message}");
        }
    }

    /// <summary>Ends the control grant; the share itself goes on.</summary>
    private void EndControl(string reason, bool notifyViewer)
    {
        IRemoteInputInjector injector;
        ILocalInputMonitor monitor;
        RemoteControlAuditLogger audit;
        string sessionId;
        lock (_gate)
        {
            injector = _injector;
            monitor = _localInput;
            audit = _controlAudit;
            sessionId = _active?.SessionId;
            _injector = null;
            _localInput = null;
            _controlAudit = null;
        }
        if (injector == null) return;

        Log.Info($"[SCREENSHARE] Remote control ended ({reason})");
        monitor?.Dispose();
        // Held keys are released before disposal so none stays down on this machine. A failure
        // here still lets disposal go on.
        try { injector.ReleaseHeldKeys(); } catch (Exception ex) { Log.Warn($"[SCREENSHARE] Releasing held keys failed: {ex.Message}"); }
        injector.Dispose();
        if (audit != null)
        {
            Send(audit.CloseGrant(reason), "grant close");
            audit.Dispose();
        }
        if (notifyViewer && sessionId != null)
            Send(_transport.SendControlStateAsync(sessionId, SignalingMessageTypes.ControlRevoked, reason), "controlRevoked");
        ControlStateChanged?.Invoke(this, EventArgs.Empty);
    }

    #endregion

    #region stop

    /// <summary>Ends the active share, telling the viewer why.</summary>
    public void Stop(ScreenShareEndReason endReason = ScreenShareEndReason.UserStopped) => EndSession(endReason, notifyViewer: true);

    /// <summary>Ends the share when it belongs to the given site (its credential was removed).</summary>
    public void StopIfForSite(string siteId) => StopForSite(siteId, ScreenShareEndReason.CredentialRemoved);

    private void StopForSite(string siteId, ScreenShareEndReason reason)
    {
        if (string.IsNullOrEmpty(siteId)) return;
        // The pending and active checks are independent, so one site can lose both.
        if (string.Equals(_pending?.SiteId, siteId, StringComparison.Ordinal))
            DeclinePending(ToWire(reason));
        if (string.Equals(_active?.SiteId, siteId, StringComparison.Ordinal))
            EndSession(reason, notifyViewer: true);
    }

    private void EndSession(ScreenShareEndReason reason, bool notifyViewer)
    {
        ScreenShareSession session;
        IScreenSharePeerConnection peer;
        IScreenCapturePipeline capture;
        ScreenShareSessionAuditLogger audit;
        bool hadExtend, hadControlRequest;
        lock (_gate)
        {
            session = _active;
            if (session == null) return;
            _active = null;
            peer = _peer;
            capture = _capture;
            audit = _sessionAudit;
            hadExtend = _pendingExtend != null;
            hadControlRequest = _pendingControl != null;
            _peer = null;
            _capture = null;
            _quality = null;
            _sessionAudit = null;
            _pendingExtend = null;
            _pendingControl = null;
            Disarm(ref _extendTimer);
            Disarm(ref _controlTimer);
            Disarm(ref _durationTimer);
            IsVideoFlowing = false;
            AreScreenUpdatesFlowing = false;
        }

        Log.Info($"[SCREENSHARE] Session {session.SessionId} ended ({reason})");
        // Control ends first without its own viewer message, because the session end covers it.
        EndControl(SignalingReasons.SessionEnding, notifyViewer: false);
        // With no viewer notice only OnSessionEnded runs. Either way it runs without blocking the
        // caller.
        Run(() => EndOnWireAsync(session.SessionId, notifyViewer ? ToWire(reason) : null), "end");
        // Capture is released before the peer, which it feeds.
        capture?.Dispose();
        peer?.Dispose();
        // The session audit exists only once video flowed, so a share that never started writes no
        // close.
        if (audit != null) Send(audit.CloseSession(ToAuditReason(reason)), "audit close");

        // Prompts cleared by the end are reported so their views close.
        if (hadExtend) ExtendStateChanged?.Invoke(this, EventArgs.Empty);
        if (hadControlRequest) ControlStateChanged?.Invoke(this, EventArgs.Empty);
        SharingStateChanged?.Invoke(this, new SharingStateChangedEventArgs { IsSharing = false, Reason = reason });
    }

    /// <summary>The end goes out before the transport forgets the session's route.</summary>
    private async Task EndOnWireAsync(string sessionId, string wireReason)
    {
        try
        {
            if (wireReason != null) await _transport.SendEndAsync(sessionId, wireReason).ConfigureAwait(false);
        }
        finally
        {
            // In finally, so the transport forgets the route even when sending the end fails.
            await _transport.OnSessionEnded(sessionId).ConfigureAwait(false);
        }
    }

    private static ScreenShareEndReason MapEndReason(string wireReason) => wireReason switch
    {
        // No reason: the transport lost the site (grace expired or shutdown).
        null => ScreenShareEndReason.TransportDisconnected,
        SignalingReasons.TransportDisconnected => ScreenShareEndReason.TransportDisconnected,
        SignalingReasons.DurationExpired => ScreenShareEndReason.DurationExpired,
        SignalingReasons.Timeout => ScreenShareEndReason.Timeout,
        SignalingReasons.Error => ScreenShareEndReason.Error,
        _ => ScreenShareEndReason.ViewerStopped,
    };

    private static string ToWire(ScreenShareEndReason reason) => reason switch
    {
        ScreenShareEndReason.UserStopped => SignalingReasons.UserStopped,
        ScreenShareEndReason.ViewerStopped => SignalingReasons.ViewerStopped,
        ScreenShareEndReason.TransportDisconnected => SignalingReasons.TransportDisconnected,
        ScreenShareEndReason.Timeout => SignalingReasons.Timeout,
        ScreenShareEndReason.DurationExpired => SignalingReasons.DurationExpired,
        ScreenShareEndReason.CredentialRemoved => SignalingReasons.CredentialRemoved,
        ScreenShareEndReason.CaptureUnavailable => SignalingReasons.CaptureUnavailable,
        _ => SignalingReasons.Error,
    };

    /// <summary>The session audit's endReason vocabulary.</summary>
    private static string ToAuditReason(ScreenShareEndReason reason) => reason switch
    {
        ScreenShareEndReason.UserStopped => "stopped",
        ScreenShareEndReason.TransportDisconnected => "disconnected",
        ScreenShareEndReason.Error or ScreenShareEndReason.CaptureUnavailable => "failed",
        ScreenShareEndReason.Timeout or ScreenShareEndReason.DurationExpired => "timed_out",
        _ => "ended",
    };

    #endregion

    #region helpers

    private bool IsActive(string sessionId) => _active is { } s && string.Equals(s.SessionId, sessionId, StringComparison.Ordinal);

    private void CancelPending<T>(ref T pending, ref Timer timer, string sessionId, EventHandler changed) where T : class
    {
        lock (_gate)
        {
            if (pending == null) return;
            // A pending request is keyed by its own id; extend and control by the active session's.
            if (pending is ScreenShareSession s ? s.SessionId != sessionId : !IsActive(sessionId)) return;
            pending = null;
            Disarm(ref timer);
        }
        changed?.Invoke(this, EventArgs.Empty);
    }

    private T Resolve<T>() where T : class =>
        _services != null ? _services.GetService(typeof(T)) as T : ServiceLocator.TryResolve<T>();

    private IRemoteControlAuditTransport AuditTransport() =>
        Resolve<IRemoteControlAuditTransport>() ?? new NullRemoteControlAuditTransport();

    /// <summary>
    /// One-shot, running on a thread pool thread. Zero seconds fires at once.
    /// </summary>
    private static Timer Arm(double seconds, Action onElapsed) =>
        new(_ => onElapsed(), null, TimeSpan.FromSeconds(seconds), Timeout.InfiniteTimeSpan);

    private static void Disarm(ref Timer timer)
    {
        timer?.Dispose();
        timer = null;
    }

    /// <summary>
    /// A null task is tolerated. Only faults are logged, and success is ignored.
    /// </summary>
    private static void Send(Task task, string what) =>
        task?.ContinueWith(t => Log.Warn($"[SCREENSHARE] {what} failed: {t.Exception?.GetBaseException().Message}"),
            TaskContinuationOptions.OnlyOnFaulted);

    private static void Run(Func<Task> work, string what)
    {
        Task task;
        // A synchronous throw becomes a faulted task, so it is logged like an async failure.
        try { task = work(); }
        catch (Exception ex) { task = Task.FromException(ex); }
        Send(task, what);
    }

    #endregion
}
