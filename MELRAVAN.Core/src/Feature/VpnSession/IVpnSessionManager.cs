/*
 * Defines per-site VPN session handling: gating auto-connect, ensuring, renewing and ending
 * sessions, finishing an SSO callback, and raising events keyed by site id. The API interface
 * covers status, create, renew and end calls, each taking auth built for one site. The browser
 * launcher opens a session URL for a domain.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Json.HttpData;

namespace MELRAVAN.Feature.VpnSession;

/// <summary>
/// ProceedConnect is 0, so an uninitialised AutoConnectDecision means connect, not skip.
/// </summary>
public enum AutoConnectDecision
{
    ProceedConnect = 0,
    NeedSignIn = 1,
    Skip = 2,
}

internal interface ISsoBrowserLauncher
{
    /// <summary>
    /// Takes the CancellationTokenSource itself rather than a token.
    /// </summary>
    Task<bool> JumpVpnSessionUrl(string domain, CancellationTokenSource cts);
}

internal interface IVpnSessionApi
{
    Task<JsonResult<VpnSessionInfo>> GetVpnSessionStatus(VpnSessionAuthParam auth);

    Task<JsonResult<VpnSessionInfo>> CreateVpnSession(VpnSessionAuthParam auth, VpnSessionCreateBody body);

    /// <summary>
    /// Renewal needs the existing sessionId as well as a fresh create body.
    /// </summary>
    Task<JsonResult<VpnSessionInfo>> RenewVpnSession(VpnSessionAuthParam auth, string sessionId, VpnSessionCreateBody body);

    Task<JsonResult<object>> EndVpnSession(VpnSessionAuthParam auth, string sessionId);
}

public interface IVpnSessionManager
{
    Task<bool> EnsureSessionForSiteAsync(string siteId, CancellationToken ct);

    Task<AutoConnectDecision> EvaluateAutoConnectGateAsync(string siteId, CancellationToken ct);

    Task HandleSsoCallback(string host, string ssoCredentialId, string ssoCode);

    Task EndSessionAsync(string siteId);

    Task MaybeRenewAsync(string siteId);

    /// <summary>
    /// Try pattern: a bool return, with the session in the out parameter.
    /// </summary>
    bool TryGetActive(string siteId, out VpnSessionPersisted session);

    void ClearForSite(string siteId);

    void HandleMfaFlipOn(string siteId);

    void HandleVpnAccessRevoked(string siteId);

    void CancelPendingCallback();

    event Action<string, long> OnVpnSessionExpiring;

    event Action<string> OnVpnSessionExpired;

    event Action<string> OnVpnSessionEnded;

    event Action<string> OnVpnSessionEnsureFailed;

    event Action<string, bool> OnVpnSessionSsoFailed;

    event Action<string, bool> OnVpnSessionUpdated;

    event Action<string> OnVpnSessionMfaCleared;

    event Action<string> OnVpnAccessRevoked;
}
