/*
 * Manages the host's wifi link through the NetworkManager command-line tool, plus its D-Bus
 * signals when an events source is supplied. UpdateWifiData builds an immutable managed config
 * from the global context's credentials. Connect takes a snapshot of that config, renders an NM
 * keyfile and hands it to a helper over IPC for install. It then activates the profile with nmcli
 * and records which site owns the link. Live-SSID reads go through a short cache that connects,
 * disconnects and connection signals invalidate, and connection-change events are serialized on a
 * background task chain. Without nmcli, Scan and Connect fail and GetConnectedSsid returns null,
 * while the managed-connection probe and Disconnect fall back to D-Bus.
 */
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Identity.Net;
using MELRAVAN.Common;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Pipes;
using MELRAVAN.Common.Platform;
using MELRAVAN.Feature;

namespace MELRAVAN.Platform.Linux;

/// <summary>
/// Instance state is touched from caller threads, D-Bus signal handlers and thread-pool
/// continuations, which is why fields are read and written through Volatile or under one of the
/// locks below.
/// </summary>
public sealed class LinuxWifiService : IWifiService
{
    /// <summary>
    /// IsAvailable looks this name up, and NewPsi uses it as the file name of every process this
    /// class starts.
    /// </summary>
    private const string NmcliBinary = "nmcli";
    /// <summary>
    /// IsWpaEnterprise matches this as a case-insensitive substring of the credential's WPA type.
    /// </summary>
    private const string Wpa3Enterprise = "WPA3 Enteprise";
    /// <summary>
    /// Lifetime of the token source Connect creates; when it fires, InstallAndActivate kills the
    /// running nmcli and Connect reports "connect cancelled".
    /// </summary>
    private const int ConnectTimeoutMs = 30_000;
    /// <summary>
    /// Upper bound Scan waits for the scan-completed signal after requesting a rescan; with no
    /// events source nothing completes the signal, so every such scan waits the full 10 s.
    /// </summary>
    private const int ScanTimeoutMs = 10_000;

    /// <summary>
    /// Source of adapter presence, radio state and radio power-on; the nmcli paths never consult
    /// it.
    /// </summary>
    private readonly IWifiRadio radio;
    /// <summary>
    /// Optional; when null, no signal handlers are wired, the D-Bus probe and the D-Bus disconnect
    /// path return early, and Scan can only end on its timeout.
    /// </summary>
    private readonly LinuxNmDBusEvents events;
    /// <summary>
    /// Replaced as a whole via Volatile.Write, so a reader that takes one Volatile.Read gets SSID,
    /// secret, WPA type and username from the same update; Password is filled from the user
    /// credential's Token.
    /// </summary>
    private sealed record ManagedWifiConfig(string Ssid, string Password, string WpaType, string Username)
    {
        /// <summary>
        /// All-null starting value, so Ssid reads yield null (and the Ssid property an empty
        /// string) until the first UpdateWifiData.
        /// </summary>
        public static readonly ManagedWifiConfig Empty = new(null, null, null, null);
    }

    /// <summary>
    /// Serializes Connect so only one ConnectCore runs at a time; Scan, Disconnect and the readers
    /// do not take it.
    /// </summary>
    private readonly SemaphoreSlim managedReadWriteLock = new(1, 1);
    // Last logged nmcli availability; -1 until the first check.
    private int availabilityLogState =  -1;
    /// <summary>
    /// Owner site and the SSID it was recorded for are written as two separate Volatile writes, by
    /// Connect on success or by the ConnectedSiteId lookup; ResolveConnectedSiteId trusts the site
    /// only while connectedSsid equals the live SSID.
    /// </summary>
    private string connectedSiteId;
    private string connectedSsid;
    /// <summary>
    /// Entries older than this many milliseconds force GetConnectedSsid to run nmcli again.
    /// </summary>
    private const int ConnectedSsidCacheTtlMs = 1500;
    /// <summary>
    /// These three fields are guarded by ssidCacheLock; the stamp is Environment.TickCount64 in
    /// milliseconds, and a cached null means "not connected".
    /// </summary>
    private string cachedConnectedSsid;
    private bool ssidCacheValid;
    private long ssidCacheStampTick;
    /// <summary>
    /// UpdateWifiData resets this to -1 whenever the managed SSID changes, so a result never
    /// outlives the SSID it was measured for.
    /// </summary>
    private int lastScanResult = -1;    // -1 = never scanned, 1 = found, 0 = scanned not found
    private ManagedWifiConfig managedConfig = ManagedWifiConfig.Empty;
    private readonly object ssidCacheLock = new();
    // Serializes connection-change dispatches in signal order, off the signal thread.
    private Task connectionDispatchChain = Task.CompletedTask;
    private readonly object dispatchChainLock = new();
    /// <summary>
    /// Connect publishes its token source here for one attempt so CancelConnect can reach it, and
    /// resets it to null in its finally block.
    /// </summary>
    private CancellationTokenSource connectCts;
    /// <summary>
    /// Resolves the SSID passed with connected dispatches; it defaults to GetConnectedSsid, and the
    /// internal constructor lets another source be injected.
    /// </summary>
    private readonly Func<string> connectedSsidProvider;
    private const string EapCaCertDir = "/etc/pki/brariria-endpoint/nm-ca";

    /// <summary>
    /// Raised only from the dispatch chain, on a thread-pool thread, with an empty string as SSID
    /// when disconnected or when the provider returns null.
    /// </summary>
    public event Action<bool, string> OnWifiConnectionChanged;
    public event Action<bool> NotifyWifiRadioChanged;
    /// <summary>
    /// This class raises it only with false, when the D-Bus scan-completed signal arrives.
    /// </summary>
    public event Action<bool> ScanStateChanged;
    public event Action<bool> NotifyWifiAdapterChanged;

    public LinuxWifiService(IWifiRadio radio)
        : this(radio, events: null)
    {
    }

    public LinuxWifiService(IWifiRadio radio, LinuxNmDBusEvents events)
        : this(radio, events, null)
    {
    }

    /// <summary>
    /// Handlers attached to events here are never detached, so they live as long as the events
    /// object.
    /// </summary>
    internal LinuxWifiService(IWifiRadio radio, LinuxNmDBusEvents events, Func<string> connectedSsidProvider)
    {
        this.radio = radio;
        this.events = events;
        // A null provider falls back to the live nmcli lookup with its short cache.
        this.connectedSsidProvider = connectedSsidProvider ?? GetConnectedSsid;
        if (this.events != null)
        {
            this.events.WirelessEnabledChanged += (enabled) => NotifyWifiRadioChanged?.Invoke(enabled);
            this.events.NetworkingEnabledChanged += (enabled) =>
            {
                // Only the disabled transition is handled; enabling networking raises nothing from
                // this handler.
                if (enabled)
                    return;
                // Networking sleep tears the link down out-of-band; drop any cached
                // SSID so neither this service nor any caller reads a stale value.
                InvalidateConnectedSsidCache();
                _ = EnqueueConnectionDispatch(false);
            };
            this.events.WifiAdapterChanged += (hasAdapter) => NotifyWifiAdapterChanged?.Invoke(hasAdapter);
            this.events.WifiConnectionStateChanged += (connected) =>
            {
                // Invalidate before enqueueing so the dispatch's provider call queries nmcli
                // instead of returning the SSID cached before the change.
                InvalidateConnectedSsidCache();
                _ = EnqueueConnectionDispatch(connected);
            };
            // Scan also subscribes to this signal on its own, per call, to end its wait.
            this.events.WifiScanCompleted += () =>
            {
                ScanStateChanged?.Invoke(false);
            };
        }
    }

