/*
 * Plain event-argument carriers for the screen-share signalling flow: an incoming support request,
 * WebRTC negotiation data built on SIPSorcery types (SDP and ICE candidates), extend and control
 * requests, cancels, session end, and per-site user and identity ids. Most carry a SessionId that
 * defaults to an empty string. None of them validate their values.
 */
using System;
using SIPSorcery.Net;

namespace MELRAVAN.Common.ScreenShare
{
    public class ScreenShareRequestEventArgs : EventArgs
    {
        public string SessionId { get; set; } = "";
        /// <summary>
        /// Identifier used for support-session audit attribution.
        /// Distinct from <see cref="SessionId"/>.
        /// </summary>
        public string RequestId { get; set; } = "";
        public string UserName { get; set; } = "";
        public string Reason { get; set; } = "";
        /// <summary>
        /// These properties have no initializer, so they stay null when unset, unlike the
        /// empty-string defaults above.
        /// </summary>
        public string UserRole { get; set; }
        public string SiteId { get; set; }
        public int DurationMinutes { get; set; }
        /// <summary>
        /// Nullable, so a missing request time stays distinct from any real timestamp.
        /// </summary>
        public DateTime? RequestedAt { get; set; }
        public string TargetDeviceId { get; set; }
        public string PeerId { get; set; }
        public string ClientVersion { get; set; }
        public string UserAgent { get; set; }
    }

    public class NegotiationReadyEventArgs : EventArgs
    {
        public string SessionId { get; set; } = "";
        public string RemoteDescription { get; set; }
        /// <summary>
        /// No default here, so this can be null when no candidates arrived with the description.
        /// </summary>
        public RTCIceCandidateInit[] RemoteCandidates { get; set; }
        /// <summary>
        /// Defaults to an empty array, so consumers can iterate it without a null check.
        /// </summary>
        public RTCIceServer[] IceServers { get; set; } = Array.Empty<RTCIceServer>();
    }

    public class RemoteDescriptionEventArgs : EventArgs
    {
        public string SessionId { get; set; } = "";
        public string Sdp { get; set; } = "";
    }

    public class IceCandidateEventArgs : EventArgs
    {
        public string SessionId { get; set; } = "";
        public string Candidate { get; set; } = "";
        public string SdpMid { get; set; } = "";
        /// <summary>
        /// The zero-based SDP media-line index; left unset it is 0, the first media section.
        /// </summary>
        public ushort SdpMLineIndex { get; set; }
    }

    public class ExtendRequestEventArgs : EventArgs
    {
        public string SessionId { get; set; } = "";
        /// <summary>
        /// Any int is accepted here, including zero or negative values.
        /// </summary>
        public int DurationMinutes { get; set; }
    }

    /// <summary>
    /// Request to give the helper control during a session, carrying the helper's
    /// peerId/clientVersion/userAgent.
    /// </summary>
    public class ControlRequestEventArgs : EventArgs
    {
        public string SessionId { get; set; } = "";
        /// <summary>
        /// These mirror the helper fields on ScreenShareRequestEventArgs and are likewise null by
        /// default.
        /// </summary>
        public string PeerId { get; set; }
        public string ClientVersion { get; set; }
        public string UserAgent { get; set; }
    }

    /// <summary>
    /// Release of control (transitions back to observe-only).
    /// </summary>
    public class ControlReleaseEventArgs : EventArgs
    {
        public string SessionId { get; set; } = "";
    }

    /// <summary>
    /// Cancel of a pending support request.
    /// </summary>
    public class SessionRequestCancelEventArgs : EventArgs
    {
        public string SessionId { get; set; } = "";
    }

    public class SessionExtendCancelEventArgs : EventArgs
    {
        public string SessionId { get; set; } = "";
    }

    public class SessionControlCancelEventArgs : EventArgs
    {
        public string SessionId { get; set; } = "";
    }

    public class SessionEndEventArgs : EventArgs
    {
        public string SessionId { get; set; } = "";
        /// <summary>
        /// Null by default, unlike ScreenShareRequestEventArgs.Reason, which starts as an empty
        /// string.
        /// </summary>
        public string Reason { get; set; }
    }

    public class SiteUserIdEventArgs : EventArgs
    {
        /// <summary>
        /// Both ids default to empty strings rather than null.
        /// </summary>
        public string SiteId { get; set; } = "";
        public string UserId { get; set; } = "";
    }

    public class SiteIdentityIdEventArgs : EventArgs
    {
        public string SiteId { get; set; } = "";
        public string IdentityId { get; set; } = "";
    }
}
