/*
 * Supplies the production implementations behind the VPN session feature's interfaces: an SSO
 * launcher and an API client that forward straight to IdpLoginManager and UIDHttp, and a context
 * adapter over per-site GlobalContext state and the VpnSessions map in
 * PreferenceContext.NormalData. BuildAuth turns a site's imported credential into the auth
 * parameter the API methods take, signing it when a "console" private key is present. The cache
 * methods change only the in-memory map, so SaveNormalData must be called afterwards to persist
 * them. StartOneShot gives a cancellable delayed callback.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MELRAVAN.Common;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Credential;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Json.HttpData;
using MELRAVAN.Feature.IdpLogin;

namespace MELRAVAN.Feature.VpnSession;

// SSO launcher: delegates to IdpLoginManager.JumpVpnSessionUrl.
internal sealed class IdpLoginSsoBrowserLauncher : ISsoBrowserLauncher
{
    public Task<bool> JumpVpnSessionUrl(string domain, CancellationTokenSource cts)
        => IdpLoginManager.Instance.JumpVpnSessionUrl(domain, cts);
}

// Sig-auth public-endpoint client. Routes API calls through UIDHttp.
internal sealed class VpnSessionApi : IVpnSessionApi
{
    public Task<JsonResult<VpnSessionInfo>> GetVpnSessionStatus(VpnSessionAuthParam auth)
        => UIDHttp.GetVpnSessionStatus(auth);

    public Task<JsonResult<VpnSessionInfo>> CreateVpnSession(
        VpnSessionAuthParam auth, VpnSessionCreateBody body)
        => UIDHttp.CreateVpnSession(auth, body);

    public Task<JsonResult<VpnSessionInfo>> RenewVpnSession(
        VpnSessionAuthParam auth, string sessionId, VpnSessionCreateBody body)
        => UIDHttp.RenewVpnSession(auth, sessionId, body);

    public Task<JsonResult<object>> EndVpnSession(
        VpnSessionAuthParam auth, string sessionId)
        => UIDHttp.EndVpnSession(auth, sessionId);
}

// Production adapter implementation.
// Keep it thin: every method delegates to the static context managers.
internal sealed class VpnSessionContext : IVpnSessionContext
{
    public bool GetMfaEnforced(string siteId)
        => VpnSessionMfaFlipDetector.ReadMfaEnforced(GlobalContext.Instance.GetContext(siteId)?.GlobalCred);

    public long NowUnixSec() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public string GetDomain(string siteId)
        => GlobalContext.Instance.GetContext(siteId)?.InviteData?.Domain ?? string.Empty;

    public VpnSessionAuthParam BuildAuth(string siteId)
    {
        var site = GlobalContext.Instance.GetContext(siteId)
                   ?? throw new InvalidOperationException("VpnSessionContext.BuildAuth: missing GlobalContext for site");
        var deviceId = site.ImportCredDataV2?.DeviceId;
        var credentialId = site.ImportCredDataV2?.Id;
        // Both identifiers are required, while the domain is not and falls back to an empty string
        // below.
        if (string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(credentialId))
        {
            throw new InvalidOperationException("VpnSessionContext.BuildAuth: missing DeviceId or CredentialId for site");
        }

        var auth = new VpnSessionAuthParam
        {
            Domain = site.InviteData?.Domain ?? string.Empty,
            DeviceId = deviceId,
            CredentialId = credentialId,
        };
        // The signature is optional: without a non-empty "console" key, auth is returned with Sig
        // left unset.
        if (site.CryptoPrivateKeys != null
            && site.CryptoPrivateKeys.TryGetValue("console", out var mainKey)
            && !string.IsNullOrEmpty(mainKey))
        {
            auth.Sig = DeviceIdentitySigner.Sign(auth.DeviceId, auth.CredentialId, mainKey);
        }
        return auth;
    }

    public VpnSessionPersisted GetCached(string siteId)
    {
        var map = PreferenceContext.NormalData?.VpnSessions;
        // Reads without creating the map, so a missing NormalData, map or entry each return null.
        return map != null && map.TryGetValue(siteId, out var v) ? v : null;
    }

    public void SetCached(string siteId, VpnSessionPersisted session)
    {
        // Unlike the read path, a write creates the map on demand, and only a missing NormalData
        // drops it.
        var dict = EnsureCacheDict();
        if (dict == null)
        {
            Logger.Error("VpnSessionContext.SetCached: NormalData not initialized; cache write dropped", "[VPN]");
            return;
        }
        // Overwrites any existing entry for the site; it reaches storage only after a later
        // SaveNormalData call.
        dict[siteId] = session;
    }

    /// <summary>
    /// Does nothing when NormalData or the map is absent.
    /// </summary>
    public void RemoveCached(string siteId) => PreferenceContext.NormalData?.VpnSessions?.Remove(siteId);

    public void SaveNormalData() => PreferenceContext.SaveNormalData();

    // Returns an IDisposable that cancels the pending timer; Dispose is idempotent
    // via Interlocked.Exchange. Negative delay fires without waiting.
    public IDisposable StartOneShot(TimeSpan delay, Action onFire)
    {
        if (onFire is null) throw new ArgumentNullException(nameof(onFire));
        // Negative delays become 0, and values over int.MaxValue milliseconds are capped because
        // this Task.Delay overload takes an int; e.g. 30 days is 2,592,000,000 ms, capped to
        // 2,147,483,647.
        var ms = delay < TimeSpan.Zero ? 0L : (long)delay.TotalMilliseconds;
        var capped = ms > int.MaxValue ? int.MaxValue : (int)ms;
        var cts = new CancellationTokenSource();
        _ = Task.Delay(capped, cts.Token).ContinueWith(t =>
        {
            // Cancelling before the delay ends makes the delay task canceled, so the callback is
            // skipped; onFire exceptions are logged, since the discarded continuation has no
            // observer.
            if (t.IsCanceled) return;
            try { onFire(); }
            catch (Exception ex) { Logger.Error($"VpnSessionContext one-shot timer fire threw: {ex.Message}", "[VPN]"); }
        }, TaskScheduler.Default);
        // Disposing only cancels the token, so after the delay has completed it no longer stops
        // onFire.
        return new ActionDisposable(() => cts.Cancel());
    }

    private static Dictionary<string, VpnSessionPersisted> EnsureCacheDict()
    {
        var normalData = PreferenceContext.NormalData;
        if (normalData == null) return null;
        // The ??= stores the new dictionary on NormalData, so later reads and removals see it.
        return normalData.VpnSessions ??= new Dictionary<string, VpnSessionPersisted>();
    }

    private sealed class ActionDisposable : IDisposable
    {
        private Action _onDispose;

        public ActionDisposable(Action onDispose)
        {
            _onDispose = onDispose;
        }

        public void Dispose()
        {
            // The atomic swap to null means only the first Dispose, even across threads, runs the
            // action.
            Interlocked.Exchange(ref _onDispose, null)?.Invoke();
        }
    }
}