    // Schedules the OnWifiConnectionChanged dispatch on the background connection
    // dispatch chain, preserving signal order while resolving the connected SSID off
    // the main thread.
    internal Task EnqueueConnectionDispatch(bool connected)
    {
        // The lock makes read-continue-replace of the chain atomic, so two signals cannot both
        // continue from the same predecessor and lose their order.
        Task dispatch;
        lock (dispatchChainLock)
        {
            // TaskContinuationOptions.None runs each link whatever the previous one's outcome, and
            // the body catches everything, so one failing subscriber never stalls later
            // dispatches.
            dispatch = connectionDispatchChain.ContinueWith(
                _ =>
                {
                    try
                    {
                        // The provider is called here on the pool thread, not on the signal
                        // thread; a disconnect skips it, so dispatching false costs no nmcli call.
                        var ssid = connected ? (connectedSsidProvider() ?? string.Empty) : string.Empty;
                        OnWifiConnectionChanged?.Invoke(connected, ssid);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("OnWifiConnectionChanged dispatch failed", ex, "[WIFI]");
                    }
                },
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);
            connectionDispatchChain = dispatch;
        }
        // Callers discard this task; it is returned so the dispatch can be awaited directly.
        return dispatch;
    }

    public bool HasWifiResource()
    {
        // Reads the current site's credentials from the global context singleton.
        var ctx = GlobalContext.Instance;
        // While credentials are marked unavailable, the service reports no wifi resource
        // regardless of the stored credentials.
        if (ctx.CredUnavailable) return false;
        return HasWifiAccess(ctx.GlobalCred, ctx.UserCred, ctx.IsOrg);
    }

    // Pure org/user-wifi access decision used by HasWifiResource.
    internal static bool HasWifiAccess(GlobalCredential global, UserCredential user, bool isOrg)
    {
        // Comparing with true treats a null credential, or a null answer, as no resource.
        if (global?.FetchWifiHasResource() != true)
            return false;
        if (user?.FetchWifiInfo() == null)
            return false;

        // A non-org user is checked against the single wifi info and its groups; org users go
        // through the per-site list below.
        if (!isOrg)
        {
            return UserGroupManager.IsUserUnderResourceGroup(
                user.FetchWifiInfo().IsByUser,
                user.Groups,
                global.FetchWifiInfo()?.Groups,
                global.UserGroups);
        }

        // An org with no wifi list has no access, even when the flags above passed.
        var wifiInfoDict = global.FetchWifiList();
        if (wifiInfoDict == null || wifiInfoDict.Count == 0)
            return false;

        // When the user credential is not V3, userWifiInfo stays null below and IsByUser counts as
        // false.
        var userV3 = user as UserCredentialV3;
        foreach (var info in wifiInfoDict)
        {
            // Entries that are not V3 carry no SiteId to pair with the user's list, so they are
            // skipped.
            if (info is not WifiGlobalInfoV3 globalInfoV3)
                continue;
            var userWifiInfo = userV3?.Services?.Wifi?.List?.FirstOrDefault(
                (info) => info?.SiteId == globalInfoV3.SiteId);
            // The first site whose group rules admit the user grants access; for example, a user
            // in the groups of only the second of three sites returns true on the second pass.
            if (UserGroupManager.IsUserUnderResourceGroup(
                    userWifiInfo?.IsByUser == true,
                    user.Groups,
                    globalInfoV3.Groups,
                    global.UserGroups))
                return true;
        }
        return false;
    }

    public bool HasException()
    {
        var wifiList = GlobalContext.Instance.GlobalCred?.FetchWifiList();
        return HasExceptionIn(wifiList);
    }

    // True when every wifi entry carries a non-empty exception list.
    internal static bool HasExceptionIn(System.Collections.Generic.List<WifiGlobalInfo> list)
    {
        // A null list gives false, but an empty list gives true because All over no items is true;
        // a list where one entry has an empty Exceptions gives false.
        return list?.All(info => info?.Exceptions?.Any() == true) == true;
    }

    /// <summary>
    /// Goes through the cached nmcli lookup, so the value can lag a real change by up to the cache
    /// TTL, and it is false when nmcli is missing.
    /// </summary>
    public bool Connected => !string.IsNullOrEmpty(GetConnectedSsid());
    public string Ssid => Volatile.Read(ref managedConfig).Ssid ?? string.Empty;

    public bool IsWifiAdapterAvailable()
    {
        return radio.HasInterface();
    }
    public bool IsRadioOn()
    {
        return radio.IsRadioOn();
    }

    public void TurnOnWifi()
    {
        radio.TurnOnWifi();
    }

    /// <summary>
    /// Reacts to a site's credentials being removed, using the SSID from that site's own context
    /// rather than from the managed config.
    /// </summary>
    public void DisconnectOnRemoveCred(string siteId)
    {
        var removedSsid = GlobalContext.Instance.GetContext(siteId)?.GlobalCred?.FetchWifiInfo()?.Ssid;
        if (string.IsNullOrEmpty(removedSsid))
            return;
        // Disconnect acts on the managed SSID from managedConfig, so the link only drops when that
        // SSID is also the live one.
        if (string.Equals(removedSsid, GetConnectedSsid(), StringComparison.Ordinal))
            Disconnect();
        // The helper removes the profile by generated name whether or not the SSID was connected.
        RemoveManagedProfile(removedSsid);
    }

    public void UpdateWifiData()
    {
        // Kept so the SSID change check below compares against the config that was in effect
        // before this update.
        var previousManaged = Volatile.Read(ref managedConfig);

        var wifiInfo = GlobalContext.Instance.GlobalCred?.FetchWifiInfo();
        // Password is filled from the user credential's Token, and Username from the user's wifi
        // entry that matches this network.
        var newManaged = new ManagedWifiConfig(
            wifiInfo?.Ssid,
            GlobalContext.Instance.UserCred?.Token,
            wifiInfo?.WpaType,
            GlobalContext.Instance.UserCred?.FetchWifiInfoForNetwork(wifiInfo)?.Username);
        Volatile.Write(ref managedConfig, newManaged);

        // A new SSID invalidates the scan result measured for the old one; TryGetCachedScanResult
        // then reports nothing cached.
        if (!string.Equals(previousManaged.Ssid, newManaged.Ssid, StringComparison.Ordinal))
            Volatile.Write(ref lastScanResult, -1);

        // The warning logs only presence flags, never the SSID or the secret themselves.
        if (string.IsNullOrEmpty(newManaged.Ssid) || string.IsNullOrEmpty(newManaged.Password))
        {
            Logger.Warn(
                $"wifi data incomplete after update: " +
                $"ssid={!string.IsNullOrEmpty(newManaged.Ssid)}, " +
                $"password={!string.IsNullOrEmpty(newManaged.Password)}, " +
                $"wpa={!string.IsNullOrEmpty(newManaged.WpaType)}, " +
                $"globalCred={GlobalContext.Instance.GlobalCred != null}, " +
                $"userCred={GlobalContext.Instance.UserCred != null}, " +
                $"wifiInfo={wifiInfo != null}", "[WIFI]");
        }
    }

    public (bool IsAvailable, bool IsAdapterAvailable, bool IsRadioOn, bool ShouldEnable) GetVisibilityState()
    {
        var hasResource = HasWifiResource();
        var isAdapter = IsWifiAdapterAvailable();
        var isOn = IsRadioOn();
        // Availability ignores the radio, while enabling needs all three; for example, resource
        // and adapter present with the radio off gives (true, true, false, false).
        var isAvailable = hasResource && isAdapter;
        var shouldEnable = hasResource && isOn && isAdapter;
        return (isAvailable, isAdapter, isOn, shouldEnable);
    }

