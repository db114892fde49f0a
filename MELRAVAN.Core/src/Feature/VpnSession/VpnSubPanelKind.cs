/*
 * Sub-panel states for VPN status; Empty is the zero default.
 */
namespace MELRAVAN.Feature.VpnSession;

internal enum VpnSubPanelKind
{
    Empty = 0,
    ExpiringSoon = 1,
    ExpiredNeedsReauth = 2,
    NetworkError = 3,
    SignInFailed = 4,
    RenewFailed = 5,
    SiteUnreachable = 6,
}
