/*
 * Per-site settings, auth and a cached-session store, plus a clock in Unix seconds and a one-shot
 * timer for VPN session logic.
 */
using System;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Json.HttpData;

namespace MELRAVAN.Feature.VpnSession;

internal interface IVpnSessionContext
{
    bool GetMfaEnforced(string siteId);

    long NowUnixSec();

    string GetDomain(string siteId);

    VpnSessionAuthParam BuildAuth(string siteId);

    VpnSessionPersisted GetCached(string siteId);

    void SetCached(string siteId, VpnSessionPersisted session);

    void RemoveCached(string siteId);

    void SaveNormalData();

    /// <summary>
    /// The timer comes back as an IDisposable handle that the caller holds.
    /// </summary>
    IDisposable StartOneShot(TimeSpan delay, Action onFire);
}