    public bool IsWifiBackendUnavailable()
    {
        // True exactly when nmcli cannot be found; IsAvailable also logs the first check and each
        // change in that outcome.
        return !IsAvailable();
    }

    public bool IsWifiConfigProperly()
    {
        // A config counts as proper only with a managed SSID and with no error flag on either
        // credential.
        if(string.IsNullOrEmpty(Volatile.Read(ref managedConfig).Ssid))
            return false;
        if (GlobalContext.Instance.GlobalCred?.FetchWifiHasError() == true)
            return false;
        if (GlobalContext.Instance.UserCred?.FetchWifiHasError() == true)
            return false;
        return true;
    }

    public bool IsCurSiteWifiConnected()
    {
        // The managed SSID and the live SSID must match before ownership matters at all.
        var managedSsid = Volatile.Read(ref managedConfig).Ssid;
        var liveSsid = GetConnectedSsid();
        if (!IsLiveOnManagedSsid(managedSsid, liveSsid))
            return false;
        // A stale record (one whose SSID no longer matches the live SSID) resolves to null and is
        // treated optimistically below.
        var owner = ResolveConnectedSiteId(
            Volatile.Read(ref connectedSiteId),
            Volatile.Read(ref connectedSsid),
            liveSsid);
        // With an unknown owner this returns true even when another site made the connection.
        return IsConnectionOwnedByCurrentSite(owner, GlobalContext.Instance?.CurSiteId);
    }

    public bool IsConnectedToCurrentSsid()
    {
        return IsLiveOnManagedSsid(Volatile.Read(ref managedConfig).Ssid, GetConnectedSsid());
    }

    private static bool IsLiveOnManagedSsid(string managedSsid, string liveSsid)
    {
        // Both values must be non-empty; two nulls do not count as a match.
        return !string.IsNullOrEmpty(managedSsid)
            && !string.IsNullOrEmpty(liveSsid)
            && string.Equals(managedSsid, liveSsid, StringComparison.Ordinal);
    }

