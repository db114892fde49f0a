/*
 * Eight ways a sharing session can end; each one has a matching string in SignalingReasons.
 */
namespace MELRAVAN.Common.ScreenShare;

public enum ScreenShareEndReason
{
    UserStopped = 0,
    ViewerStopped = 1,
    TransportDisconnected = 2,
    Timeout = 3,
    DurationExpired = 4,
    Error = 5,
    CredentialRemoved = 6,
    CaptureUnavailable = 7,
}
