/*
 * Defines the signaling side of screen sharing. An interface raises inbound events (requests,
 * remote descriptions, ICE candidates, session ends, extend and control requests, cancels) and
 * offers async sends. Each Send method takes a sessionId. String constants are listed for JSON
 * keys, message types, origins and reason codes.
 */
using System;
using System.Threading.Tasks;

namespace MELRAVAN.Common.ScreenShare;

public interface ISignalingTransport
{
    Task InitializeAsync();

    void Shutdown();

    bool IsConnected { get; }

    /// <summary>
    /// Pairs with IsConnected; the plain EventHandler carries no state, so handlers re-read
    /// IsConnected after each event.
    /// </summary>
    event EventHandler ConnectionStateChanged;

    event EventHandler<ScreenShareRequestEventArgs> RequestReceived;

    /// <summary>
    /// expiresAt is nullable and defaults to null, so a response can be sent with no expiry at all;
    /// reason also defaults to null.
    /// </summary>
    Task SendResponseAsync(string sessionId, bool accepted, string reason = null, DateTime? expiresAt = null);

    Task StartNegotiationAsync(string sessionId);

    event EventHandler<NegotiationReadyEventArgs> NegotiationReady;

    Task SendLocalDescriptionAsync(string sessionId, string sdp, DateTime? expiresAt = null);

    event EventHandler<RemoteDescriptionEventArgs> RemoteDescriptionReceived;

    /// <summary>
    /// The candidate is split into its text, mid and a ushort line index, matching the SdpMid and
    /// SdpMLineIndex JSON keys below.
    /// </summary>
    Task SendIceCandidateAsync(string sessionId, string candidate, string sdpMid, ushort sdpMLineIndex);

    event EventHandler<IceCandidateEventArgs> IceCandidateReceived;

    /// <summary>
    /// This is the only send that returns Task&lt;bool&gt;, so the caller gets a result back
    /// instead of just awaiting completion.
    /// </summary>
    Task<bool> SendSessionStartAsync(string sessionId, DateTime startedAt);

    Task SendEndAsync(string sessionId, string reason = null);

    event EventHandler<SessionEndEventArgs> SessionEndReceived;

    /// <summary>
    /// Uses the same SessionEndEventArgs as SessionEndReceived, so one handler signature fits both
    /// events.
    /// </summary>
    event EventHandler<SessionEndEventArgs> LateSessionEndReceived;

    event EventHandler<ExtendRequestEventArgs> ExtendRequestReceived;

    event EventHandler<ControlRequestEventArgs> ControlRequestReceived;

    event EventHandler<ControlReleaseEventArgs> ControlReleaseReceived;

    event EventHandler<SessionRequestCancelEventArgs> RequestCancelReceived;

    event EventHandler<SessionExtendCancelEventArgs> ExtendCancelReceived;

    event EventHandler<SessionControlCancelEventArgs> ControlCancelReceived;

    /// <summary>
    /// state and reason are plain strings, so the compiler does not check them against the
    /// constants below.
    /// </summary>
    Task SendControlStateAsync(string sessionId, string state, string reason = null);

    Task OnSessionInitiated(string sessionId);

    Task OnSessionEnded(string sessionId);
}

/// <summary>
/// Key text sent and matched in signaling payloads; changing a value changes the wire format, so
/// both sides must agree on it.
/// </summary>
internal static class SignalingJsonKeys
{
    public const string Type = "type";
    public const string Accepted = "accepted";
    public const string Reason = "reason";
    public const string ExpiresAt = "expiresAt";
    public const string Sdp = "sdp";
    public const string Candidate = "candidate";
    public const string SdpMid = "sdpMid";
    public const string SdpMLineIndex = "sdpMLineIndex";
    public const string UserName = "userName";
    public const string UserRole = "userRole";
    public const string SiteId = "siteId";
    public const string DurationMinutes = "durationMinutes";
    public const string RequestedAt = "requestedAt";
    public const string TargetDeviceId = "targetDeviceId";
    public const string DeviceId = "deviceId";
    public const string SentAt = "sentAt";
    public const string Note = "note";
    public const string StartedAt = "startedAt";
    public const string EndpointUser = "endpointUser";
    public const string EndpointHost = "endpointHost";
    public const string Origin = "origin";
}

/// <summary>
/// Values for the Type key; the control group and the three cancel types line up with the Control*
/// and *Cancel events on ISignalingTransport.
/// </summary>
internal static class SignalingMessageTypes
{
    public const string SessionRequest = "sessionRequest";
    public const string SessionResponse = "sessionResponse";
    public const string SessionStart = "sessionStart";
    public const string SessionEnd = "sessionEnd";
    public const string SessionExtend = "sessionExtend";
    public const string WebrtcOffer = "webrtcOffer";
    public const string WebrtcAnswer = "webrtcAnswer";
    public const string WebrtcIceCandidate = "webrtcIceCandidate";
    public const string PresencePing = "presencePing";
    public const string PresencePong = "presencePong";
    public const string DiagnosticPing = "diagnosticPing";
    public const string Selftest = "selftest";
    public const string ControlRequest = "controlRequest";
    public const string ControlRelease = "controlRelease";
    public const string ControlGranted = "controlGranted";
    public const string ControlDenied = "controlDenied";
    public const string ControlRevoked = "controlRevoked";
    public const string SessionRequestCancel = "sessionRequestCancel";
    public const string SessionExtendCancel = "sessionExtendCancel";
    public const string SessionControlCancel = "sessionControlCancel";
}

/// <summary>
/// Values for the Origin key, which tell messages from the endpoint apart from messages from the
/// viewer.
/// </summary>
internal static class SignalingOrigins
{
    public const string Endpoint = "endpoint";
    public const string Viewer = "viewer";
}

/// <summary>
/// Each of the eight ScreenShareEndReason members has a snake_case counterpart here (UserStopped
/// becomes user_stopped), but no mapping between them is defined in this file.
/// </summary>
internal static class SignalingReasons
{
    public const string Busy = "busy";
    public const string Declined = "declined";
    public const string Expired = "expired";
    public const string Timeout = "timeout";
    public const string CredentialRemoved = "credential_removed";
    public const string UserStopped = "user_stopped";
    public const string ViewerStopped = "viewer_stopped";
    public const string DurationExpired = "duration_expired";
    public const string Error = "error";
    public const string TransportDisconnected = "transport_disconnected";
    public const string CaptureUnavailable = "capture_unavailable";
    public const string UserDeclined = "user_declined";
    public const string ApprovalTimeout = "approval_timeout";
    public const string UserToggle = "user_toggle";
    public const string SessionEnding = "session_ending";
    public const string ConsentDialogOpen = "consent_dialog_open";
    public const string WrongWindow = "wrong_window";
    public const string WrongMonitor = "wrong_monitor";
    public const string LocalInput = "local_input";
}