    // A known owner site must match the active site; an unknown owner stays optimistic.
    internal static bool IsConnectionOwnedByCurrentSite(string ownerSiteId, string currentSiteId)
    {
        // For example, owner "s1" with current "s1" gives true, owner "s1" with current "s2" gives
        // false, and owner null gives true.
        return ownerSiteId == null
            || string.Equals(ownerSiteId, currentSiteId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Answers whether the managed network is up, using nmcli when present and the active
    /// connections from D-Bus otherwise.
    /// </summary>
    public async Task<bool> ProbeManagedWifiConnectedAsync()
    {
        // The nmcli path also checks site ownership, while the D-Bus path below matches only the
        // connection id.
        if (IsAvailable())
            return IsCurSiteWifiConnected();
        try
        {
            var ssid = Volatile.Read(ref managedConfig).Ssid;
            if (string.IsNullOrEmpty(ssid) || events == null)
                return false;

            // NM ActiveConnection.Id is the AP SSID for externally-activated
            // connections and the profile name (WifiConnectionName) for
            // app-activated ones. Match both forms.
            var candidates = ManagedConnectionIdCandidates(ssid);

            var actives = await events.GetActiveWirelessConnectionsAsync().ConfigureAwait(false);
            // Any active wireless connection whose id matches either candidate counts; the D-Bus
            // path does not check site ownership.
            return actives.Any(c => candidates.Contains(c.Id));
        }
        catch (Exception ex)
        {
            Logger.Warn("LinuxWifiService.ProbeManagedWifiConnected failed", ex, "[WIFI]");
            return false;
        }
    }

    /// <summary>
    /// For SSID "Corp" the set holds "Corp" and the generated profile name for "Corp", compared
    /// ordinally.
    /// </summary>
    internal static HashSet<string> ManagedConnectionIdCandidates(string ssid)
    {
        return new HashSet<string>(StringComparer.Ordinal)
        {
            ssid,
            WifiConnectionName(ssid),
        };
    }

    /// <summary>
    /// The fallback Disconnect uses when nmcli is missing; it works only when the events source
    /// exists.
    /// </summary>
    private async Task DisconnectViaDbusAsync(string managedSsid)
    {
        try
        {
            if (events == null)
                return;

            var candidates = ManagedConnectionIdCandidates(managedSsid);

            var actives = await events.GetActiveWirelessConnectionsAsync().ConfigureAwait(false);
            // Only the first active connection that matches is handled; the loop breaks after it
            // either way.
            foreach (var conn in actives)
            {
                if (!candidates.Contains(conn.Id))
                    continue;

                await events.DeactivateConnectionAsync(conn.ActiveConnectionPath).ConfigureAwait(false);

                // A profile the app installed is removed through the helper by name; any other
                // matching profile is deactivated only and left in place.
                if (IsManagedProfileName(conn.Id, managedSsid))
                {
                    RemoveManagedProfile(managedSsid);
                    break;
                }

                Logger.Info("LinuxWifiService.DisconnectViaDbus: active wifi profile is not app-managed; deactivated only, profile left in place", "[WIFI]");
                break;
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("LinuxWifiService.DisconnectViaDbus failed", ex, "[WIFI]");
        }
        finally
        {
            // Drop the cached SSID so readers re-query after teardown.
            InvalidateConnectedSsidCache();
            // Runs even when events is null or the lookup throws, so the tracking is cleared for
            // this SSID either way.
            ClearConnectedSiteTracking(managedSsid);
        }
    }

    // Owner site recorded at Connect() time, with lazy reverse-lookup
    // fallback for external and restart transitions.
    public string ConnectedSiteId
    {
        // Prefers the record written by Connect, then falls back to searching every site's
        // credentials for the live SSID.
        get
        {
            var liveSsid = GetConnectedSsid();
            var recorded = ResolveConnectedSiteId(
                Volatile.Read(ref connectedSiteId),
                Volatile.Read(ref connectedSsid),
                liveSsid);
            if (recorded != null)
                return recorded;

            // Lazy-miss; external/boot transitions bypass our OnWifiConnectionChanged
            // dispatcher.
            var resolved = FindSiteOwningSsid(liveSsid);
            if (resolved != null)
            {
                // Caching the lookup means later reads skip the dictionary scan until the live
                // SSID changes.
                Volatile.Write(ref connectedSiteId, resolved);
                Volatile.Write(ref connectedSsid, liveSsid);
            }
            return resolved;
        }
    }

    // Record becomes authoritative only if its SSID still matches the live one;back-to-back connects evict the stale owner.
    internal static string ResolveConnectedSiteId(string ownerSiteId, string ownerSsid, string liveSsid)
    {
        // For example, owner "s1" recorded for "Corp" while the live SSID is "Corp" gives "s1",
        // while a live SSID of "Guest" gives null.
        if (string.IsNullOrEmpty(ownerSiteId)
            || string.IsNullOrEmpty(ownerSsid)
            || !string.Equals(ownerSsid, liveSsid, StringComparison.Ordinal))
            return null;
        return ownerSiteId;
    }

    private string FindSiteOwningSsid(string liveSsid)
    {
        var ctx = GlobalContext.Instance;
        var dict = ctx?.ContextDict;
        if (dict == null)
            return null;
        // Pairs are collected in the dictionary's enumeration order, which decides the winner when
        // several non-current sites share an SSID.
        var principalSsids = new List<(string SiteId, string Ssid)>(dict.Count);
        foreach (var kvp in dict)
            principalSsids.Add((kvp.Key, kvp.Value?.GlobalCred?.FetchWifiInfo()?.Ssid));
        return ResolveOwnerBySsid(liveSsid, ctx?.CurSiteId, principalSsids);
    }

    // Prefer the current site on an SSID collision.
    internal static string ResolveOwnerBySsid(
        string liveSsid,
        string currentSiteId,
        IReadOnlyList<(string SiteId, string Ssid)> siteSsids)
    {
        if (string.IsNullOrEmpty(liveSsid) || siteSsids == null)
            return null;
        // First pass: the current site wins if its SSID matches, even when another site listed
        // earlier has the same SSID.
        foreach (var site in siteSsids)
        {
            if (site.SiteId == currentSiteId
                && string.Equals(site.Ssid, liveSsid, StringComparison.Ordinal))
                return site.SiteId;
        }
        // Second pass: the first listed site with a matching SSID wins; for example, with A and B
        // both on "Corp" and current site C, this returns A.
        foreach (var site in siteSsids)
        {
            if (string.Equals(site.Ssid, liveSsid, StringComparison.Ordinal))
                return site.SiteId;
        }
        return null;
    }

    public bool IsWifiAvailable()
    {
        // Same value as ShouldEnable from GetVisibilityState.
        return HasWifiResource() && IsRadioOn() && IsWifiAdapterAvailable();
    }

    public bool TryGetCachedScanResult(out bool found)
    {
        var cached = Volatile.Read(ref lastScanResult);
        // -1 means no scan has run since the last SSID change; 1 and 0 map to found and not found.
        if (cached < 0) { found = false; return false; }
        found = cached == 1;
        return true;
    }

    public string GetConnectedSsid()
    {
        // Without nmcli this returns null and leaves the cache untouched.
        if (!IsAvailable())
            return null;
        // Short reader cache coalesces repeated lookups.
        lock (ssidCacheLock)
        {
            // TickCount64 is monotonic, so the difference is the entry's age in milliseconds; for
            // example, an entry stamped 1,000 ms ago is returned, and one stamped 1,600 ms ago
            // triggers a new query.
            if (ssidCacheValid
                && unchecked(Environment.TickCount64 - ssidCacheStampTick) < ConnectedSsidCacheTtlMs)
                return cachedConnectedSsid;
        }
        string ssid;
        try
        {
            // The lookup runs outside the lock, so concurrent cache misses may each start nmcli;
            // the last one to finish sets the cache.
            var output = RunAndCapture(BuildActiveWifiSsidCommand(), out _);
            ssid = ParseActiveWifiSsid(output);
        }
        catch (Exception ex)
        {
            Logger.Warn("LinuxWifiService.GetConnectedSsid failed", ex, "[WIFI]");
            // A failed lookup is not cached, so the next call tries nmcli again.
            return null;
        }
        // A null result is cached too, so a disconnected state is also kept for the TTL.
        lock (ssidCacheLock)
        {
            cachedConnectedSsid = ssid;
            ssidCacheStampTick = Environment.TickCount64;
            ssidCacheValid = true;
        }
        return ssid;
    }

    // Drops recorded tracking only when it still points at `ssid`;a different recorded SSID belongs to a live session we must not clobber.
    private void ClearConnectedSiteTracking(string ssid)
    {
        // Only the SSID is compared; the recorded site is cleared together with it.
        if (string.Equals(Volatile.Read(ref connectedSsid), ssid, StringComparison.Ordinal))
        {
            Volatile.Write(ref connectedSiteId, null);
            Volatile.Write(ref connectedSsid, null);
        }
    }

    private void InvalidateConnectedSsidCache()
    {
        lock (ssidCacheLock)
        {
            ssidCacheValid = false;
        }
    }

    /// <summary>
    /// Cancels an in-flight Connect; with no attempt running it does nothing.
    /// </summary>
    public void CancelConnect()
    {
        var cts = Volatile.Read(ref connectCts);
        if (cts == null)
            return;
        // The cancellation reaches InstallAndActivate's WaitForExitAsync, which kills nmcli and
        // rethrows.
        try { cts.Cancel(); }
        catch (ObjectDisposedException) { /* raced with Connect()'s dispose */ }
        catch (Exception ex) { Logger.Warn("LinuxWifiService.CancelConnect failed", ex, "[WIFI]"); }
    }

    /// <summary>
    /// Returns whether the managed SSID is visible, recording the answer in lastScanResult as long
    /// as the managed SSID did not change meanwhile.
    /// </summary>
    public async Task<bool> Scan()
    {
        if (!IsAvailable())
            return false;
        var managedSsid = Volatile.Read(ref managedConfig).Ssid;
        if (!string.IsNullOrEmpty(managedSsid))
        {
            try
            {
                // Reads the list nmcli already has, without a rescan; if the SSID is already
                // there, the slower rescan below is skipped.
                var preOutput = RunAndCapture(BuildCachedSsidListCommand(), out _);
                var preCached = ParseSsidList(preOutput);
                if (preCached.Contains(managedSsid))
                {
                    // Records the result only if UpdateWifiData has not swapped the SSID during
                    // the call, but still returns true for the SSID captured at entry.
                    if (string.Equals(Volatile.Read(ref managedConfig).Ssid, managedSsid, StringComparison.Ordinal))
                        Volatile.Write(ref lastScanResult, 1);
                    return true;
                }
            }
            catch (Exception cacheEx)
            {
                Logger.Warn("LinuxWifiService.Scan cached pre-check failed; forcing rescan", cacheEx, "[WIFI]");
            }
        }
        try
        {
            // Subscribe before starting the rescan so its completion signal is not missed.
            var scanDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            void onDone() => scanDone.TrySetResult();
            if (events != null) events.WifiScanCompleted += onDone;
            try
            {
                // The rescan request is given 2 s to exit and is killed after that; its output and
                // exit code are not read.
                using (var rescanProc = Process.Start(BuildRescanCommand()))
                {
                    if (rescanProc != null && !rescanProc.WaitForExit(2000))
                        TryKill(rescanProc, nameof(Scan) + " rescan");
                }
                using var delayCts = new CancellationTokenSource();
                // The task ends with whichever wakes first; cancel the pending Delay
                // so it does not pin an in-flight timer (up to ScanTimeoutMs) for
                // every scan that resolves via the completion signal.
                await Task.WhenAny(scanDone.Task, Task.Delay(ScanTimeoutMs, delayCts.Token))
                    .ConfigureAwait(false);
                // Cancels the Delay once the wait ends, whichever task finished first.
                delayCts.Cancel();
            }
            finally
            {
                if (events != null) events.WifiScanCompleted -= onDone;
            }

            // This list runs without "--rescan no", unlike the pre-check.
            var output = RunAndCapture(BuildSsidListCommand(), out _);
            var list = ParseSsidList(output);
            // Without a managed SSID the scan still runs, but the result is false.
            var found = !string.IsNullOrEmpty(managedSsid)
                        && list.Contains(managedSsid);
            if (string.Equals(Volatile.Read(ref managedConfig).Ssid, managedSsid, StringComparison.Ordinal))
                Volatile.Write(ref lastScanResult, found ? 1 : 0);
            return found;
        }
        catch (Exception ex)
        {
            Logger.Warn("LinuxWifiService.Scan failed", ex, "[WIFI]");
            return false;
        }
    }

    /// <summary>
    /// Connects to the managed network for the current site, returning a Result instead of
    /// throwing.
    /// </summary>
    public async Task<Result> Connect()
    {
        if (!IsAvailable())
            return new Result(ResultCode.FAILED, "nmcli not available on this host");

        // Refreshes the managed config from the credentials so the attempt uses the latest SSID
        // and secret.
        UpdateWifiData();
        var snapshot = Volatile.Read(ref managedConfig);
        if (string.IsNullOrEmpty(snapshot.Ssid))
            return new Result(ResultCode.FAILED, "no managed SSID configured");

        // Capture the site at invocation, not at success.
        var connectingSiteId = GlobalContext.Instance?.CurSiteId;

        Result rs = new(ResultCode.FAILED);
        bool acquired = false;
        CancellationTokenSource cts = null;
        try
        {
            // The wait has no timeout; the token source is created after the lock is acquired, so
            // the 30 s limit covers the attempt itself, not time spent queued.
            await managedReadWriteLock.WaitAsync().ConfigureAwait(false);
            acquired = true;
            cts = new CancellationTokenSource(ConnectTimeoutMs);
            Volatile.Write(ref connectCts, cts);

            rs = await ConnectCore(snapshot, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            rs = new Result(ResultCode.FAILED, "connect cancelled");
        }
        catch (Exception ex)
        {
            Logger.Error("LinuxWifiService.Connect: nmcli invocation failed", ex, "[WIFI]");
            // The failure Result carries only the exception's type name.
            rs = new Result(ResultCode.FAILED, "exception", ex.GetType().Name);
        }
        finally
        {
            // Without this clear the next Connect() would Cancel a completed token.
            Volatile.Write(ref connectCts, null);
            // Disposal happens after the field is cleared, so CancelConnect can at worst hit a
            // disposed source, which it catches.
            cts?.Dispose();
            if (acquired)
                managedReadWriteLock.Release();
            // Force the next GetConnectedSsid to re-query after any connect attempt.
            InvalidateConnectedSsidCache();
        }

        // Only a successful connect records the connecting site.
        if (rs.IsSuccess)
        {
            // Written after the lock is released, so a connect that follows can overwrite this
            // pair before it is read.
            Volatile.Write(ref connectedSiteId, connectingSiteId);
            Volatile.Write(ref connectedSsid, snapshot.Ssid);
        }

        Logger.Info($"LinuxWifiService.Connect success={rs.IsSuccess}", "[WIFI]");
        return rs;
    }

    /// <summary>
    /// Drops the link only if it is on the managed SSID; without nmcli it switches to the D-Bus
    /// path.
    /// </summary>
    public async Task Disconnect()
    {
        var managedSsid = Volatile.Read(ref managedConfig).Ssid;
        if (string.IsNullOrEmpty(managedSsid))
            return;
        if (!IsAvailable())
        {
            await DisconnectViaDbusAsync(managedSsid).ConfigureAwait(false);
            return;
        }
        var connected = GetConnectedSsid();
        // Null from the lookup (not connected or nmcli missing) also ends here without any
        // teardown.
        if (!string.Equals(connected, managedSsid, StringComparison.Ordinal))
            return;

        // Read-side is name-blind: deactivate whatever wifi profile is currently
        // active.
        ActiveWifiProfile active;
        try
        {
            var output = RunAndCapture(BuildActiveWifiProfileCommand(), out _);
            // Takes the first active wireless profile nmcli lists, whatever its name.
            active = ParseActiveWifiProfile(output);
        }
        catch (Exception ex)
        {
            Logger.Warn("LinuxWifiService.Disconnect: active-wifi profile lookup failed", ex, "[WIFI]");
            return;
        }
        if (active == null)
            return;

        try
        {
            // Deactivates by UUID, so profile names that contain separators or escapes need no
            // quoting.
            using var p = Process.Start(BuildDisconnectByUuidCommand(active.Uuid));
            if (p == null)
                return;

            // stderr is read while the process runs so a full pipe cannot block it before exit.
            var stderrTask = p.StandardError.ReadToEndAsync();
            // The blocking 5 s wait runs on the pool so the caller's thread is not held.
            await Task.Run(() =>
            {
                if (!p.WaitForExit(5000))
                    TryKill(p, nameof(Disconnect));
            }).ConfigureAwait(false);
            // After a kill the process may still be running, so ExitCode is read only once
            // HasExited is true.
            if (p.HasExited && p.ExitCode != 0)
            {
                string stderr;
                try { stderr = await stderrTask.ConfigureAwait(false); }
                catch (Exception) { stderr = string.Empty; }
                Logger.Warn($"LinuxWifiService.Disconnect: nmcli exit={p.ExitCode} stderr-len={stderr.Length}", "[WIFI]");
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("LinuxWifiService.Disconnect failed", ex, "[WIFI]");
        }

        // The cache and tracking are cleared even when the down command failed or timed out.
        InvalidateConnectedSsidCache();
        ClearConnectedSiteTracking(managedSsid);

        // Only tear down profiles the app installed; other connections are
        // deactivated and left in place.
        if (IsManagedProfileName(active.Name, managedSsid))
        {
            RemoveManagedProfile(managedSsid);
        }
        else
        {
            Logger.Info("LinuxWifiService.Disconnect: active wifi profile is not app-managed; deactivated only, profile left in place", "[WIFI]");
        }
    }

    internal static bool IsManagedProfileName(string activeProfileName, string managedSsid)
    {
        if (string.IsNullOrEmpty(activeProfileName) || string.IsNullOrEmpty(managedSsid))
            return false;
        // For SSID "Corp", only the generated name for "Corp" matches; the name "Corp" itself does
        // not.
        return string.Equals(activeProfileName, WifiConnectionName(managedSsid), StringComparison.Ordinal);
    }

    /// <summary>
    /// Asks the helper over IPC to remove the generated profile for this SSID; failure is logged,
    /// not raised.
    /// </summary>
    private static void RemoveManagedProfile(string ssid)
    {
        if (string.IsNullOrEmpty(ssid))
            return;
        var name = WifiConnectionName(ssid);
        var (ok, _) = WiredAuthIpcData.Send(new WiredAuthIpcData
        {
            Install = false,
            ConnectionName = name,
            KeyfileContent = string.Empty,
        });
        if (!ok)
            Logger.Warn("LinuxWifiService: managed wifi profile teardown via helper failed", "[WIFI]");
    }

    private async Task<Result> ConnectCore(ManagedWifiConfig managed, CancellationToken ct)
    {
        // Already on the managed SSID and not owned by another site: this reports success without
        // touching the profile.
        if (IsCurSiteWifiConnected())
            return new Result(ResultCode.OK);

        if (IsWpaEnterprise(managed.WpaType))
            return await ConnectEnterprise(managed, ct).ConfigureAwait(false);

        // The return value is discarded; the security lookup below reads the list with "--rescan
        // no", so it sees what this scan left.
        await Scan().ConfigureAwait(false);

        var hasPassword = !string.IsNullOrEmpty(managed.Password);

        // Validate the keyfile inputs before rendering them.
        if (HasUnsafeWifiKeyfileValue(managed.Ssid, null, managed.Password))
            return new Result(ResultCode.FAILED, "wifi profile has invalid characters");

        // Probe the AP's advertised security to pick the keyfile's key-mgmt.
        string ssidSecurity = null;
        try
        {
            // A failed probe leaves ssidSecurity null, which gives "wpa-psk" with a password and
            // an open profile without one.
            var output = RunAndCapture(BuildSsidSecurityListCommand(), out _);
            ssidSecurity = ParseSsidSecurity(output, managed.Ssid);
        }
        catch (Exception secEx)
        {
            Logger.Warn("LinuxWifiService.Connect: AP security probe failed; using default key-mgmt", secEx, "[WIFI]");
        }
        var keyMgmt = ResolvePersonalKeyMgmt(ssidSecurity, hasPassword);
        var connectionName = WifiConnectionName(managed.Ssid);
        var keyfile = BuildPersonalKeyfileContent(connectionName, managed.Ssid, keyMgmt, managed.Password);
        return await InstallAndActivate(connectionName, keyfile, string.Empty, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// EAP profile path: both the identity and the secret must be present, and the CA from the
    /// global credential must parse as PEM before anything is installed.
    /// </summary>
    private async Task<Result> ConnectEnterprise(ManagedWifiConfig managed, CancellationToken ct)
    {
        var username = managed.Username;
        if (string.IsNullOrEmpty(username))
            return new Result(ResultCode.FAILED, "missing EAP identity in user credential");
        if (string.IsNullOrEmpty(managed.Password))
            return new Result(ResultCode.FAILED, "missing EAP password in credential");

        // Validate identity and SSID before rendering the keyfile.
        if (HasUnsafeWifiKeyfileValue(managed.Ssid, username, managed.Password))
            return new Result(ResultCode.FAILED, "wifi profile has invalid characters");

        var caPem = GlobalContext.Instance.GlobalCred?.FetchWifiCa();
        if (string.IsNullOrEmpty(caPem))
            return new Result(ResultCode.FAILED, "wifi CA missing from credential");
        if (!TryValidateCaPem(caPem))
            return new Result(ResultCode.FAILED, "wifi CA PEM unparseable");

        var connectionName = WifiConnectionName(managed.Ssid);
        // The keyfile points at this path, while the PEM itself travels to the helper in
        // InstallAndActivate's IPC message.
        var caCertPath = EapCaCertPath(connectionName);
        var keyfile = BuildWifiKeyfileContent(connectionName, managed.Ssid, username, managed.Password, caCertPath);
        return await InstallAndActivate(connectionName, keyfile, caPem, ct).ConfigureAwait(false);
    }

    // The helper installs the rendered keyfile and CA via IPC; nmcli then activates it.
    private async Task<Result> InstallAndActivate(string connectionName, string keyfile, string caPem, CancellationToken ct)
    {
        // The IPC send returns before activation; only a failed send stops the attempt here.
        var (sent, _) = WiredAuthIpcData.Send(new WiredAuthIpcData
        {
            Install = true,
            ConnectionName = connectionName,
            KeyfileContent = keyfile,
            CaCertContent = caPem,
        });
        if (!sent)
            return new Result(ResultCode.FAILED, "wifi profile install via helper failed");

        // Activation is by profile name, which matches the id line written into the keyfile.
        var psi = NewPsi();
        psi.ArgumentList.Add("connection");
        psi.ArgumentList.Add("up");
        psi.ArgumentList.Add(connectionName);

        using var p = Process.Start(psi);
        if (p == null) return new Result(ResultCode.FAILED, "Process.Start returned null");
        try
        {
            // stderr is drained concurrently so nmcli cannot stall on a full pipe while this
            // method waits for exit.
            var stderrTask = p.StandardError.ReadToEndAsync(ct);
            try
            {
                await p.WaitForExitAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                TryKill(p, $"{nameof(InstallAndActivate)} (cancelled)");
                // The rethrown cancellation reaches Connect, which turns it into a "connect
                // cancelled" Result.
                throw;
            }
            string stderr;
            try { stderr = await stderrTask.ConfigureAwait(false); }
            catch (OperationCanceledException) { stderr = string.Empty; }
            // Only exit code 0 counts as connected; the log records the stderr length, not its
            // text.
            if (p.ExitCode == 0)
                return new Result(ResultCode.OK);
            Logger.Debug($"LinuxWifiService.InstallAndActivate nmcli exit={p.ExitCode} stderr-len={stderr.Length}", "[WIFI]");
            return new Result(ResultCode.FAILED, $"nmcli connection up exit {p.ExitCode}");
        }
        finally
        {
            // Covers every exit path, including exceptions thrown before the wait finished.
            if (!p.HasExited)
                TryKill(p, $"{nameof(InstallAndActivate)} (cleanup)");
        }
    }

    internal static bool TryValidateCaPem(string pem)
    {
        if (string.IsNullOrEmpty(pem))
            return false;
        try
        {
            // Used only as a parse check; the certificate is disposed at once, and other exception
            // types propagate.
            using var cert = X509Certificate2.CreateFromPem(pem.AsSpan());
            return true;
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            Logger.Warn("TryValidateCaPem: cannot parse PEM", ex, "[WIFI]");
            return false;
        }
    }

    internal static string WifiConnectionName(string ssid)
        => "BrariRia-Endpoint-Wifi-" + SanitizeNmName(ssid);

    internal static string SanitizeNmName(string s)
    {
        // Keeps ASCII letters, digits, '-' and '_', and collapses each run of other characters
        // into one '_'; for example, "My Wifi!!" becomes "My_Wifi_" and "é" becomes "_".
        if (string.IsNullOrEmpty(s)) return "unknown";
        var sb = new StringBuilder(s.Length);
        bool prevUnderscore = false;
        foreach (var ch in s)
        {
            if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '-' || ch == '_')
            {
                sb.Append(ch);
                prevUnderscore = false;
            }
            else if (!prevUnderscore)
            {
                sb.Append('_');
                prevUnderscore = true;
            }
        }
        return sb.Length == 0 ? "unknown" : sb.ToString();
    }

    internal static string EapCaCertPath(string connectionName)
        => $"{EapCaCertDir}/{connectionName}.pem";

    // Shared identifier check used by ConnectCore and ConnectEnterprise so both
    // personal and enterprise profiles reject unsafe values before the keyfile
    // renderer runs.
    internal static bool HasUnsafeWifiKeyfileValue(string ssid, string identity, string password)
        => LinuxNetworkAuthService.HasUnsafeKeyfileValue(ssid)
           || LinuxNetworkAuthService.HasUnsafeKeyfileValue(identity)
           || LinuxNetworkAuthService.HasUnsafeKeyfileValue(password);

    /// <summary>
    /// Renders an EAP-TTLS profile with PAP as the inner method and "anonymous" as the outer
    /// identity; only the identity and the secret are escaped.
    /// </summary>
    internal static string BuildWifiKeyfileContent(string connectionName, string ssid, string username, string password, string caCertPath)
    {
        var sb = new StringBuilder();
        sb.AppendLine("[connection]");
        sb.AppendLine($"id={connectionName}");
        // Each render gets a fresh UUID, so reinstalling the same SSID replaces it with a new one.
        sb.AppendLine($"uuid={Guid.NewGuid()}");
        sb.AppendLine("type=wifi");
        // Enterprise profiles are not auto-connected, while personal profiles are; activation
        // comes from InstallAndActivate.
        sb.AppendLine("autoconnect=false");
        sb.AppendLine();
        sb.AppendLine("[wifi]");
        sb.AppendLine("mode=infrastructure");
        // The SSID is written raw; callers run HasUnsafeWifiKeyfileValue on it before rendering.
        sb.AppendLine($"ssid={ssid}");
        sb.AppendLine();
        sb.AppendLine("[wifi-security]");
        sb.AppendLine("key-mgmt=wpa-eap");
        sb.AppendLine();
        sb.AppendLine("[802-1x]");
        sb.AppendLine("eap=ttls;");
        sb.AppendLine("anonymous-identity=anonymous");
        sb.AppendLine($"identity={LinuxNetworkAuthService.EscapeKeyfileValue(username)}");
        sb.AppendLine("phase2-auth=pap");
        sb.AppendLine($"password={LinuxNetworkAuthService.EscapeKeyfileValue(password)}");
        sb.AppendLine($"ca-cert={caCertPath}");
        sb.AppendLine();
        sb.AppendLine("[ipv4]");
        sb.AppendLine("method=auto");
        sb.AppendLine();
        sb.AppendLine("[ipv6]");
        sb.AppendLine("method=auto");
        return sb.ToString();
    }

    // Without a key-mgmt the profile is open and carries no [wifi-security] section.
    internal static string BuildPersonalKeyfileContent(string connectionName, string ssid, string keyMgmt, string password)
    {
        var sb = new StringBuilder();
        sb.AppendLine("[connection]");
        sb.AppendLine($"id={connectionName}");
        sb.AppendLine($"uuid={Guid.NewGuid()}");
        sb.AppendLine("type=wifi");
        sb.AppendLine("autoconnect=true");
        sb.AppendLine();
        sb.AppendLine("[wifi]");
        sb.AppendLine("mode=infrastructure");
        sb.AppendLine($"ssid={ssid}");
        if (!string.IsNullOrEmpty(keyMgmt))
        {
            sb.AppendLine();
            sb.AppendLine("[wifi-security]");
            sb.AppendLine($"key-mgmt={keyMgmt}");
            // With key-mgmt "owe" and no password, the section carries no psk line.
            if (!string.IsNullOrEmpty(password))
                sb.AppendLine($"psk={LinuxNetworkAuthService.EscapeKeyfileValue(password)}");
        }
        sb.AppendLine();
        sb.AppendLine("[ipv4]");
        sb.AppendLine("method=auto");
        sb.AppendLine();
        sb.AppendLine("[ipv6]");
        sb.AppendLine("method=auto");
        return sb.ToString();
    }

    // Without a password only OWE applies; with one, SAE for WPA3-only APs
    // and WPA-PSK otherwise.
    internal static string ResolvePersonalKeyMgmt(string security, bool hasPassword)
    {
        // Tokens come from nmcli's space-separated SECURITY field, for example "WPA2 WPA3".
        var s = security ?? string.Empty;
        var tokens = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        bool Has(string token) => tokens.Any(t => string.Equals(t, token, StringComparison.OrdinalIgnoreCase));
        // For example, no password with "OWE" gives "owe", and no password with "WPA2" gives null,
        // so an open profile.
        if (!hasPassword)
            return (Has("OWE") || Has("OWE-TM")) ? "owe" : null;
        // "WPA3" alone gives "sae", "WPA2 WPA3" gives "wpa-psk" for mixed-mode APs, and a null
        // security gives "wpa-psk".
        if (Has("WPA3") && !Has("WPA2") && !Has("WPA1"))
            return "sae";
        return "wpa-psk";
    }

    /// <summary>
    /// Terse ACTIVE:SSID lines read from nmcli's existing list; "--rescan no" keeps the lookup from
    /// triggering a scan.
    /// </summary>
    internal static ProcessStartInfo BuildActiveWifiSsidCommand()
    {
        var psi = NewPsi();
        psi.ArgumentList.Add("-t");
        psi.ArgumentList.Add("-f");
        psi.ArgumentList.Add("ACTIVE,SSID");
        psi.ArgumentList.Add("device");
        psi.ArgumentList.Add("wifi");
        psi.ArgumentList.Add("list");
        psi.ArgumentList.Add("--rescan");
        psi.ArgumentList.Add("no");
        return psi;
    }

    /// <summary>
    /// Only asks for a rescan; results are read afterwards with a separate list command.
    /// </summary>
    internal static ProcessStartInfo BuildRescanCommand()
    {
        var psi = NewPsi();
        psi.ArgumentList.Add("device");
        psi.ArgumentList.Add("wifi");
        psi.ArgumentList.Add("rescan");
        return psi;
    }

    /// <summary>
    /// Same list as the cached variant but without "--rescan no", used after Scan's rescan wait.
    /// </summary>
    internal static ProcessStartInfo BuildSsidListCommand()
    {
        var psi = NewPsi();
        psi.ArgumentList.Add("-t");
        psi.ArgumentList.Add("-f");
        psi.ArgumentList.Add("SSID");
        psi.ArgumentList.Add("device");
        psi.ArgumentList.Add("wifi");
        psi.ArgumentList.Add("list");
        return psi;
    }

    /// <summary>
    /// Used by Scan's pre-check to see whether the SSID is already known without scanning.
    /// </summary>
    internal static ProcessStartInfo BuildCachedSsidListCommand()
    {
        var psi = NewPsi();
        psi.ArgumentList.Add("-t");
        psi.ArgumentList.Add("-f");
        psi.ArgumentList.Add("SSID");
        psi.ArgumentList.Add("device");
        psi.ArgumentList.Add("wifi");
        psi.ArgumentList.Add("list");
        psi.ArgumentList.Add("--rescan");
        psi.ArgumentList.Add("no");
        return psi;
    }

    /// <summary>
    /// Used by ConnectCore after its scan, so the AP's security is read from the refreshed list.
    /// </summary>
    internal static ProcessStartInfo BuildSsidSecurityListCommand()
    {
        var psi = NewPsi();
        psi.ArgumentList.Add("-t");
        psi.ArgumentList.Add("-f");
        psi.ArgumentList.Add("SSID,SECURITY");
        psi.ArgumentList.Add("device");
        psi.ArgumentList.Add("wifi");
        psi.ArgumentList.Add("list");
        psi.ArgumentList.Add("--rescan");
        psi.ArgumentList.Add("no");
        return psi;
    }

    /// <summary>
    /// Lists active connections of every type; ParseActiveWifiProfile filters for wireless ones.
    /// </summary>
    internal static ProcessStartInfo BuildActiveWifiProfileCommand()
    {
        var psi = NewPsi();
        psi.ArgumentList.Add("-t");
        psi.ArgumentList.Add("-f");
        psi.ArgumentList.Add("NAME,UUID,TYPE");
        psi.ArgumentList.Add("connection");
        psi.ArgumentList.Add("show");
        psi.ArgumentList.Add("--active");
        return psi;
    }

    /// <summary>
    /// The UUID comes from ParseActiveWifiProfile and is passed as its own argument, with no shell
    /// quoting.
    /// </summary>
    internal static ProcessStartInfo BuildDisconnectByUuidCommand(string uuid)
    {
        var psi = NewPsi();
        psi.ArgumentList.Add("connection");
        psi.ArgumentList.Add("down");
        psi.ArgumentList.Add("uuid");
        psi.ArgumentList.Add(uuid);
        return psi;
    }

    // Returns null only when there's no ACTIVE wireless SSID.
    internal static string ParseActiveWifiSsid(string output)
    {
        if (string.IsNullOrEmpty(output))
            return null;
        foreach (var rawLine in output.Split('\n'))
        {
            var trimmed = rawLine.TrimEnd('\r');
            if (trimmed.Length == 0)
                continue;
            // The first colon splits the fields because ACTIVE is "yes" or "no", so any colons
            // after it belong to the SSID.
            var idx = trimmed.IndexOf(':');
            if (idx < 0)
                continue;
            var active = trimmed.Substring(0, idx);
            // Matching the literal "yes" relies on NewPsi forcing the C locale, so nmcli's output
            // is not translated.
            if (!string.Equals(active, "yes", StringComparison.Ordinal))
                continue;
            var ssid = UnescapeTerse(trimmed.Substring(idx + 1));
            if (!string.IsNullOrEmpty(ssid))
                return ssid;
        }
        return null;
    }

    // Look up the SECURITY string for an SSID; null when missing,
    // unescape applied.
    internal static string ParseSsidSecurity(string output, string ssid)
    {
        if (string.IsNullOrEmpty(output) || string.IsNullOrEmpty(ssid))
            return null;
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.Length == 0)
                continue;
            // The last unescaped colon splits the fields, since the SECURITY value has no colons;
            // for example, "Corp\:Net:WPA2" gives "Corp:Net" with "WPA2".
            var (seenSsid, sec) = SplitTerseLine(line);
            if (string.Equals(UnescapeTerse(seenSsid), ssid, StringComparison.Ordinal))
                return UnescapeTerse(sec);
        }
        return null;
    }

    internal sealed record ActiveWifiProfile(string Uuid, string Name);

    internal static ActiveWifiProfile ParseActiveWifiProfile(string output)
    {
        if (string.IsNullOrEmpty(output))
            return null;
        foreach (var raw in output.Split('\n'))
        {
            // Trim removes surrounding whitespace here, unlike the other parsers, which only strip
            // '\r'.
            var line = raw.Trim();
            if (line.Length == 0)
                continue;
            // Strip TYPE first so remainder handles names containing ':'.
            var (nameUuid, type) = SplitTerseLine(line);
            // Non-wireless connections such as wired or VPN are skipped.
            if (!string.Equals(type, "802-11-wireless", StringComparison.Ordinal))
                continue;
            // Strip UUID from the (NAME,UUID,TYPE) → (NAME,UUID) prefix:
            // UUIDs have no real ':', so the last unescaped colon is the NAME/UUID split.
            var (name, uuid) = SplitTerseLine(nameUuid);
            // The first wireless line wins; for example, "Home\:Net:1a2b:802-11-wireless" yields
            // name "Home:Net" and UUID "1a2b".
            return new ActiveWifiProfile(UnescapeTerse(uuid), UnescapeTerse(name));
        }
        return null;
    }

    // Dedupes in first-seen order — multi-band APs emit one line per BSSID.
    internal static List<string> ParseSsidList(string output)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<string>();
        if (string.IsNullOrEmpty(output))
            return list;
        foreach (var rawLine in output.Split('\n'))
        {
            // Each line holds a single SSID field, so the whole line is unescaped without
            // splitting; blank lines, and the "--" nmcli prints for hidden networks once
            // unescaped, are skipped only if empty.
            var ssid = UnescapeTerse(rawLine.Trim());
            if (string.IsNullOrEmpty(ssid))
                continue;
            if (seen.Add(ssid))
                list.Add(ssid);
        }
        return list;
    }

    // Find the last un-escaped ':' nmcli -t used as a field separator.
    // Backslash before ':' is its escape, not a closing delimiter.
    internal static (string field, string remainder) SplitTerseLine(string line)
    {
        // Scans right to left so the final field is cut off first; for example, "a\:b:c" splits
        // into "a\:b" and "c".
        for (int i = line.Length - 1; i >= 0; i--)
        {
            if (line[i] != ':')
                continue;
            // Count adjacent backslashes (not Substring().EndsWith) to avoid a per-byte alloc on the non-backslash SSID path.
            int backslashCount = 0;
            for (int k = i - 1; k >= 0 && line[k] == '\\'; k--)
                backslashCount++;
            // An odd count means the colon itself is escaped; with "x\\:y" the two backslashes
            // escape each other, so the split gives "x\\" and "y".
            if (backslashCount % 2 == 1)
                continue;
            return (line.Substring(0, i), line.Substring(i + 1));
        }
        // With no unescaped colon, the whole line is the field and the remainder is empty.
        return (line, string.Empty);
    }

    // -t -f SSID may emit `\:` and/or `\\` for SSIDs containing those bytes.
    internal static string UnescapeTerse(string s)
    {
        if (string.IsNullOrEmpty(s) || s.IndexOf('\\') < 0)
            return s;
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            // A backslash copies the next character literally: "a\:b" becomes "a:b" and "a\\b"
            // becomes "a\b"; a trailing lone backslash is kept.
            if (s[i] == '\\' && i + 1 < s.Length)
            {
                sb.Append(s[++i]);
            }
            else
            {
                sb.Append(s[i]);
            }
        }
        return sb.ToString();
    }

    internal static bool IsWpaEnterprise(string wpaType)
    {
        if (string.IsNullOrEmpty(wpaType))
            return false;
        // Any WPA type containing "Enterprise" in any case selects the EAP path; for example,
        // "WPA2 Enterprise" and "wpa3 enterprise" both match.
        return wpaType.Contains(Wpa3Enterprise, StringComparison.OrdinalIgnoreCase)
            || wpaType.Contains("Enterprise", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Looks the binary up again on every call, so installing or removing nmcli takes effect
    /// without a restart.
    /// </summary>
    private bool IsAvailable()
    {
        var present = LinuxProcessUtil.LocateBinary(NmcliBinary) != null;
        var state = present ? 1 : 0;
        // Logs only on a change of state, and only a missing binary is logged; a first check that
        // finds nmcli is silent.
        if (state != availabilityLogState)
        {
            if (state == 0)
                Logger.Warn("LinuxWifiService: nmcli not found in PATH; wifi operations will be no-ops (install network-manager / NetworkManager to enable)", "[WIFI]");
            availabilityLogState = state;
        }
        return present;
    }

    private static ProcessStartInfo NewPsi()
    {
        // Redirecting stdout and stderr lets callers read them; the C locale keeps output such as
        // "yes" and the security tokens untranslated for the parsers.
        return new ProcessStartInfo(NmcliBinary)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            Environment =
            {
                ["LANG"] = "C",
                ["LC_ALL"] = "C",
            },
        };
    }

    /// <summary>
    /// Start failures propagate; every caller wraps this in try/catch, and each passes a discard
    /// for the exit code.
    /// </summary>
    private static string RunAndCapture(ProcessStartInfo psi, out int exitCode)
    {
        exitCode = -1;
        using var p = Process.Start(psi);
        if (p == null)
            return string.Empty;
        // Drain stdout BEFORE WaitForExit — large `nmcli -t -f SSID device wifi list`
        // outputs can block the child when the pipe buffer fills.
        var stdout = p.StandardOutput.ReadToEnd();
        // stdout is already fully read, so this wait mostly covers the exit after output closes; a
        // timeout kills the tree and returns an empty string, as if there were no output.
        if (!p.WaitForExit(5000))
        {
            TryKill(p, nameof(RunAndCapture));
            return string.Empty;
        }
        exitCode = p.ExitCode;
        return stdout;
    }

    /// <summary>
    /// Kills the whole process tree and gives it 2 s to exit; failures are logged, not raised, so
    /// cleanup paths cannot throw from here.
    /// </summary>
    private static void TryKill(Process p, string context)
    {
        try
        {
            p.Kill(entireProcessTree: true);
            p.WaitForExit(2000);
        }
        // Process already exited — kill raced with our WaitForExitAsync; benign.
        catch (InvalidOperationException) { }
        catch (Exception ex) { Logger.Warn($"LinuxWifiService.{context}: nmcli kill failed", ex, "[WIFI]"); }
    }
}
