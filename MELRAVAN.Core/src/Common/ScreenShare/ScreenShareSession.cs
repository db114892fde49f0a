using System;

namespace MELRAVAN.Common.ScreenShare
{
    /// <summary>
    /// Snapshot of an inbound remote-control request, surfaced to UI.
    ///
    /// Separate from <see cref="ApprovalRequiredEventArgs"/> so the service
    /// can carry the full set of fields the "Screen share request" modal
    /// needs (userRole, reason, duration, siteId) without bloating the
    /// approval-only event.
    /// </summary>
    public class ScreenShareSession
    {
        /// <summary>
        /// UUID minted by the operator for this screen-share request.
        /// MQTT correlation token. Sent to the C# endpoint as
        /// <c>remote_control.request.requestId</c>; used by both sides to
        /// match accept / decline / end messages to the right request.
        /// </summary>
        public string RequestId { get; set; } = "";

        /// <summary>
        /// UUID minted by the C# endpoint at WebRTC answer time.
        /// Lifetime matches the WebRTC connection. Distinct from
        /// <see cref="RequestId"/> because if the user retries (close
        /// browser, re-open, fresh accept) the request id stays stable
        /// while the session id changes.
        /// </summary>
        public string SessionId { get; set; } = "";

        /// <summary>Operator's display name from the auth token.</summary>
        public string UserName { get; set; } = "";

        /// <summary>Operator role (e.g. "screenshare" for an ephemeral invite link).</summary>
        public string UserRole { get; set; }

        /// <summary>Operator-supplied free-text reason. Optional.</summary>
        public string Reason { get; set; } = "";

        /// <summary>Site identifier extracted from the auth token.</summary>
        public string SiteId { get; set; }

        /// <summary>Operator-requested duration in minutes.</summary>
        public int DurationMinutes { get; set; }

        /// <summary>
        /// When the operator clicked Screen Share. Null when the
        /// request shape doesn't carry a requestedAt (legacy senders).
        /// </summary>
        public DateTime? RequestedAt { get; set; }

        /// <summary>
        /// Specific remote-control target device ID from the MQTT subject
        /// topic, pre-trim and case-preserved (e.g. "A1B2C3D4"). Null/empty
        /// means the request matched this computer's site-level device id
        /// instead of a specific remote-control/{deviceId} subscription.
        /// </summary>
        public string TargetDeviceId { get; set; }

        /// <summary>
        /// WebRTC peer id the operator's browser registered with. Both
        /// SDP and ICE bind to a specific peer; on revoke we include it
        /// so the browser can drop SDP/ICE that arrive after the session
        /// ended. Populated from the WebRTC offer's peerId field.
        /// </summary>
        public string PeerId { get; set; }

        /// <summary>
        /// Version of the operator's remote-control client that sent the
        /// offer (e.g. "2026.4.24.1530"). Null/empty when the offer came
        /// from a peer that doesn't emit version metadata.
        /// </summary>
        public string ClientVersion { get; set; }

        /// <summary>
        /// Browser User-Agent string of the operator session. Null/empty
        /// when the offer doesn't carry one.
        /// </summary>
        public string UserAgent { get; set; }

        /// <summary>
        /// When the operator's screen-share window ends. Null when the
        /// request shape doesn't carry a duration or absolute end time
        /// (legacy senders).
        /// </summary>
        public DateTime? ExpiresAt { get; set; }

        /// <summary>UTC instant at which the session started.</summary>
        public DateTime SessionStartUtc { get; set; }

        /// <summary>Capture source this session was accepted against.</summary>
        public ScreenShareSource CaptureSource { get; set; }
    }

    /// <summary>
    /// Mid-session extend request held until the endpoint user answers; DurationMinutes is the
    /// operator's requested value as received, with no clamping applied in this class.
    /// </summary>
    public class PendingExtendRequest
    {
        /// <summary>
        /// Requested extension in minutes, stored exactly as passed to the constructor.
        /// </summary>
        public int DurationMinutes { get; }
        /// <summary>
        /// Arrival instant used to order or age out pending extends; the constructor does not
        /// convert it, so callers should pass UTC.
        /// </summary>
        public DateTime ReceivedAtUtc { get; }

        public PendingExtendRequest(int durationMinutes, DateTime receivedAtUtc)
        {
            DurationMinutes = durationMinutes;
            ReceivedAtUtc = receivedAtUtc;
        }
    }

    /// <summary>
    /// A mid-session "take control" invite waiting for the endpoint user's
    /// Accept/Decline. Carries only what the UI needs — unlike
    /// <see cref="PendingScreenShareRequest"/>, an invite is deliberately NOT
    /// added to the screen-share history (it is an already-approved session
    /// taking on control, not a fresh approval request) — and the WebRTC peer id
    /// the accepted control channel rebinds to.
    /// </summary>
    public class PendingControlRequest
    {
        /// <summary>WebRTC peer id the control channel rebinds to on Accept.</summary>
        public string PeerId { get; }
        /// <summary>
        /// Arrival instant of the invite, kept as passed; callers should pass UTC as the name
        /// implies.
        /// </summary>
        public DateTime ReceivedAtUtc { get; }
        /// <summary>
        /// Optional; null when the invite's offer carried no version metadata.
        /// </summary>
        public string ClientVersion { get; }
        public string UserAgent { get; }

        /// <summary>
        /// clientVersion and userAgent default to null so callers without offer metadata can omit
        /// them.
        /// </summary>
        public PendingControlRequest(string peerId, DateTime receivedAtUtc, string clientVersion = null, string userAgent = null)
        {
            PeerId = peerId;
            ReceivedAtUtc = receivedAtUtc;
            ClientVersion = clientVersion;
            UserAgent = userAgent;
        }
    }

    /// <summary>
    /// Immutable UI snapshot of a request awaiting approval, copied from a ScreenShareSession at
    /// construction; later edits to that session do not reach it.
    /// </summary>
    public class PendingScreenShareRequest
    {
        public string UserName { get; }
        public string UserRole { get; }
        public string Reason { get; }
        public string SiteId { get; }
        public DateTime? RequestedAt { get; }
        public int DurationMinutes { get; }

        /// <summary>
        /// The session must be non-null, since every field is read from it. Ids, peer and expiry
        /// are left out, so the approval UI sees only display fields.
        /// </summary>
        public PendingScreenShareRequest(ScreenShareSession session)
        {
            UserName = session.UserName;
            UserRole = session.UserRole;
            Reason = session.Reason;
            SiteId = session.SiteId;
            RequestedAt = session.RequestedAt;
            DurationMinutes = session.DurationMinutes;
        }
    }

    /// <summary>
    /// One UI state snapshot; IsStarting, IsVideoFlowing and IsWaitingForContent refine IsSharing
    /// and are set by the raiser.
    /// </summary>
    public class SharingStateChangedEventArgs : EventArgs
    {
        public bool IsSharing { get; set; }
        /// <summary>
        /// Why sharing ended; meaningful when IsSharing is false.
        /// </summary>
        public ScreenShareEndReason Reason { get; set; }
        public bool IsStarting { get; set; }
        public bool IsVideoFlowing { get; set; }
        public bool IsWaitingForContent { get; set; }

        /// <summary>
        /// When true, the UI should overwrite what an earlier handler already
        /// displayed with this snapshot's values.
        /// </summary>
        public bool IsCorrection { get; set; }
    }
}
