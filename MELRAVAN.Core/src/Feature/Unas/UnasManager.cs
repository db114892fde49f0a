/*
 * Manages SMB network drives for a per-workspace set of storage sites. UpdateSmbInfo turns the
 * credential's drive-site snapshots into a site map keyed by (workspace, site). MountDrives
 * LAN-probes each auto-integrated site, writes vault credentials and maps its enabled shares to
 * drive letters. OnResourceCheck compares old and new credential snapshots and unmounts, or also
 * deletes vault entries, for sites and drives that were removed, disabled, renamed or locked. One
 * semaphore serializes rebuilds, mount passes, diffs and reachability writebacks, two short locks
 * guard the site map and letter cache, and events fired after the locks are released tell the view
 * what changed; a separate Connect path fetches a token and opens a drive URL in the browser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Flurl.Http;
using Identity.Net;
using MELRAVAN.Common.Context;
using MELRAVAN.Common;
using MELRAVAN.Common.ConsoleConnection;
using MELRAVAN.Common.Json;
using MELRAVAN.Common.Json.Credential;
using static MELRAVAN.Common.Json.Credential.UnasGlobalInfo;
using MELRAVAN.Common.Json.Context;
using log4net;
using GlobalContext = MELRAVAN.Common.Context.GlobalContext;


using MELRAVAN.Common.Utils;
using MELRAVAN.Common.Platform;
using static MELRAVAN.Common.Json.Credential.UnasGlobalInfo.SmbData;
using static MELRAVAN.Common.Json.Credential.UnasUserInfo.SmbUserData.SmbDrivesData;
using static MELRAVAN.Common.Json.Credential.UnasUserInfo;

namespace MELRAVAN.Feature.Unas
{
    /// <summary>
    /// Singleton reached through GetInstance; its IResourceCheck handler is attached to
    /// ResourceContext once, when the instance is first built.
    /// </summary>
    internal class UnasManager : IResourceCheck
    {
        // Top-level semaphore for Connect() lifecycle protection
        private readonly System.Threading.Semaphore _connectSem = new(1, 1);
        /// <summary>
        /// Each Connect call replaces this source and disposes it in its finally block, so
        /// CancelConnect only affects the connect that is in flight.
        /// </summary>
        private CancellationTokenSource _connectCts = null;
        /// <summary>
        /// Only MountDrives sets this flag and nothing in this class clears it, so the
        /// dependency-missing toast appears at most once for the life of the instance.
        /// </summary>
        private bool _dependencyUnavailableToastShown = false;

        // One-at-a-time
        private System.Threading.Semaphore _smbSem = new(1, 1);
        /// <summary>
        /// 120000 ms is two minutes. Each WaitOne on _smbSem gives up after this time, and the
        /// caller logs and skips its work. The field is not readonly so the test hook can shorten
        /// it.
        /// </summary>
        private int SmbSemTimeoutMs = 120000;

        // Per-site dictionary, keyed by (workspaceSid, siteId).
        // _sitesLock is held briefly during UpdateSmbInfo writes and the eviction loop.
        private readonly Dictionary<(string WorkspaceSid, string SiteId), UnasSite> _sites = new Dictionary<(string, string), UnasSite>();
        private readonly object _sitesLock = new object();
        /// <summary>
        /// Starts as the global context at construction and is replaced on every
        /// UpdateSmbInfoLocked call, null included. Mount passes, toggles and probes read this
        /// captured snapshot, not the live global context.
        /// </summary>
        private DataContext _context = GlobalContext.Instance.CurrentContext;

        // Workspace sid (StandardId or InviteData.Sid) captured when UpdateSmbInfo last ran.
        // Drives CurrentWorkspaceSites() / Sites.
        private string _currentWorkspaceSid = null;

        // Per-(workspaceSid, siteId, driveId) -> Windows drive letter cache. GetMountedLetter()
        // reads here. Re-seeded by SeedMountLetterCacheAsync; per-drive entries dropped on disable.
        private readonly object _letterCacheLock = new object();
        /// <summary>
        /// Holds only letters this process has seen. Nothing is loaded at start-up, so entries
        /// appear only through a mount pass or SeedMountLetterCache.
        /// </summary>
        private readonly Dictionary<(string WorkspaceSid, string SiteId, string DriveId), string> _letterCache = new();

        /// <summary>
        /// Timeout in seconds that ProbeSiteLanIps copies into every per-IP probe request.
        /// </summary>
        private const int LanProbeTimeoutSeconds = 3;

        /// <summary>
        /// Lock object used only during first creation of the singleton.
        /// </summary>
        private static readonly object _objLock = new object();
        private static UnasManager _unasManager = null;

        /// <summary>
        /// Double-checked creation: after the first call the unlocked read returns at once, and the
        /// re-check under the lock ensures one instance and one OnResourceCheck subscription even
        /// when threads race.
        /// </summary>
        public static UnasManager GetInstance()
        {
            if (_unasManager != null)
                return _unasManager;

            lock (_objLock)
            {
                if (_unasManager == null)
                {
                    _unasManager = new UnasManager();
                    // The subscription is made inside the lock, right after creation, so it can
                    // never be attached twice.
                    ResourceContext.OnResourceCheck += _unasManager.OnResourceCheck;
                }
            }
            return _unasManager;
        }

        /// <summary>
        /// Event raised when the set of per-site mount letters changes,
        /// so the view can refresh its per-site indicators.
        /// </summary>
        public event Action<string> OnSiteMountsChanged;

        /// <summary>
        /// Event raised when a per-site or per-drive Auto Integrate flag flips on a known site.
        /// </summary>
        public event Action<string> OnSiteAutoIntegrateChanged;

        /// <summary>
        /// Event raised when a site's LAN-reachability state changes on a known site.
        /// </summary>
        public event Action<string> OnSiteLanReachabilityChanged;

        /// <summary>
        /// Event raised when a per-site mount pass begins (true) or finishes (false).
        /// Independent of <see cref="OnSiteMountsChanged"/> which fires only on letter-cache mutations.
        /// </summary>
        public event Action<string, bool> OnSiteMountingChanged;

        /// <summary>
        /// Best-effort asynchronous refresh of a single site's <see cref="UnasSite.IsLanReachable"/>.
        /// No-op when the cached value is already non-null.
        /// </summary>
        public async Task RefreshLanReachability(UnasSite site)
        {
            // Sites with errors, an unavailable health flag, no expected sid or no usable IP
            // return here, before any network work.
            if (!ShouldProbeLan(site))
                return;

            // Skip the probe entirely if the value is already known.
            if (site.IsLanReachable.HasValue)
                return;

            // _context is read once so the probe and the workspace key come from the same
            // snapshot, even if UpdateSmbInfo swaps _context while this method awaits.
            var ctx = _context;
            // Capture the snapshot's workspace key before awaiting the probe so a late
            // result is never written into a different workspace's entry.
            var probeWorkspaceSid = ResolveWorkspaceKey(ctx);

            // The probe runs without _smbSem, so a slow network does not hold up mount passes or
            // rebuilds.
            var reachableIps = await ProbeSiteLanIps(site, ctx);
            Logger.Info(Logger.UnasLogger, $"RefreshLanReachability: site siteId={site.SiteId} reachable IPs=[{string.Join(",", reachableIps)}]", "[UNAS]");

            // UpdateLanReachable fills this set only when the value really changed in the current
            // workspace. The event fires from it after the semaphore is released.
            var changedLanSiteIds = new HashSet<string>(StringComparer.Ordinal);
            // On timeout the probe result is discarded and the cached value stays null, so the
            // next call probes again.
            if (!_smbSem.WaitOne(SmbSemTimeoutMs))
            {
                Logger.Error(Logger.UnasLogger, $"RefreshLanReachability: _smbSem acquire timed out after {SmbSemTimeoutMs}ms (siteId={site.SiteId}) - skipping writeback", "[UNAS]");
                return;
            }

            try
            {
                // Re-check cache state under the lock: a concurrent writer may already
                // have set the value while we were probing.
                if (site.IsLanReachable.HasValue)
                    return;

                // Any reachable IP marks the site reachable; an empty result writes false.
                UpdateLanReachable(probeWorkspaceSid, site, reachableIps.Count > 0, changedLanSiteIds);
            }
            finally
            {
                _smbSem.Release();
            }

            // Raised outside _smbSem, so a handler that calls a semaphore-guarded method does not
            // wait on this one.
            FireSiteLanReachabilityChanged(changedLanSiteIds);
        }

        /// <summary>
        /// Decides whether a site is worth a LAN probe. RefreshAllLanReachability uses it as a
        /// filter and RefreshLanReachability uses it as a gate. A null Health object counts as
        /// available.
        /// </summary>
        private static bool ShouldProbeLan(UnasSite site)
        {
            if (site == null)
                return false;
            if (site.HasError)
                return false;
            if (site.Health != null && !site.Health.Available)
                return false;
            // Without an expected console sid there is nothing to verify the LAN probe against.
            if (string.IsNullOrEmpty(site.ExpectedSid))
                return false;
            // A list holding only null or empty strings counts as having no IPs, because none of
            // its entries could be probed.
            if (site.Ips == null || !site.Ips.Any(ip => !string.IsNullOrEmpty(ip)))
                return false;

            return true;
        }

        /// <summary>
        /// Sweep every known site and refresh its LAN-reachability cache in parallel.
        /// </summary>
        public async Task RefreshAllLanReachability()
        {
            // _smbSem is held only for the snapshot read and the writeback, never
            // across the network probes.
            DataContext snapshot;
            string probeWorkspaceSid;
            List<UnasSite> sitesToProbe;
            // First of two short holds: the site list, the context and the workspace key are read
            // together, so the later writeback targets the workspace that was current when the
            // sweep began.
            if (!_smbSem.WaitOne(SmbSemTimeoutMs))
            {
                Logger.Error(Logger.UnasLogger, $"RefreshAllLanReachability: _smbSem acquire (snapshot) timed out after {SmbSemTimeoutMs}ms - skipping sweep", "[UNAS]");
                return;
            }
            try
            {
                var all = CurrentWorkspaceSites();
                if (all.Count == 0)
                    return;

                snapshot = _context;
                probeWorkspaceSid = ResolveWorkspaceKey(snapshot);
                // Unlike RefreshLanReachability, this sweep probes sites whose value is already
                // known, so an old true or false is refreshed.
                sitesToProbe = all.Where(ShouldProbeLan).ToList();
                Logger.Info(Logger.UnasLogger, $"RefreshAllLanReachability: probing {sitesToProbe.Count} of {all.Count} site(s)", "[UNAS]");
                if (sitesToProbe.Count == 0)
                    return;
            }
            finally
            {
                _smbSem.Release();
            }

            // Per-site LAN probes run lock-free. Each task pairs the site with its
            // reachability result so the writeback below can iterate without an index.
            var probeTasks = sitesToProbe.Select(async site =>
            {
                // Every probe in the sweep uses the same captured snapshot, so all results belong
                // to one workspace key.
                var reachableIps = await ProbeSiteLanIps(site, snapshot);
                return (Site: site, Reachable: reachableIps.Count > 0);
            }).ToList();

            // WhenAll completes only after every probe has finished. If any probe throws, this
            // await throws and no writeback happens.
            await Task.WhenAll(probeTasks);

            var changedLanSiteIds = new HashSet<string>(StringComparer.Ordinal);
            // Second hold, for the writeback only. If it times out, every probe result is
            // discarded.
            if (!_smbSem.WaitOne(SmbSemTimeoutMs))
            {
                Logger.Error(Logger.UnasLogger, $"RefreshAllLanReachability: _smbSem acquire (writeback) timed out after {SmbSemTimeoutMs}ms - skipping writeback", "[UNAS]");
                return;
            }
            try
            {
                foreach (var t in probeTasks)
                {
                    // Result does not block here because WhenAll has already completed each task.
                    UpdateLanReachable(probeWorkspaceSid, t.Result.Site, t.Result.Reachable, changedLanSiteIds);
                }
            }
            finally
            {
                _smbSem.Release();
            }

            FireSiteLanReachabilityChanged(changedLanSiteIds);
        }

        /// <summary>
        /// Build/replace the per-site map from the current context.
        /// </summary>
        public void UpdateSmbInfo()
        {
            // Passes the global context as read at call time. The overload reads the global
            // context again for its stale check.
            UpdateSmbInfo(GlobalContext.Instance.CurrentContext);
        }

        /// <summary>
        /// Build/replace the per-site map from the supplied context snapshot.
        ///
        /// If a workspace is current and the supplied context's workspace does not match, the
        /// call is a no-op (stale captured snapshot). Credential loss clears only entries whose
        /// workspaceSid matches the supplied context.
        /// </summary>
        public void UpdateSmbInfo(DataContext context)
        {
            // The rebuild holds _smbSem for its whole run, including FetchDriveSites and the vault
            // writes, so it never interleaves with a mount pass or a resource diff.
            if (!_smbSem.WaitOne(SmbSemTimeoutMs))
            {
                Logger.Error(Logger.UnasLogger, $"UpdateSmbInfo: _smbSem acquire timed out after {SmbSemTimeoutMs}ms - skipping refresh", "[UNAS]");
                return;
            }

            try
            {
                // Stale captured-snapshot guard: if the global context belongs to a different
                // workspace than the supplied one, skip the write entirely.
                string activeWorkspaceSid = ResolveWorkspaceKey(GlobalContext.Instance.CurrentContext);
                // When no workspace is active (empty key), any context is accepted. Example:
                // active key "A" and incoming key "B" → skipped; active key "" → the rebuild
                // proceeds whatever the incoming key is.
                if (!string.IsNullOrEmpty(activeWorkspaceSid))
                {
                    string incomingWorkspaceSid = ResolveWorkspaceKey(context);
                    if (!string.Equals(incomingWorkspaceSid, activeWorkspaceSid, StringComparison.Ordinal))
                    {
                        Logger.Info(Logger.UnasLogger, $"UpdateSmbInfo: skipping stale call - contextWorkspace={incomingWorkspaceSid} currentWorkspace={activeWorkspaceSid}", "[UNAS]");
                        return;
                    }
                }

                UpdateSmbInfoLocked(context);
            }
            finally
            {
                _smbSem.Release();
            }
        }

        /// <summary>
        /// Caller must hold _smbSem. Steps in order: publish the context and workspace key, stop on
        /// missing credentials, merge snapshots into _sites, evict absent sites, run the legacy
        /// migration, then refresh vault entries.
        /// </summary>
        private void UpdateSmbInfoLocked(DataContext context)
        {
            // _context and _currentWorkspaceSid are replaced before the null and credential
            // checks, so even a rebuild that stops early switches the workspace that readers see.
            _context = context;
            var newWorkspaceSid = ResolveWorkspaceKey(context);
            _currentWorkspaceSid = newWorkspaceSid;

            // A null context leaves existing _sites entries in place. They become invisible
            // because the workspace key is now empty.
            if (context == null)
            {
                Logger.Info(Logger.UnasLogger, "UpdateSmbInfo: context is null - workspace cleared", "[UNAS]");
                return;
            }

            if (context.CredUnavailable)
            {
                Logger.Info(Logger.UnasLogger, "UpdateSmbInfo: context.CredUnavailable - workspace entries cleared", "[UNAS]");
                // Only entries of the incoming workspace are removed. Other workspaces' entries
                // and the letter cache are left untouched.
                RemoveWorkspaceEntries(newWorkspaceSid);
                return;
            }

            if (context.GlobalCred == null)
            {
                Logger.Info(Logger.UnasLogger, "UpdateSmbInfo: context.GlobalCred is null - workspace entries cleared", "[UNAS]");
                RemoveWorkspaceEntries(newWorkspaceSid);
                return;
            }

            var credTypeName = context.GlobalCred.GetType().Name;
            var inviteSrc = context.InviteData?.Src;
            Logger.Info(Logger.UnasLogger, $"UpdateSmbInfo: credType={credTypeName} version={context.GlobalCred.CredentialVersion} inviteSrc={inviteSrc} workspaceKey={newWorkspaceSid} inviteSid={context.InviteData?.Sid} standardId={context.GlobalCred.StandardId}", "[UNAS]");

            // Each snapshot describes one site. The loop below skips null snapshots and snapshots
            // without a SiteId.
            var snapshots = context.GlobalCred.FetchDriveSites(context.UserCred, context.InviteData);
            Logger.Info(Logger.UnasLogger, $"UpdateSmbInfo: FetchDriveSites returned {snapshots?.Count ?? 0} snapshot(s)", "[UNAS]");

            // Persisted per-site settings are matched to snapshots by SiteId and handed to
            // UnasSite, so in-memory drive flags start from the saved toggles.
            var persistedSites = context.UnasAutoIntegrate;
            // Ordinal set of the site ids in this fetch. Any site of this workspace not listed
            // here is evicted after the loop.
            var seenSiteIds = new HashSet<string>(StringComparer.Ordinal);

            lock (_sitesLock)
            {
                foreach (var snap in snapshots)
                {
                    if (snap == null || string.IsNullOrEmpty(snap.SiteId))
                        continue;

                    // Interfaces are reordered fastest first before UnasSite reads them.
                    snap.Interfaces = SortInterfacesBySpeed(snap.Interfaces);

                    // If the persisted list holds the same SiteId twice, the first match wins.
                    var persistedMatch = persistedSites?.FirstOrDefault(p => p != null && p.SiteId == snap.SiteId);

                    var key = (newWorkspaceSid, snap.SiteId);
                    seenSiteIds.Add(snap.SiteId);

                    // Known sites are updated in place rather than replaced, so references held by
                    // running probes or mount workers see the new data.
                    if (_sites.TryGetValue(key, out var site))
                    {
                        // Capture the prior IPs before UpdateFrom overwrites them. The mount pass
                        // reads site.PreviousIps after a successful mount to clean up stale
                        // \\<oldip>\<share> mounts whose IP is no longer in the site's IP set.
                        var priorIps = site.Ips;
                        if (IsIpSetDifferent(priorIps, SnapshotIps(snap)))
                        {
                            // The pin is a copy, so it stays independent of the site's own IP
                            // list.
                            var pinSnapshot = priorIps != null ? new List<string>(priorIps) : null;
                            if (pinSnapshot == null && site.PreviousIps != null)
                                pinSnapshot = new List<string>(site.PreviousIps);
                            site.PreviousIps = pinSnapshot;
                        }
                        site.UpdateFrom(snap, persistedMatch);
                        Logger.Info(Logger.UnasLogger, $"UpdateSmbInfo: refreshed site siteId={site.SiteId} name={site.SiteName} expectedSid={site.ExpectedSid} ips={site.Ips.Count} personal={(site.Personal == null ? "<none>" : $"{site.Personal.ShareName}/enabled={site.Personal.Enabled}/locked={site.Personal.Locked}")} shared={site.Shared.Count} autoIntegrateEnabled={site.AutoIntegrateEnabled} isLanReachable={site.IsLanReachable} hasAnyMountable={site.HasAnyMountable()}", "[UNAS]");
                    }
                    else
                    {
                        var added = new UnasSite(snap, persistedMatch);
                        _sites[key] = added;
                        Logger.Info(Logger.UnasLogger, $"UpdateSmbInfo: added site siteId={added.SiteId} name={added.SiteName} expectedSid={added.ExpectedSid} ips={added.Ips.Count} personal={(added.Personal == null ? "<none>" : $"{added.Personal.ShareName}/enabled={added.Personal.Enabled}/locked={added.Personal.Locked}")} shared={added.Shared.Count} autoIntegrateEnabled={added.AutoIntegrateEnabled} hasAnyMountable={added.HasAnyMountable()}", "[UNAS]");
                    }
                }

                // Eviction is limited to the current workspace. A site that vanished only from
                // another workspace's credential stays until that workspace is rebuilt.
                var staleKeys = _sites.Keys.Where(k => k.WorkspaceSid == newWorkspaceSid && !seenSiteIds.Contains(k.SiteId)).ToList();
                foreach (var staleKey in staleKeys)
                {
                    _sites.Remove(staleKey);
                    Logger.Info(Logger.UnasLogger, $"UpdateSmbInfo: evicted site siteId={staleKey.SiteId} workspaceSid={staleKey.WorkspaceSid} (no longer in fabric)", "[UNAS]");
                }
            }

            // One-shot migration: a user whose previous build wrote the deprecated top-level
            // IsAutoSmbMount=true flag gets every visible drive hydrated into the persisted tree.
            // The flag is consumed so the migration only ever runs once.
            MigrateLegacyAutoSmbMount(context);

            // Refresh vault entries in the current workspace (SmbUser/SmbPassword may have rotated).
            RefreshCredentialsForSites(CurrentWorkspaceSites(), newWorkspaceSid, PlatformServices.CredentialVault);

            // totalEntries counts every workspace, so it can be larger than currentWorkspaceSites.
            Logger.Info(Logger.UnasLogger, $"UpdateSmbInfo: complete, currentWorkspaceSites={CurrentWorkspaceSites().Count} totalEntries={_sites.Count}", "[UNAS]");
        }

        /// <summary>
        /// Upgrade step for the per-drive Auto Integrate format. When the deprecated
        /// <c>IsAutoSmbMount=true</c> flag is set, any site without persisted drive entries gets
        /// every visible drive hydrated with <c>Enabled=true</c>. The flag is then reset to false
        /// so the per-drive flags do the gatekeeping from then on.
        /// </summary>
        private void MigrateLegacyAutoSmbMount(DataContext context)
        {
            // A null context leaves everything as it is.
            if (context == null) return;
            // The persisted list is created even when the legacy flag is false, so after a rebuild
            // later code can count on it being non-null.
            if (context.UnasAutoIntegrate == null)
                context.UnasAutoIntegrate = new List<PersistedUnasSite>();
            if (!context.IsAutoSmbMount) return;

            var currentSites = CurrentWorkspaceSites();
            // With no sites yet, the flag stays set and the migration runs again on a later
            // rebuild that does see sites.
            if (currentSites.Count == 0) return;

            int sitesHydrated = 0;
            int drivesHydrated = 0;

            foreach (var site in currentSites)
            {
                if (site == null || string.IsNullOrEmpty(site.SiteId)) continue;

                // Persisted entries are matched by SiteId; a site with no entry gets a fresh one
                // added to the context list.
                var persisted = context.UnasAutoIntegrate.FirstOrDefault(p => p != null && p.SiteId == site.SiteId);
                if (persisted == null)
                {
                    persisted = new PersistedUnasSite { SiteId = site.SiteId };
                    context.UnasAutoIntegrate.Add(persisted);
                }

                // Sites that already have persisted drives keep their saved choices and are not
                // counted as hydrated.
                if (persisted.Drives.Count > 0) continue;

                foreach (var drive in site.AllDriveEntries())
                {
                    if (drive == null || string.IsNullOrEmpty(drive.Id)) continue;
                    // A null PinnedLetter leaves the choice of letter to the mount service.
                    persisted.Drives.Add(new PersistedUnasDrive { DriveId = drive.Id, Enabled = true, PinnedLetter = null });
                    // The in-memory flag is set as well, so a mount pass right after this rebuild
                    // acts on the migrated value without a reload.
                    drive.PersistedEnabled = true;
                    drivesHydrated++;
                }

                sitesHydrated++;
            }

            // The flag is reset only in memory. This method does not call SaveData, so the change
            // lasts once the context is next saved.
            context.IsAutoSmbMount = false;

            if (sitesHydrated > 0)
                Logger.Info(Logger.UnasLogger, $"UpdateSmbInfo: migrated legacy IsAutoSmbMount=true into per-drive flags - sitesHydrated={sitesHydrated} drivesHydrated={drivesHydrated}", "[UNAS]");
        }


        /// <summary>
        /// An empty key is ignored, so a context without either id never wipes entries stored under
        /// the empty key.
        /// </summary>
        private void RemoveWorkspaceEntries(string workspaceSid)
        {
            if (string.IsNullOrEmpty(workspaceSid)) return;
            lock (_sitesLock)
            {
                var keys = _sites.Keys.Where(k => k.WorkspaceSid == workspaceSid).ToList();
                foreach (var key in keys)
                    _sites.Remove(key);
            }
        }

        /// <summary>
        /// Collect a snapshot's interface addresses into a fresh List. Returns an empty list
        /// when the snapshot or its interfaces are null.
        /// </summary>
        private static List<string> SnapshotIps(DriveSiteSnapshot snap)
        {
            // Same filtering as SiteIps, but tolerant of a null snapshot. It is used only to
            // compare IP sets before UpdateFrom.
            return snap?.Interfaces?
                .Where(i => !string.IsNullOrEmpty(i?.Address))
                .Select(i => i.Address)
                .ToList() ?? new List<string>();
        }

        /// <summary>
        /// Resolve the per-workspace cache key: DataContext.GlobalCred.StandardId when set,
        /// otherwise InviteData.Sid. Returns string.Empty when neither is available.
        /// </summary>
        private static string ResolveWorkspaceKey(DataContext context)
        {
            // Example: StandardId "S1" with invite Sid "I1" → "S1"; empty StandardId with Sid "I1"
            // → "I1". StandardId wins whenever it is non-empty.
            if (context == null) return string.Empty;

            var standardId = context.GlobalCred?.StandardId;
            if (!string.IsNullOrEmpty(standardId))
                return standardId;

            var inviteSid = context.InviteData?.Sid;
            if (!string.IsNullOrEmpty(inviteSid))
                return inviteSid;

            return string.Empty;
        }

        /// <summary>
        /// Returns true when the two IP lists differ as case-insensitive sets
        /// (order and duplicates are ignored).
        /// </summary>
        private static bool IsIpSetDifferent(List<string> a, List<string> b)
        {
            var setA = new HashSet<string>(a ?? (IEnumerable<string>)Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var setB = new HashSet<string>(b ?? (IEnumerable<string>)Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            return !setA.SetEquals(setB);
        }

        /// <summary>
        /// Sort interfaces descending by parsed numeric speed (the leading
        /// digit run of <c>MaxSpeed</c>, no unit normalization). Missing or
        /// unparseable MaxSpeed counts as 1.
        /// </summary>
        private static List<NetworkInterface> SortInterfacesBySpeed(List<NetworkInterface> interfaces)
        {
            // Null stays null, so UnasSite sees the same absence as the snapshot.
            if (interfaces == null)
                return null;

            // OrderByDescending is a stable sort, so interfaces with equal speed keep their
            // original order.
            return interfaces.OrderByDescending(ParseSpeed).ToList();
        }

        /// <summary>
        /// Only the first run of digits is used. Example: "2500 Mbps" → 2500, "10 Gbps" → 10, "100
        /// Mbps" → 100, "auto" → 1. A digit run too long for an int fails TryParse and also yields
        /// 1, as does any exception in the catch below.
        /// </summary>
        private static int ParseSpeed(NetworkInterface iface)
        {
            if (iface?.MaxSpeed == null)
                return 1;
            try
            {
                var match = System.Text.RegularExpressions.Regex.Match(iface.MaxSpeed, @"\d+");
                return int.TryParse(match.Value, out var speed) ? speed : 1;
            }
            catch
            {
                return 1;
            }
        }


        /// <summary>
        /// Reads the cached site map, not the credential, so it returns false until UpdateSmbInfo
        /// has filled the current workspace.
        /// </summary>
        public bool HasSmbResource() => CurrentWorkspaceSites().Any(s => s.HasAnyMountable());

        /// <summary>
        /// Checks the live global context.
        /// </summary>
        public bool HasUnasResource() => HasUnasResource(GlobalContext.Instance.CurrentContext);

        /// <summary>
        /// Counts any site, mountable or not, and fetches snapshots from the credential directly
        /// instead of reading the cached map.
        /// </summary>
        internal bool HasUnasResource(DataContext context)
        {
            if (context == null || context.CredUnavailable || context.GlobalCred == null)
                return false;

            return context.GlobalCred.FetchDriveSites(context.UserCred, context.InviteData).Count > 0;
        }

        /// <summary>
        /// Site-level toggle. It persists the flag through the store, mirrors it onto every
        /// in-memory drive entry, saves and notifies when a drive flag changed, and clears cached
        /// letters on disable. On enable it refreshes credentials and runs a full MountDrives pass
        /// over all sites unless this site is known to be unreachable.
        /// </summary>
        internal async Task SetSiteAutoIntegrateEnabled(string siteId, bool enabled)
        {
            // The snapshot is taken once and used both for logging and for the lookup.
            var sitesSnapshot = CurrentWorkspaceSites();
            Logger.Info(Logger.UnasLogger, $"SetSiteAutoIntegrateEnabled: enter siteId={siteId} enabled={enabled} contextNull={_context == null} sitesCount={sitesSnapshot.Count}", "[UNAS]");

            if (string.IsNullOrEmpty(siteId))
            {
                Logger.Warn(Logger.UnasLogger, "SetSiteAutoIntegrateEnabled: siteId is null/empty - aborting", "[UNAS]");
                return;
            }

            if (_context == null)
            {
                Logger.Warn(Logger.UnasLogger, $"SetSiteAutoIntegrateEnabled: _context is null - aborting (siteId={siteId})", "[UNAS]");
                return;
            }

            var site = sitesSnapshot.FirstOrDefault(s => s.SiteId == siteId);
            if (site == null)
            {
                var knownIds = string.Join(",", sitesSnapshot.Select(s => s?.SiteId ?? "<null>"));
                Logger.Warn(Logger.UnasLogger, $"SetSiteAutoIntegrateEnabled: site not found siteId={siteId}, known _sites=[{knownIds}]", "[UNAS]");
                return;
            }

            // The aggregate is read before and after the change. If it differs, the busy indicator
            // is shown around the mount that follows.
            var priorAggregate = site.AutoIntegrateEnabled;
            Logger.Info(Logger.UnasLogger, $"SetSiteAutoIntegrateEnabled: site found siteId={siteId} priorAggregate={priorAggregate} newFlag={enabled}", "[UNAS]");

            // The store is built over _context, the snapshot from the last rebuild, not over the
            // live global context.
            var store = new UnasAutoIntegrateStore(_context);
            store.SetSiteEnabled(siteId, enabled, site);

            // Mirror to in-memory drive entries (some may not have a persisted record yet).
            bool mirrorChanged = false;
            // Entries already at the target value are left alone, so setting the value a site
            // already has causes no save and no event.
            foreach (var drive in site.AllDriveEntries())
            {
                if (drive.PersistedEnabled != enabled)
                {
                    drive.PersistedEnabled = enabled;
                    mirrorChanged = true;
                }
            }

            var posteriorAggregate = site.AutoIntegrateEnabled;
            // Transition in the computed aggregate; drives the busy indicator below.
            bool transition = priorAggregate != posteriorAggregate;

            // Save and notify only when something actually changed.
            if (mirrorChanged)
            {
                // SaveData and the event run only when at least one in-memory drive flag changed.
                PlatformServices.GlobalContext?.SaveData();
                FireSiteAutoIntegrateChanged(siteId);
            }

            // When the toggle flipped off, drop the per-(workspace, site) letter cache so the
            // view's smb row resets to "off".
            if (!enabled && ClearLetterCacheForSite(_currentWorkspaceSid, siteId))
            {
                FireSiteMountsChanged(new HashSet<string>(StringComparer.Ordinal) { siteId });
            }

            if (enabled)
            {
                // Refresh the vault entry so the freshly-toggled-on site mounts with
                // the latest server-side credential.
                RefreshCredentialsForSites(new[] { site }, _currentWorkspaceSid, PlatformServices.CredentialVault);

                // Skip foreground MountDrives when the site is known to be unreachable.
                // The toggle value is already persisted; the next mount pass picks it up.
                if (site.IsLanReachable == false)
                {
                    Logger.Info(Logger.UnasLogger, $"SetSiteAutoIntegrateEnabled: skipping foreground MountDrives - site siteId={siteId} IsLanReachable=false (intent persisted; will mount on next refresh trigger)", "[UNAS]");
                    return;
                }

                Logger.Info(Logger.UnasLogger, $"SetSiteAutoIntegrateEnabled: scheduling MountDrives for siteId={siteId}", "[UNAS]");
                // Show the busy indicator and guarantee its clear.
                if (transition)
                {
                    site.IsMounting = true;
                    FireSiteMountingChanged(siteId, true);
                }
                try
                {
                    // Task.Run moves the pass off the calling thread, which would otherwise block
                    // in MountDrives' semaphore wait for up to SmbSemTimeoutMs. The pass's boolean
                    // result is not used.
                    await Task.Run(() => MountDrives());
                }
                finally
                {
                    if (transition)
                    {
                        site.IsMounting = false;
                        FireSiteMountingChanged(siteId, false);
                    }
                }
                Logger.Info(Logger.UnasLogger, $"SetSiteAutoIntegrateEnabled: MountDrives completed for siteId={siteId}", "[UNAS]");
            }
        }

        /// <summary>
        /// Toggle the Auto Integrate flag for a single drive within a site.
        /// </summary>
        internal async Task SetDriveAutoIntegrateEnabled(string siteId, string driveId, bool enabled)
        {
            if (string.IsNullOrEmpty(siteId))
            {
                Logger.Warn(Logger.UnasLogger, "SetDriveAutoIntegrateEnabled: siteId is null/empty - aborting", "[UNAS]");
                return;
            }
            if (string.IsNullOrEmpty(driveId))
            {
                Logger.Warn(Logger.UnasLogger, $"SetDriveAutoIntegrateEnabled: driveId is null/empty - aborting (siteId={siteId})", "[UNAS]");
                return;
            }
            if (_context == null)
            {
                Logger.Warn(Logger.UnasLogger, $"SetDriveAutoIntegrateEnabled: _context is null - aborting (siteId={siteId} driveId={driveId})", "[UNAS]");
                return;
            }

            var site = CurrentWorkspaceSites().FirstOrDefault(s => s.SiteId == siteId);
            if (site == null)
            {
                Logger.Warn(Logger.UnasLogger, $"SetDriveAutoIntegrateEnabled: site not found siteId={siteId} driveId={driveId}", "[UNAS]");
                return;
            }

            // The drive id is matched with ordinal equality across the personal and shared
            // entries.
            var drive = site.AllDriveEntries().FirstOrDefault(d => d != null && d.Id == driveId);
            if (drive == null)
            {
                Logger.Warn(Logger.UnasLogger, $"SetDriveAutoIntegrateEnabled: drive not found siteId={siteId} driveId={driveId}", "[UNAS]");
                return;
            }

            if (drive.PersistedEnabled == enabled)
            {
                Logger.Info(Logger.UnasLogger, $"SetDriveAutoIntegrateEnabled: same-value write siteId={siteId} driveId={driveId} flag={enabled} - no-op", "[UNAS]");
                return;
            }

            // priorAggregate is used only in the log line below.
            var priorAggregate = site.AutoIntegrateEnabled;

            var store = new UnasAutoIntegrateStore(_context);
            // The store and the in-memory flag are both updated before saving.
            // ProcessDriveForMount re-reads PersistedEnabled before each mount attempt, so a
            // disable made during a running pass can still stop it.
            store.SetDriveEnabled(siteId, driveId, enabled);
            drive.PersistedEnabled = enabled;

            PlatformServices.GlobalContext?.SaveData();

            var posteriorAggregate = site.AutoIntegrateEnabled;
            Logger.Info(Logger.UnasLogger, $"SetDriveAutoIntegrateEnabled: siteId={siteId} driveId={driveId} flag={enabled} priorAggregate={priorAggregate} newAggregate={posteriorAggregate}", "[UNAS]");

            FireSiteAutoIntegrateChanged(siteId);

            // When the drive toggle flipped off, clear its letter cache entry so the
            // view's smb row resets to "off".
            if (!enabled && ClearLetterCacheForDrive(_currentWorkspaceSid, siteId, driveId))
            {
                FireSiteMountsChanged(new HashSet<string>(StringComparer.Ordinal) { siteId });
            }

            if (enabled)
            {
                // Vault entries are refreshed for every enabled drive of the site, not only for
                // this one.
                RefreshCredentialsForSites(new[] { site }, _currentWorkspaceSid, PlatformServices.CredentialVault);
                if (site.IsLanReachable == false)
                {
                    Logger.Info(Logger.UnasLogger, $"SetDriveAutoIntegrateEnabled: skipping foreground MountDrives - site siteId={siteId} IsLanReachable=false (intent persisted; will mount on next refresh trigger)", "[UNAS]");
                    return;
                }
                Logger.Info(Logger.UnasLogger, $"SetDriveAutoIntegrateEnabled: scheduling MountDrives for siteId={siteId} driveId={driveId}", "[UNAS]");
                // Starts a pass over every site. Only drives with PersistedEnabled set are
                // attempted, and drives that are already mounted are skipped, so other drives keep
                // their state.
                await Task.Run(() => MountDrives());
            }
        }

        /// <summary>
        /// The delegate is copied to a local before the null check, so an unsubscribe between the
        /// check and the call cannot cause a null invoke. A throwing handler is logged and not
        /// passed on.
        /// </summary>
        private void FireSiteAutoIntegrateChanged(string siteId)
        {
            var handler = OnSiteAutoIntegrateChanged;
            if (handler == null)
                return;
            try
            {
                handler(siteId);
            }
            catch (Exception ex)
            {
                Logger.Error(Logger.UnasLogger, "OnSiteAutoIntegrateChanged handler threw for site=" + siteId + ": ", ex, "[UNAS]");
            }
        }

        /// <summary>
        /// Credential-based variant of the public HasSmbResource. It tests each fetched snapshot
        /// with HasMountableDrives instead of reading the cached site map.
        /// </summary>
        private bool HasSmbResource(DataContext context)
        {
            if (context == null)
                return false;
            if (context.CredUnavailable)
                return false;
            if (context.GlobalCred == null)
                return false;

            var snapshots = context.GlobalCred.FetchDriveSites(context.UserCred, context.InviteData);
            return snapshots.Any(s => HasMountableDrives(s));
        }

        /// <summary>
        /// A personal drive counts only when enabled and unlocked. A shared drive counts when
        /// unlocked, since shared entries carry no enabled flag here. Example: a disabled personal
        /// drive plus one unlocked shared drive → true.
        /// </summary>
        private static bool HasMountableDrives(DriveSiteSnapshot snap)
        {
            if (snap == null) return false;
            var personal = snap.PersonalDrive;
            if (personal != null && personal.Enabled && !personal.Locked)
                return true;
            var shared = snap.SharedDriveDetails;
            if (shared == null) return false;
            return shared.Any(d => d != null && !d.Locked);
        }

        /// <summary>
        /// Success and failure are reported separately, except that a full drive-letter table
        /// replaces the failure toast with the limit toast. OnSmbResult is raised as a fallback
        /// only when notification access is missing. Exceptions are logged, so a notification
        /// problem cannot fail the mount pass.
        /// </summary>
        private void ToastMountResult(List<string> successDrives, List<string> failDrives)
        {
            try
            {
                var notif = PlatformServices.Notifications;
                var hasNotice = notif?.HasNoticeAccess() ?? false;
                if (successDrives?.Count > 0)
                {
                    notif?.ShowUnasSmbSuccess(successDrives.Count);
                    if (!hasNotice)
                        OnSmbResult?.Invoke(true, successDrives);
                }
                if (HasSmbReachedLimit())
                {
                    notif?.ShowUnasSmbLimit();
                }
                else if (failDrives?.Count > 0)
                {
                    notif?.ShowUnasSmbFail(failDrives.Count);
                    if (!hasNotice)
                        OnSmbResult?.Invoke(false, failDrives);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(Logger.UnasLogger, $"toast mount result error: ", ex, "[UNAS]");
            }
        }

        /// <summary>
        /// Full mount pass over the current workspace that holds _smbSem throughout, LAN probes
        /// included. Returns false when the pass is skipped or throws. Otherwise it returns true
        /// when no drive was attempted or every attempt succeeded. Example: three drives attempted
        /// and one credential write fails → false; every drive already mounted → zero attempts →
        /// true.
        /// </summary>
        public async Task<bool> MountDrives()
        {
            var changedSiteIds = new HashSet<string>(StringComparer.Ordinal);
            var changedLanSiteIds = new HashSet<string>(StringComparer.Ordinal);

            if (!_smbSem.WaitOne(SmbSemTimeoutMs))
            {
                Logger.Error(Logger.UnasLogger, $"MountDrives: _smbSem acquire timed out after {SmbSemTimeoutMs}ms - skipping pass", "[UNAS]");
                return false;
            }

            try
            {
                var currentSites = CurrentWorkspaceSites();
                Logger.Info(Logger.UnasLogger, $"MountDrives: enter, currentSitesCount={currentSites.Count}", "[UNAS]");

                // The letter-limit check comes before the site-count check, so a full letter table
                // returns false even when there are no sites.
                if (HasSmbReachedLimit())
                {
                    Logger.Warn(Logger.UnasLogger, "MountDrives: aborting - 26-letter limit reached", "[UNAS]");
                    return false;
                }

                if (currentSites.Count == 0)
                {
                    Logger.Info(Logger.UnasLogger, "MountDrives: no sites known - nothing to mount", "[UNAS]");
                    return true;
                }

                // One snapshot of _context serves every probe and key in this pass.
                var context = _context;
                var mountService = PlatformServices.MountService;
                var vault = PlatformServices.CredentialVault;
                if (mountService == null || vault == null)
                {
                    Logger.Error(Logger.UnasLogger, "MountDrives: aborting - MountService or CredentialVault not registered", "[UNAS]");
                    return false;
                }

                // When the mount mechanism is unavailable, the toast is shown once per instance
                // and only if some site has Auto Integrate on, so users who never turned it on are
                // not notified.
                if (mountService.TryGetUnavailableReason(out var buildReason))
                {
                    Logger.Warn(Logger.UnasLogger, $"MountDrives: aborting - mount mechanism unavailable: {buildReason}", "[UNAS]");
                    if (!_dependencyUnavailableToastShown)
                    {
                        var anyAutoIntegrateOn = currentSites.Any(s => s != null && s.AutoIntegrateEnabled);
                        if (anyAutoIntegrateOn)
                        {
                            _dependencyUnavailableToastShown = true;
                            PlatformServices.Notifications?.ShowUnasDependencyMissing(buildReason ?? string.Empty);
                        }
                    }
                    return false;
                }

                // The same list instance goes to every worker. HealDuplicateManagedMounts removes
                // entries from it before the workers start, and the workers read it as this pass's
                // view of what is mounted.
                var mountedUncs = mountService.GetMountedUncs();
                if (mountedUncs == null)
                {
                    Logger.Warn(Logger.UnasLogger, "MountDrives: could not determine currently-mounted drives (listing failed/timed out) - skipping pass to avoid duplicate mounts", "[UNAS]");
                    return false;
                }

                var workspaceSid = ResolveWorkspaceKey(context);

                Logger.Info(Logger.UnasLogger, $"MountDrives: workspaceSid={workspaceSid}, currently mounted UNCs=[{string.Join(",", mountedUncs)}]", "[UNAS]");

                // Heal duplicate managed sessions first: one managed \\<ip>\<share> UNC
                // mounted in more than one slot gets reduced to a single slot.
                HealDuplicateManagedMounts(currentSites, mountedUncs, mountService, changedSiteIds);

                // Results are gathered per share name for the toast and summary log.
                var successDrives = new List<string>();
                var failDrives = new List<string>();
                int attemptedMountCount = 0;
                // An int rather than a bool so parallel workers can clear it with Interlocked. 1
                // means no attempt has failed so far.
                int allMountAttemptsSucceededInt = 1;

                // Guards the shared HashSets and Lists, which are not thread-safe, across all site
                // and drive workers.
                var stateLock = new object();

                // Sites run in parallel so a slow or unreachable site doesn't hold up the rest.
                {
                    // All site tasks start at once. A failure inside one site is recorded per
                    // drive and does not cancel the other sites.
                    var siteTasks = new List<Task>(currentSites.Count);
                    foreach (var site in currentSites)
                    {
                        siteTasks.Add(ProcessSiteForMountAsync(
                            site, workspaceSid, context, mountService, vault,
                            mountedUncs, changedSiteIds, changedLanSiteIds,
                            successDrives, failDrives, stateLock,
                            onAttempted: () => Interlocked.Increment(ref attemptedMountCount),
                            onAttemptFailed: () => Interlocked.Exchange(ref allMountAttemptsSucceededInt, 0)));
                    }
                    await Task.WhenAll(siteTasks);
                }

                // CompareExchange with equal value and comparand is an atomic read of the flag.
                // Zero attempts means nothing needed doing, which counts as success.
                var attemptedAll = attemptedMountCount == 0
                                   || Interlocked.CompareExchange(ref allMountAttemptsSucceededInt, 1, 1) == 1;

                Logger.Info(Logger.UnasLogger, $"MountDrives: summary attempted={attemptedMountCount} success={successDrives.Count} fail={failDrives.Count} successDrives=[{string.Join(",", successDrives)}] failDrives=[{string.Join(",", failDrives)}]", "[UNAS]");

                // Toasts are sent while _smbSem is still held.
                ToastMountResult(successDrives, failDrives);

                return attemptedAll;
            }
            catch (Exception ex)
            {
                Logger.Error(Logger.UnasLogger, $"MountDrives: mounting drives error: ", ex, "[UNAS]");
                return false;
            }
            finally
            {
                // Events fire after the release, so handlers run without _smbSem and can start
                // another guarded operation. They also fire for changes gathered before an early
                // return or an exception.
                _smbSem.Release();
                FireSiteMountsChanged(changedSiteIds);
                FireSiteLanReachabilityChanged(changedLanSiteIds);
            }
        }

        /// <summary>
        /// Heal duplicate managed sessions. A duplicate is a managed (\\&lt;ip&gt;\&lt;share&gt;)
        /// UNC of an auto-integrated site that appears more than once in the mounted list; all
        /// slots but the alphabetically first letter are unmounted, so the UNC stays mounted.
        /// </summary>
        private static void HealDuplicateManagedMounts(List<UnasSite> sites, List<string> mountedUncs,
            IDriveMountService mountService, HashSet<string> changedSiteIds)
        {
            // Maps every UNC this class would mount, each site IP combined with each drive share
            // of an auto-integrated site, to its site id. Example: a site with Ips [a, b] and
            // shares [home, team] gives four entries.
            var managed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var site in sites)
            {
                if (site?.Ips == null || string.IsNullOrEmpty(site.SiteId) || !site.AutoIntegrateEnabled)
                    continue;
                foreach (var drive in site.AllDriveEntries())
                {
                    if (drive == null || string.IsNullOrEmpty(drive.ShareName))
                        continue;
                    foreach (var ip in site.Ips)
                    {
                        if (!string.IsNullOrEmpty(ip))
                            managed["\\\\" + ip + "\\" + drive.ShareName] = site.SiteId;
                    }
                }
            }
            if (managed.Count == 0)
                return;

            // Counts how often each managed UNC appears in the mounted list. Unmanaged entries are
            // ignored.
            var uncCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var unc in mountedUncs)
            {
                if (unc != null && managed.ContainsKey(unc))
                {
                    uncCounts.TryGetValue(unc, out var c);
                    uncCounts[unc] = c + 1;
                }
            }

            // Heal any managed share mounted in more than one slot. Each extra slot only gets an
            // unmount attempt, so the kept session stays and the UNC stays mounted.
            var duplicateUncs = uncCounts.Where(kv => kv.Value > 1).Select(kv => kv.Key)
                                         .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (duplicateUncs.Count == 0)
                return;

            Logger.Warn(Logger.UnasLogger, $"MountDrives: detected duplicate mounts for {duplicateUncs.Count} managed share(s) [{string.Join(",", duplicateUncs)}] - healing to one slot each", "[UNAS]");

            // GetMountedUncs gives only UNCs, so the full listing is needed to learn which letters
            // hold each duplicate.
            var mounted = mountService.GetAllMounted();
            if (mounted == null || mounted.Count == 0)
            {
                Logger.Warn(Logger.UnasLogger, "MountDrives: dedup skipped - could not enumerate mounted slots", "[UNAS]");
                return;
            }

            var letterByUnc = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in mounted)
            {
                // Only slots whose UNC is a known duplicate are collected.
                if (m == null
                    || string.IsNullOrEmpty(m.Letter)
                    || string.IsNullOrEmpty(m.NetworkDriveName)
                    || !duplicateUncs.Contains(m.NetworkDriveName))
                    continue;
                if (!letterByUnc.TryGetValue(m.NetworkDriveName, out var letters))
                    letterByUnc[m.NetworkDriveName] = letters = new List<string>();
                letters.Add(m.Letter);
            }

            foreach (var kv in letterByUnc)
            {
                var unc = kv.Key;
                var letters = kv.Value;
                if (letters.Count <= 1)
                    continue;

                // Sorting makes the kept slot predictable. Example: a UNC mounted at Z and E → E
                // is kept and Z is unmounted.
                letters.Sort(StringComparer.OrdinalIgnoreCase);
                var keep = letters[0];
                for (int i = 1; i < letters.Count; i++)
                {
                    var extra = letters[i];
                    try
                    {
                        if (mountService.Unmount(extra))
                        {
                            // One occurrence is removed per successful unmount, so once every
                            // extra slot is gone the list holds the UNC once.
                            mountedUncs.Remove(unc);
                            Logger.Info(Logger.UnasLogger, $"MountDrives: dedup unmounted extra slot={extra} for {unc} (kept {keep})", "[UNAS]");
                        }
                        else
                        {
                            Logger.Warn(Logger.UnasLogger, $"MountDrives: dedup unmount FAILED slot={extra} for {unc} (kept {keep}) - will retry next pass", "[UNAS]");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(Logger.UnasLogger, $"MountDrives: dedup unmount failed slot={extra} for {unc}: ", ex, "[UNAS]");
                    }
                }

                // The site is marked changed whenever duplicates were handled for it, whether or
                // not every unmount succeeded.
                if (managed.TryGetValue(unc, out var siteId) && !string.IsNullOrEmpty(siteId))
                    changedSiteIds.Add(siteId);
            }
        }

        /// <summary>
        /// Per-site worker for MountDrives, run in parallel across sites.
        ///
        /// The shared collections (changedLanSiteIds / changedSiteIds / success+fail lists) are
        /// only written under <paramref name="stateLock"/>. Probe and drive work runs with no
        /// lock held so one site's probe can't block another site's mount.
        /// </summary>
        private async Task ProcessSiteForMountAsync(UnasSite site, string workspaceSid, DataContext snapshot,
            IDriveMountService mountService, ICredentialVault vault, List<string> mountedUncs,
            HashSet<string> changedSiteIds, HashSet<string> changedLanSiteIds,
            List<string> successDrives, List<string> failDrives, object stateLock,
            Action onAttempted, Action onAttemptFailed)
        {
            // Gates run cheapest first: the toggle, then drive availability, then the expected
            // sid, and only then the network probe.
            if (!site.AutoIntegrateEnabled)
            {
                Logger.Info(Logger.UnasLogger, $"MountDrives: skipping site siteId={site.SiteId} - AutoIntegrateEnabled=false", "[UNAS]");
                return;
            }

            if (!site.HasAnyMountable())
            {
                Logger.Info(Logger.UnasLogger, $"MountDrives: skipping site siteId={site.SiteId} - no mountable drives (personal-enabled-unlocked or shared-unlocked)", "[UNAS]");
                return;
            }

            if (string.IsNullOrEmpty(site.ExpectedSid))
            {
                Logger.Warn(Logger.UnasLogger, $"MountDrives: skipping site siteId={site.SiteId} - no expectedSid from consoles[] join", "[UNAS]");
                return;
            }

            Logger.Info(Logger.UnasLogger, $"MountDrives: probing site siteId={site.SiteId} expectedSid={site.ExpectedSid} ips=[{string.Join(",", site.Ips ?? new List<string>())}]", "[UNAS]");

            // The probe runs inside this site's task while MountDrives holds _smbSem, so other
            // semaphore users wait for all site probes to finish.
            var reachableIps = await ProbeSiteLanIps(site, snapshot);

            Logger.Info(Logger.UnasLogger, $"MountDrives: site siteId={site.SiteId} reachable IPs=[{string.Join(",", reachableIps)}]", "[UNAS]");

            // UpdateLanReachable writes to changedLanSiteIds, a HashSet shared by every site task,
            // so the call is made under stateLock.
            lock (stateLock)
            {
                UpdateLanReachable(workspaceSid, site, reachableIps.Count > 0, changedLanSiteIds);
            }

            if (reachableIps.Count == 0)
            {
                Logger.Warn(Logger.UnasLogger, $"MountDrives: site siteId={site.SiteId} - no reachable IPs (LAN check failed for all), skipping", "[UNAS]");
                return;
            }

            // The vault comment ties every credential written in this pass to the workspace and
            // site, in the form "MELRAVAN:ws=<workspaceSid>:unas=<siteId>", so the entries can be
            // grouped by owner later.
            var comment = "MELRAVAN:ws=" + workspaceSid + ":unas=" + site.SiteId;
            // Set to 1 by any drive worker that mounted. It is read after all drive tasks finish
            // to decide whether stale-IP cleanup runs.
            int siteHadAnyNewMountInt = 0;

            // Drives within a site run in parallel; each drive picks its own drive letter
            // inside ProcessDriveForMount. Shared collections are mutated only under stateLock.
            var driveTasks = new List<Task>();
            // MountableDrives is not filtered on the per-drive toggle; ProcessDriveForMount checks
            // PersistedEnabled itself.
            foreach (var localDrive in site.MountableDrives())
            {
                // Task.Run puts each drive's blocking mount calls on the thread pool, so the
                // drives of a site mount at the same time.
                driveTasks.Add(Task.Run(() => ProcessDriveForMount(
                    site, localDrive, reachableIps, comment, workspaceSid, snapshot, mountService, vault,
                    mountedUncs, changedSiteIds, successDrives, failDrives, stateLock,
                    onAttempted, onAttemptFailed,
                    markSiteHadAnyNewMount: () => Interlocked.Exchange(ref siteHadAnyNewMountInt, 1))));
            }

            await Task.WhenAll(driveTasks);

            // After any successful mount on this site, drop stale \\<oldip>\<share> mounts and
            // vault entries whose IP is no longer in the site's IP set, then clear PreviousIps.
            if (Interlocked.CompareExchange(ref siteHadAnyNewMountInt, 1, 1) == 1 && site.PreviousIps != null && site.PreviousIps.Count > 0)
            {
                var newIpSet = new HashSet<string>(site.Ips ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
                var staleIps = site.PreviousIps
                    .Where(ip => !string.IsNullOrEmpty(ip) && !newIpSet.Contains(ip))
                    .ToList();
                if (staleIps.Count > 0)
                {
                    Logger.Info(Logger.UnasLogger, $"MountDrives: post-mount cleanup site={site.SiteId} staleIps=[{string.Join(",", staleIps)}]", "[UNAS]");
                    CleanupStaleSiteUncs(site, staleIps, mountService, vault, mountedUncs);
                }
                // Cleared even when no IP turned out stale, so the first successful mount after an
                // IP change uses up the pin.
                site.PreviousIps = null;
            }
        }

        /// <summary>
        /// Per-(site, drive) worker for MountDrives. Writes the vault entry for the reachable
        /// IPs, picks a drive letter and mounts the per-drive share path.
        /// </summary>
        private void ProcessDriveForMount(UnasSite site, IMountableDrive drive, List<string> reachableIps,
            string comment, string workspaceSid, DataContext snapshot,
            IDriveMountService mountService, ICredentialVault vault, List<string> mountedUncs,
            HashSet<string> changedSiteIds, List<string> successDrives, List<string> failDrives,
            object stateLock, Action onAttempted, Action onAttemptFailed, Action markSiteHadAnyNewMount)
        {
            // Per drive: skip an empty share or a disabled toggle, reuse an existing mount when
            // one is present, and otherwise write credentials and try each reachable IP in turn
            // until one mounts.
            if (string.IsNullOrEmpty(drive.ShareName))
            {
                Logger.Warn(Logger.UnasLogger, $"MountDrives: site siteId={site.SiteId} - drive id={drive.Id} has empty ShareName, skipping", "[UNAS]");
                return;
            }

            if (!drive.PersistedEnabled)
            {
                Logger.Info(Logger.UnasLogger, $"MountDrives: site siteId={site.SiteId} drive={drive.ShareName} (id={drive.Id}) PersistedEnabled=false, skipping", "[UNAS]");
                return;
            }

            // A mount at any reachable IP counts, compared case-insensitively against the full
            // UNC.
            bool alreadyMounted = reachableIps.Any(ip =>
                mountedUncs.Any(u => string.Equals(u, @"\\" + ip + @"\" + drive.ShareName, StringComparison.OrdinalIgnoreCase))
            );
            if (alreadyMounted)
            {
                Logger.Info(Logger.UnasLogger, $"MountDrives: site siteId={site.SiteId} drive={drive.ShareName} already mounted, skipping", "[UNAS]");
                // The first letter found among reachable IPs goes into the cache, and the site is
                // marked changed only when the cached letter differs. Already-mounted drives are
                // not counted as attempts.
                foreach (var ip in reachableIps)
                {
                    var letter = mountService.GetMountedLetter(ip, drive.ShareName);
                    if (!string.IsNullOrEmpty(letter))
                    {
                        bool needUpdate;
                        lock (_letterCacheLock)
                        {
                            _letterCache.TryGetValue((workspaceSid, site.SiteId, drive.Id), out var current);
                            needUpdate = !string.Equals(current, letter, StringComparison.OrdinalIgnoreCase);
                            if (needUpdate)
                                _letterCache[(workspaceSid, site.SiteId, drive.Id)] = letter;
                        }

                        if (needUpdate)
                        {
                            lock (stateLock)
                            {
                                changedSiteIds.Add(site.SiteId);
                            }
                        }
                        break;
                    }
                }
                return;
            }

            Logger.Info(Logger.UnasLogger, $"MountDrives: attempting drive site={site.SiteId} share={drive.ShareName} (id={drive.Id})", "[UNAS]");

            // Counted before the credential write, so a failed write still makes the pass report
            // false.
            onAttempted();

            // Credentials are written for every reachable IP before any mount, since the mount may
            // go to any of them.
            bool credWriteOk = EnsureCredentialsForSiteDrive(vault, site, drive.ShareName, reachableIps, comment);
            if (!credWriteOk)
            {
                Logger.Error(Logger.UnasLogger, $"MountDrives: cred write failed for site={site.SiteId} share={drive.ShareName} - skipping mount", "[UNAS]");
                lock (stateLock) { failDrives.Add(drive.ShareName); }
                onAttemptFailed();
                return;
            }

            string driveLetter = null;
            bool anySuccess = false;
            string mountError = null;
            foreach (var ip in reachableIps)
            {
                // The per-drive flag could have flipped off while we were probing or
                // writing credentials. Honor the latest intent.
                if (!drive.PersistedEnabled)
                {
                    Logger.Info(Logger.UnasLogger, $"MountDrives: drive site={site.SiteId} share={drive.ShareName} - intent toggled OFF in post-probe / pre-mount window, skipping mount attempt", "[UNAS]");
                    break;
                }

                // The letter is picked lazily and picked again after each failed IP, because
                // driveLetter is reset to null at the end of a failed iteration.
                if (driveLetter == null)
                {
                    driveLetter = mountService.GetUsableDriveLetter(site.SiteName, drive.ShareName);
                    // No letter means the table is full, so the drive fails at once without trying
                    // further IPs.
                    if (string.IsNullOrEmpty(driveLetter))
                    {
                        Logger.Warn(Logger.UnasLogger, $"MountDrives: no usable drive letter available for site={site.SiteId} share={drive.ShareName} - 26-letter limit reached", "[UNAS]");
                        lock (stateLock) { failDrives.Add(drive.ShareName); }
                        onAttemptFailed();
                        return;
                    }
                    Logger.Info(Logger.UnasLogger, $"MountDrives: assigned letter={driveLetter} for site={site.SiteId} share={drive.ShareName}", "[UNAS]");
                }
                // Only the last IP's error text is kept for the failure log.
                var mounted = mountService.Mount(driveLetter, ip, drive.ShareName, out var netUseErr);
                Logger.Info(Logger.UnasLogger, $"MountDrives: net use attempt letter={driveLetter} \\\\{ip}\\{drive.ShareName} site={site.SiteId} mounted={mounted} err='{netUseErr?.Trim()}'", "[UNAS]");
                mountError = netUseErr?.Trim();
                if (mounted)
                {
                    anySuccess = true;
                    break;
                }
                driveLetter = null;
            }

            // If the loop stopped because the toggle went off, anySuccess is false and the drive
            // is reported as failed.
            if (anySuccess)
            {
                Logger.Info(Logger.UnasLogger, $"MountDrives: drive mounted site={site.SiteId} share={drive.ShareName} letter={driveLetter}", "[UNAS]");
                lock (stateLock)
                {
                    successDrives.Add(drive.ShareName);
                    changedSiteIds.Add(site.SiteId);
                }
                markSiteHadAnyNewMount();
                // The cache write happens after the stateLock section and uses its own lock.
                SetLetterCacheForDrive(workspaceSid, site.SiteId, drive.Id, driveLetter);
            }
            else
            {
                Logger.Error(Logger.UnasLogger, $"MountDrives: drive FAILED to mount site={site.SiteId} share={drive.ShareName} (all reachable IPs failed) lastErr='{mountError}'", "[UNAS]");
                lock (stateLock) { failDrives.Add(drive.ShareName); }
                onAttemptFailed();
            }
        }

        /// <summary>
        /// Callers serialize access to changedLanSiteIds: the refresh methods hold _smbSem and the
        /// mount workers hold stateLock. Sites without any usable IP are never written.
        /// </summary>
        private void UpdateLanReachable(string probeWorkspaceSid, UnasSite site, bool reachable, HashSet<string> changedLanSiteIds)
        {
            if (site == null) return;
            if (site.Ips == null || !site.Ips.Any(ip => !string.IsNullOrEmpty(ip)))
                return;

            // Re-look-up by (workspace, siteId) rather than mutate the caller's reference: a
            // concurrent UpdateSmbInfo can replace the _sites entry while the probe runs.
            // Writes for a site that is no longer known are dropped.
            if (!TryGetSite(probeWorkspaceSid, site.SiteId, out var live) || live == null)
                return;

            // The value is written even for a workspace that is no longer current, so that
            // workspace's entry is right if it becomes current again. Example: old null, reachable
            // true, same workspace → reported; old true, reachable true → not reported.
            bool? old = live.IsLanReachable;
            live.IsLanReachable = reachable;
            // Report the change only when the probe's workspace is still the current one.
            if (old == reachable || !string.Equals(probeWorkspaceSid, _currentWorkspaceSid, StringComparison.Ordinal))
                return;
            changedLanSiteIds.Add(live.SiteId);
        }

        /// <summary>
        /// One handler call per changed site; a throwing handler is logged and the loop goes on to
        /// the next site.
        /// </summary>
        private void FireSiteLanReachabilityChanged(HashSet<string> changedLanSiteIds)
        {
            if (changedLanSiteIds == null || changedLanSiteIds.Count == 0)
                return;
            var handler = OnSiteLanReachabilityChanged;
            if (handler == null)
                return;
            foreach (var siteId in changedLanSiteIds)
            {
                try
                {
                    handler(siteId);
                }
                catch (Exception ex)
                {
                    Logger.Error(Logger.UnasLogger, $"OnSiteLanReachabilityChanged handler threw for site={siteId}: ", ex, "[UNAS]");
                }
            }
        }

        /// <summary>
        /// Same local-copy and catch pattern as the other event helpers, carrying the busy flag.
        /// </summary>
        private void FireSiteMountingChanged(string siteId, bool isMounting)
        {
            var handler = OnSiteMountingChanged;
            if (handler == null)
                return;
            try
            {
                handler(siteId, isMounting);
            }
            catch (Exception ex)
            {
                Logger.Error(Logger.UnasLogger, $"OnSiteMountingChanged handler threw for site={siteId} isMounting={isMounting}: ", ex, "[UNAS]");
            }
        }

        /// <summary>
        /// One event per site id; a HashSet gives no defined order for them.
        /// </summary>
        private void FireSiteMountsChanged(HashSet<string> changedSiteIds)
        {
            if (changedSiteIds == null || changedSiteIds.Count == 0)
                return;

            var handler = OnSiteMountsChanged;
            if (handler == null)
                return;

            foreach (var siteId in changedSiteIds)
            {
                try
                {
                    handler(siteId);
                }
                catch (Exception ex)
                {
                    Logger.Error(Logger.UnasLogger, $"OnSiteMountsChanged handler threw for site={siteId}: ", ex, "[UNAS]");
                }
            }
        }

        /// <summary>
        /// Per-drive mount-letter lookup in the current workspace. Returns null when the
        /// (site, drive) is not currently mounted or the per-drive toggle is off.
        /// </summary>
        public string GetMountedLetter(string siteId, string driveId)
        {
            // Empty ids, or an unset workspace, return null before any lookup.
            if (string.IsNullOrEmpty(siteId) || string.IsNullOrEmpty(driveId))
                return null;

            var workspaceSid = _currentWorkspaceSid;
            if (string.IsNullOrEmpty(workspaceSid))
                return null;

            // The toggle check comes first, so a drive that is turned off reads as unmounted even
            // while its cache entry remains.
            if (!IsDrivePersistedEnabled(workspaceSid, siteId, driveId))
                return null;

            lock (_letterCacheLock)
            {
                return _letterCache.TryGetValue((workspaceSid, siteId, driveId), out var letter) ? letter : null;
            }
        }

        /// <summary>
        /// False when the site or the drive is unknown in that workspace.
        /// </summary>
        private bool IsDrivePersistedEnabled(string workspaceSid, string siteId, string driveId)
        {
            if (!TryGetSite(workspaceSid, siteId, out var site)
                || site == null)
                return false;

            var drive = site.AllDriveEntries().FirstOrDefault(d => d != null && d.Id == driveId);
            return drive != null && drive.PersistedEnabled;
        }

        /// <summary>
        /// Resync the per-drive letter cache from actual OS mount state on a background thread.
        /// The cache is in-memory only, so this walks every known drive once, matches it against
        /// the mounted drives and adds, updates or removes cache entries accordingly.
        /// Idempotent against duplicate invocations.
        /// </summary>
        public Task SeedMountLetterCacheAsync()
        {
            // Returns the Task so callers may await it. SeedMountLetterCache catches its own
            // errors, so the task completes normally.
            return Task.Run(() => SeedMountLetterCache());
        }

        /// <summary>
        /// Runs without _smbSem and takes only _letterCacheLock, which it holds for the whole walk
        /// so GetMountedLetter sees a consistent cache.
        /// </summary>
        private void SeedMountLetterCache()
        {
            // Track sites whose cache state actually changed so the view
            // sees OnSiteMountsChanged and repaints.
            var changedSiteIds = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                string workspaceSid = _currentWorkspaceSid;

                if (string.IsNullOrEmpty(workspaceSid))
                    return;

                // A missing mount service or a null listing becomes an empty list, which removes
                // every cached letter for current-workspace drives.
                var mounted = PlatformServices.MountService?.GetAllMounted() ?? new List<UnasSmbData>();
                var allSites = CurrentWorkspaceSites();
                if (allSites.Count == 0)
                    return;

                lock (_letterCacheLock)
                {
                    foreach (var site in allSites)
                    {
                        // Sites without an Ips list are skipped entirely, so their cache entries
                        // stay as they were.
                        if (site == null || string.IsNullOrEmpty(site.SiteId) || site.Ips == null)
                            continue;
                        foreach (var drive in site.AllDriveEntries())
                        {
                            if (drive == null || string.IsNullOrEmpty(drive.Id) || string.IsNullOrEmpty(drive.ShareName))
                                continue;

                            string foundLetter = null;
                            // The first IP with a mounted UNC wins, following the site's IP order.
                            foreach (var ip in site.Ips)
                            {
                                if (string.IsNullOrEmpty(ip))
                                    continue;
                                var unc = @"\\" + ip + @"\" + drive.ShareName;
                                var match = mounted.Find(d => d != null
                                    && string.Equals(d.NetworkDriveName, unc, StringComparison.OrdinalIgnoreCase));
                                if (match != null && !string.IsNullOrEmpty(match.Letter))
                                {
                                    foundLetter = match.Letter;
                                    break;
                                }
                            }

                            var key = (workspaceSid, site.SiteId, drive.Id);
                            // Three outcomes: found and different → set and report; found and
                            // equal → no change; not found but cached → removed and reported.
                            _letterCache.TryGetValue(key, out var priorLetter);
                            if (foundLetter != null)
                            {
                                if (!string.Equals(priorLetter, foundLetter, StringComparison.OrdinalIgnoreCase))
                                {
                                    _letterCache[key] = foundLetter;
                                    changedSiteIds.Add(site.SiteId);
                                }
                            }
                            else if (priorLetter != null)
                            {
                                _letterCache.Remove(key);
                                changedSiteIds.Add(site.SiteId);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(Logger.UnasLogger, "SeedMountLetterCache: error: ", ex, "[UNAS]");
            }
            finally
            {
                FireSiteMountsChanged(changedSiteIds);
            }
        }

        /// <summary>
        /// Per-drive cache clear. Drops only the (workspaceSid, siteId, driveId) entry so other
        /// workspaces and other drives in the same site keep their cached letters. Returns true
        /// when an entry was removed.
        /// </summary>
        private bool ClearLetterCacheForDrive(string workspaceSid, string siteId, string driveId)
        {
            // An empty workspace key returns false and removes nothing.
            if (string.IsNullOrEmpty(workspaceSid))
                return false;
            lock (_letterCacheLock)
            {
                return _letterCache.Remove((workspaceSid, siteId, driveId));
            }
        }

        /// <summary>
        /// Per-(workspace, site) letter cache clear. Returns true when at least one
        /// entry was removed so callers can fire OnSiteMountsChanged.
        /// </summary>
        private bool ClearLetterCacheForSite(string workspaceSid, string siteId)
        {
            if (string.IsNullOrEmpty(workspaceSid))
                return false;
            lock (_letterCacheLock)
            {
                // Removes every drive entry of the site in that workspace; other workspaces keep
                // theirs.
                var keysToRemove = _letterCache.Keys
                    .Where(k => string.Equals(k.WorkspaceSid, workspaceSid, StringComparison.Ordinal)
                             && string.Equals(k.SiteId, siteId, StringComparison.Ordinal))
                    .ToList();
                foreach (var k in keysToRemove)
                    _letterCache.Remove(k);
                return keysToRemove.Count > 0;
            }
        }

        /// <summary>
        /// Overwrites any existing entry; an empty workspace key writes nothing.
        /// </summary>
        private void SetLetterCacheForDrive(string workspaceSid, string siteId, string driveId, string letter)
        {
            if (string.IsNullOrEmpty(workspaceSid))
                return;
            lock (_letterCacheLock)
            {
                _letterCache[(workspaceSid, siteId, driveId)] = letter;
            }
        }

        /// <summary>
        /// Refresh cred-vault entries for the given sites so stored credentials stay fresh
        /// even though mounted state hasn't changed.
        /// </summary>
        private void RefreshCredentialsForSites(IEnumerable<UnasSite> sites, string workspaceSid, ICredentialVault vault)
        {
            // Writes are best effort: a failed or throwing write is logged and the loop moves on.
            // Sites missing either the SMB user or the password are skipped, and each target has
            // the form <ip>\<share>.
            if (sites == null || vault == null) return;

            foreach (var site in sites)
            {
                if (site == null || site.Ips == null || site.Ips.Count == 0)
                    continue;

                var siteSmbUser = site.SmbUser;
                var siteSmbPassword = site.SmbPassword;
                if (string.IsNullOrEmpty(siteSmbUser) || string.IsNullOrEmpty(siteSmbPassword))
                    continue;

                // The comment comes from UnasSmbData.BuildVaultComment, while the mount pass
                // builds its comment inline.
                var comment = UnasSmbData.BuildVaultComment(workspaceSid, site.SiteId);

                foreach (var drive in site.MountableDrives())
                {
                    if (drive == null || !drive.PersistedEnabled || string.IsNullOrEmpty(drive.ShareName))
                        continue;

                    // Every site IP is written, not only reachable ones, since no probe runs here.
                    foreach (var ip in site.Ips)
                    {
                        if (string.IsNullOrEmpty(ip))
                            continue;

                        var target = ip + "\\" + drive.ShareName;
                        try
                        {
                            if (vault.Write(target, siteSmbUser, siteSmbPassword, comment))
                            {
                                Logger.Info(Logger.UnasLogger, $"RefreshCredentialsForSites: cred refreshed target='{target}' siteId={site.SiteId} smbUserPresent={!string.IsNullOrEmpty(siteSmbUser)} smbPasswordPresent={!string.IsNullOrEmpty(siteSmbPassword)}", "[UNAS]");
                            }
                            else
                            {
                                Logger.Error(Logger.UnasLogger, $"RefreshCredentialsForSites: cred refresh FAILED target='{target}' siteId={site.SiteId} smbUserPresent={!string.IsNullOrEmpty(siteSmbUser)} smbPasswordPresent={!string.IsNullOrEmpty(siteSmbPassword)}", "[UNAS]");
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(Logger.UnasLogger, $"RefreshCredentialsForSites: cred refresh threw target='{target}' siteId={site.SiteId}: ", ex, "[UNAS]");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Per-(site, drive) cred write, one vault target per reachable IP with a shared comment.
        /// Before each write the prior entry's username is read so the log line distinguishes
        /// added / refreshed / replaced entries.
        /// </summary>
        private bool EnsureCredentialsForSiteDrive(ICredentialVault vault, UnasSite site, string driveName,
            List<string> reachableIps, string comment)
        {
            // Stops at the first failed write and returns false. Entries already written for
            // earlier IPs stay in the vault.
            foreach (var ip in reachableIps)
            {
                var target = ip + "\\" + driveName;
                bool priorExisted;
                string priorUser;
                // The prior username is read before the write only to classify the outcome for the
                // log.
                priorExisted = vault.TryReadStoredUsername(target, out priorUser);
                if (!vault.Write(target, site.SmbUser, site.SmbPassword, comment))
                {
                    Logger.Error(Logger.UnasLogger, $"EnsureCredentialsForSiteDrive: cred write failed target={target}", "[UNAS]");
                    return false;
                }
                var outcome = ClassifyCredOutcome(priorExisted, priorUser, site.SmbUser);
                Logger.Info(Logger.UnasLogger, $"EnsureCredentialsForSiteDrive: cred {outcome} target='{target}' siteId={site.SiteId} smbUserPresent={!string.IsNullOrEmpty(site.SmbUser)} smbPasswordPresent={!string.IsNullOrEmpty(site.SmbPassword)}", "[UNAS]");
            }
            return true;
        }

        /// <summary>
        /// Outcome labels returned by ClassifyCredOutcome for the credential log lines.
        /// </summary>
        internal const string CredOutcomeAdded      = "added";
        internal const string CredOutcomeRefreshed  = "refreshed";
        internal const string CredOutcomeReplaced   = "replaced";

        /// <summary>
        /// Classify a vault.Write outcome for the diagnostic log line.
        /// <para>added   : priorExisted is false - fresh entry.</para>
        /// <para>refreshed : priorUser is case-insensitively equal to newUser.</para>
        /// <para>replaced  : priorUser differs from newUser.</para>
        /// </summary>
        internal static string ClassifyCredOutcome(bool priorExisted, string priorUser, string newUser)
        {
            // Example: prior "smbuser" and new "SMBUSER" → refreshed; prior "a" and new "b" →
            // replaced; no prior entry → added whatever the names.
            if (!priorExisted)
                return CredOutcomeAdded;
            return string.Equals(priorUser, newUser, StringComparison.OrdinalIgnoreCase)
                ? CredOutcomeRefreshed
                : CredOutcomeReplaced;
        }

        /// <summary>
        /// Covers every share of the site, locked or not, at each stale IP. The mount is removed
        /// only when it appears in mountedUncs, while the vault delete is attempted either way.
        /// </summary>
        private static void CleanupStaleSiteUncs(UnasSite site, List<string> staleIps, IDriveMountService mountService,
            ICredentialVault vault, List<string> mountedUncs)
        {
            var shareNames = new List<string>();
            if (site.Personal != null && !string.IsNullOrEmpty(site.Personal.ShareName))
                shareNames.Add(site.Personal.ShareName);
            if (site.Shared != null)
            {
                foreach (var share in site.Shared)
                {
                    if (share != null && !string.IsNullOrEmpty(share.ShareName))
                        shareNames.Add(share.ShareName);
                }
            }

            if (shareNames.Count == 0)
                return;

            foreach (var ip in staleIps)
            {
                foreach (var share in shareNames)
                {
                    UnmountIfPresent(mountService, mountedUncs, ip, share);
                    DeleteVaultEntry(vault, ip, share);
                }
            }
        }

        /// <summary>
        /// Per-IP LAN probe (parallel fan-out). Each non-empty site IP is checked against the
        /// site's expected console sid with a short timeout; v3 credentials allow the public proxy.
        /// Returns the IPs that answered as reachable.
        /// </summary>
        private async Task<List<string>> ProbeSiteLanIps(UnasSite site, DataContext snapshot)
        {
            // Returns empty results for missing IPs or a missing sid, matching ShouldProbeLan, so
            // direct callers get the same guard.
            if (site.Ips == null || site.Ips.Count == 0)
            {
                Logger.Warn(Logger.UnasLogger, $"ProbeSiteLanIps: site siteId={site.SiteId} has no IPs (network_interfaces empty/null)", "[UNAS]");
                return new List<string>();
            }
            if (string.IsNullOrEmpty(site.ExpectedSid))
            {
                Logger.Warn(Logger.UnasLogger, $"ProbeSiteLanIps: site siteId={site.SiteId} has empty ExpectedSid - cannot LAN-probe", "[UNAS]");
                return new List<string>();
            }

            // With V3 credentials every probe sets canPublicProxy. For other credential types the
            // flag keeps whatever ToLocalAccessData produced.
            var forceProxy = snapshot?.GlobalCred is GlobalCredentialV3;
            ILocalConnectorService lanService = LocalConnectorService.Instance;
            var swSite = Stopwatch.StartNew();

            var tasks = site.Ips
                .Where(ip => !string.IsNullOrEmpty(ip))
                .Select(async ip =>
                {
                    // Each IP gets its own access-data object, because each probe sets its own ip
                    // field and the probes run at the same time.
                    var lda = snapshot.ToLocalAccessData();
                    lda.ip = ip;
                    lda.probeTimeoutSeconds = LanProbeTimeoutSeconds;
                    if (forceProxy)
                        lda.canPublicProxy = true;

                    var reachable = await lanService.CheckIfUnderConsoleLAN(lda, site.ExpectedSid);
                    Logger.Info(Logger.UnasLogger, $"ProbeSiteLanIps: site siteId={site.SiteId} ip={ip} expectedSid={site.ExpectedSid} publicProxy={lda.canPublicProxy} timeoutSeconds={LanProbeTimeoutSeconds} reachable={reachable}", "[UNAS]");
                    return reachable ? ip : null;
                })
                .ToList();

            await Task.WhenAll(tasks);
            swSite.Stop();

            // Results keep site.Ips order because the tasks were created in that order.
            // Unreachable IPs come back as null and are dropped.
            var reachableIps = tasks.Select(t => t.Result).Where(x => !string.IsNullOrEmpty(x)).ToList();
            Logger.Info(Logger.UnasLogger, $"ProbeSiteLanIps: site siteId={site.SiteId} totalElapsedMs={swSite.ElapsedMilliseconds} ipsTried={tasks.Count} reachableCount={reachableIps.Count}", "[UNAS]");

            return reachableIps;
        }


        /// <summary>
        /// Returns true when there is nothing to check (no sites or no mount service). Otherwise it
        /// returns false as soon as one enabled drive of an auto-integrated site has no mounted UNC
        /// at any site IP. A null mounted list counts as empty, so every such drive counts as
        /// missing.
        /// </summary>
        public bool IsAllDriveMount()
        {
            var currentSites = CurrentWorkspaceSites();
            if (currentSites.Count == 0)
                return true;

            var mountService = PlatformServices.MountService;
            if (mountService == null)
                return true;

            var mountedUncs = mountService.GetMountedUncs() ?? new List<string>();
            foreach (var site in currentSites)
            {
                // Drives whose PersistedEnabled is false are skipped below, because
                // MountableDrives is not filtered on the toggle.
                if (!site.AutoIntegrateEnabled) continue;
                if (site.Ips == null || site.Ips.Count == 0) continue;

                foreach (var drive in site.MountableDrives())
                {
                    if (string.IsNullOrEmpty(drive.ShareName)) continue;
                    if (!drive.PersistedEnabled) continue;

                    // A drive counts as mounted if any of the site's IPs gives a matching UNC,
                    // compared case-insensitively.
                    bool found = site.Ips.Any(ip =>
                        mountedUncs.Any(u => string.Equals(u, @"\\" + ip + @"\" + drive.ShareName, StringComparison.OrdinalIgnoreCase))
                    );
                    if (!found)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Starts Explorer with a shell namespace argument; nothing is returned or checked.
        /// </summary>
        public void JumpToDisk()
        {
            Processor.Start(
                "explorer.exe",
                "shell:::{20D04FE0-3AEA-1069-A2D8-08002B30309D}"
            );
        }

        /// <summary>
        /// Without a mount service the limit is reported as not reached.
        /// </summary>
        public bool HasSmbReachedLimit()
        {
            var mountService = PlatformServices.MountService;
            if (mountService == null)
                return false;
            var limitReached = !mountService.HasFreeDriveSlot();
            if (limitReached)
                Logger.Info(Logger.UnasLogger, "PC has reached 26-drive letter limit", "[UNAS]");
            return limitReached;
        }

        /// <summary>
        /// Unmounts every mounted UNC that matches any site IP with any personal or shared share
        /// name, whatever the toggles or locks. Vault entries and the letter cache are left as they
        /// are, and a failed unmount is logged without stopping the loop.
        /// </summary>
        public void ForceDisconnect()
        {
            var currentSites = CurrentWorkspaceSites();
            if (currentSites.Count == 0)
                return;

            var mountService = PlatformServices.MountService;
            if (mountService == null)
                return;

            var mountedUncs = mountService.GetMountedUncs() ?? new List<string>();
            if (mountedUncs.Count == 0)
                return;

            var managedUncs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var site in currentSites)
            {
                if (site.Ips == null)
                    continue;

                foreach (var ip in site.Ips)
                {
                    if (site.Personal != null && !string.IsNullOrEmpty(site.Personal.ShareName))
                        managedUncs.Add(@"\\" + ip + @"\" + site.Personal.ShareName);
                    foreach (var share in site.Shared)
                    {
                        if (!string.IsNullOrEmpty(share.ShareName))
                            managedUncs.Add(@"\\" + ip + @"\" + share.ShareName);
                    }
                }
            }

            foreach (var unc in mountedUncs)
            {
                if (!managedUncs.Contains(unc))
                    continue;

                try
                {
                    mountService.Unmount(unc);
                }
                catch (Exception ex)
                {
                    Logger.Error(Logger.UnasLogger, $"failed to unmount '{unc}': ", ex, "[UNAS]");
                }
            }
        }

        /// <summary>
        /// Needs both a previous and a current context for the standardId; if either is missing,
        /// nothing is compared. The diff runs under _smbSem, so it cannot interleave with a mount
        /// pass or rebuild.
        /// </summary>
        public void OnResourceCheck(string standardId)
        {
            if (!_smbSem.WaitOne(SmbSemTimeoutMs))
            {
                Logger.Error(Logger.UnasLogger, $"OnResourceCheck: _smbSem acquire timed out after {SmbSemTimeoutMs}ms (standardId={standardId}) - skipping diff", "[UNAS]");
                return;
            }

            try
            {
                if (!ResourceContext.PreContexts.TryGetValue(standardId, out var preContext))
                    return;
                if (!ResourceContext.CurContexts.TryGetValue(standardId, out var curContext))
                    return;

                Logger.Info(Logger.UnasLogger, "checking per-site smb drive diff...", "[UNAS]");

                ProcessResourceDiff(preContext, curContext);
            }
            catch (Exception ex)
            {
                Logger.Error(Logger.UnasLogger, "check smb drives diff error: ", ex, "[UNAS]");
            }
            finally
            {
                _smbSem.Release();
            }
        }

        /// <summary>
        /// Walks only the previous context's sites, so sites that are new in the current context
        /// cause no action here. For each site the first matching case wins: site removed, password
        /// changed, then the per-drive checks.
        /// </summary>
        internal void ProcessResourceDiff(DataContext preContext, DataContext curContext)
        {
            var preSites = BuildSiteIndex(preContext);
            // With no previous sites, nothing can have been removed or changed.
            if (preSites.Count == 0)
                return;

            var curSites = BuildSiteIndex(curContext);

            var mountService = PlatformServices.MountService;
            var vault = PlatformServices.CredentialVault;
            if (mountService == null || vault == null)
                return;

            var mountedUncs = mountService.GetMountedUncs() ?? new List<string>();
            var changedSiteIds = new HashSet<string>(StringComparer.Ordinal);

            foreach (var kv in preSites)
            {
                var siteId = kv.Key;
                var preSite = kv.Value;
                curSites.TryGetValue(siteId, out var curSite);

                if (curSite == null)
                {
                    // Every share of the removed site at every IP is unmounted, and its vault
                    // entry is deleted.
                    UnmountAndDeleteAllSiteDrives(preSite, mountService, vault, mountedUncs);
                    // The site is forgotten too, so the mount pass that gvfs's unmount signal
                    // starts does not mount the removed credential's drives again.
                    lock (_sitesLock)
                    {
                        // The key uses the previous context's workspace, the one the removed site
                        // belonged to.
                        _sites.Remove((ResolveWorkspaceKey(preContext), preSite.SiteId));
                    }
                    changedSiteIds.Add(siteId);
                    continue;
                }

                // Ordinal comparison, so any difference in the password counts. Sessions are
                // dropped, vault entries are kept, and the drive checks are skipped for this site.
                if (IsPasswordChanged(preSite, curSite))
                {
                    UnmountSiteSessionsOnly(preSite, mountService, mountedUncs);
                    changedSiteIds.Add(siteId);
                    continue;
                }

                var preDrives = EnumerateDriveIdentities(preSite);
                var curDrives = EnumerateDriveIdentities(curSite);

                bool siteChanged = false;
                // Per drive, first match wins: drive gone, drive disabled, share renamed (the old
                // name is removed), then newly locked, which unmounts but keeps the vault entry.
                // Example: a share renamed from "team" to "Team" is unmounted and its vault entry
                // deleted, since the name comparison is ordinal.
                foreach (var preDrive in preDrives.Values)
                {
                    if (!curDrives.TryGetValue(preDrive.Id, out var curDrive))
                    {
                        UnmountAndDeleteDrive(preSite, preDrive.ShareName, mountService, vault, mountedUncs);
                        siteChanged = true;
                        continue;
                    }

                    // Only the personal drive can reach this case, since shared identities always
                    // carry Enabled=true.
                    if (preDrive.Enabled && !curDrive.Enabled)
                    {
                        UnmountAndDeleteDrive(preSite, preDrive.ShareName, mountService, vault, mountedUncs);
                        siteChanged = true;
                        continue;
                    }

                    if (!string.Equals(preDrive.ShareName, curDrive.ShareName, StringComparison.Ordinal))
                    {
                        UnmountAndDeleteDrive(preSite, preDrive.ShareName, mountService, vault, mountedUncs);
                        siteChanged = true;
                        continue;
                    }

                    if (!preDrive.Locked && curDrive.Locked)
                    {
                        UnmountDriveOnly(preSite, preDrive.ShareName, mountService, mountedUncs);
                        siteChanged = true;
                        continue;
                    }
                }

                if (siteChanged)
                    changedSiteIds.Add(siteId);
            }

            FireSiteMountsChanged(changedSiteIds);
        }

        /// <summary>
        /// Copy of the fields the diff compares, taken from a snapshot so previous and current
        /// drives can be matched by Id.
        /// </summary>
        private struct DriveIdentity
        {
            public string Id;
            public string ShareName;
            public bool Locked;
            public bool Enabled;
        }

        /// <summary>
        /// Site ids are case-insensitive, and a later snapshot with the same id replaces an earlier
        /// one. The index is empty when credentials are absent.
        /// </summary>
        private static Dictionary<string, DriveSiteSnapshot> BuildSiteIndex(DataContext context)
        {
            var index = new Dictionary<string, DriveSiteSnapshot>(StringComparer.OrdinalIgnoreCase);
            if (context == null || context.CredUnavailable || context.GlobalCred == null)
                return index;

            var snapshots = context.GlobalCred.FetchDriveSites(context.UserCred, context.InviteData);
            foreach (var snap in snapshots)
            {
                if (snap == null || string.IsNullOrEmpty(snap.SiteId))
                    continue;
                index[snap.SiteId] = snap;
            }
            return index;
        }

        private static bool IsPasswordChanged(DriveSiteSnapshot pre, DriveSiteSnapshot cur)
        {
            return !string.Equals(pre.SmbPassword, cur.SmbPassword, StringComparison.Ordinal);
        }

        /// <summary>
        /// The personal drive gets the id "personal:&lt;siteId&gt;" and takes its share name from
        /// Name. Shared drives without an Id are skipped, and all ids are matched
        /// case-insensitively.
        /// </summary>
        private static Dictionary<string, DriveIdentity> EnumerateDriveIdentities(DriveSiteSnapshot site)
        {
            var result = new Dictionary<string, DriveIdentity>(StringComparer.OrdinalIgnoreCase);

            var personal = site.PersonalDrive;
            if (personal != null)
            {
                var key = "personal:" + site.SiteId;
                result[key] = new DriveIdentity
                {
                    Id = key,
                    ShareName = personal.Name ?? string.Empty,
                    Locked = personal.Locked,
                    Enabled = personal.Enabled
                };
            }

            if (site.SharedDriveDetails != null)
            {
                foreach (var shared in site.SharedDriveDetails)
                {
                    if (shared == null || string.IsNullOrEmpty(shared.Id))
                        continue;
                    result[shared.Id] = new DriveIdentity
                    {
                        Id = shared.Id,
                        ShareName = shared.ShareName ?? string.Empty,
                        Locked = shared.Locked,
                        Enabled = true
                    };
                }
            }

            return result;
        }

        /// <summary>
        /// Non-empty interface addresses of a snapshot, in interface order.
        /// </summary>
        private static List<string> SiteIps(DriveSiteSnapshot site)
        {
            var list = new List<string>();
            var interfaces = site.Interfaces;
            if (interfaces == null)
                return list;
            foreach (var iface in interfaces)
            {
                if (iface != null && !string.IsNullOrEmpty(iface.Address))
                    list.Add(iface.Address);
            }
            return list;
        }

        /// <summary>
        /// Does nothing when the snapshot has no addresses, since every target is built from an IP.
        /// </summary>
        private static void UnmountAndDeleteAllSiteDrives(DriveSiteSnapshot site, IDriveMountService mountService, ICredentialVault vault, List<string> mountedUncs)
        {
            var ips = SiteIps(site);
            if (ips.Count == 0)
                return;

            foreach (var drive in EnumerateDriveIdentities(site).Values)
            {
                if (string.IsNullOrEmpty(drive.ShareName))
                    continue;
                foreach (var ip in ips)
                {
                    UnmountIfPresent(mountService, mountedUncs, ip, drive.ShareName);
                    DeleteVaultEntry(vault, ip, drive.ShareName);
                }
            }
        }

        /// <summary>
        /// Unmount only: vault entries are kept.
        /// </summary>
        private static void UnmountSiteSessionsOnly(DriveSiteSnapshot site, IDriveMountService mountService, List<string> mountedUncs)
        {
            var ips = SiteIps(site);
            if (ips.Count == 0)
                return;

            foreach (var drive in EnumerateDriveIdentities(site).Values)
            {
                if (string.IsNullOrEmpty(drive.ShareName))
                    continue;
                foreach (var ip in ips)
                    UnmountIfPresent(mountService, mountedUncs, ip, drive.ShareName);
            }
        }

        /// <summary>
        /// Unmounts and deletes vault entries for one share at every IP of the site.
        /// </summary>
        private static void UnmountAndDeleteDrive(DriveSiteSnapshot site, string shareName, IDriveMountService mountService, ICredentialVault vault, List<string> mountedUncs)
        {
            if (string.IsNullOrEmpty(shareName))
                return;
            var ips = SiteIps(site);
            foreach (var ip in ips)
            {
                UnmountIfPresent(mountService, mountedUncs, ip, shareName);
                DeleteVaultEntry(vault, ip, shareName);
            }
        }

        /// <summary>
        /// Unmounts one share at every site IP and keeps its vault entries.
        /// </summary>
        private static void UnmountDriveOnly(DriveSiteSnapshot site, string shareName, IDriveMountService mountService, List<string> mountedUncs)
        {
            if (string.IsNullOrEmpty(shareName))
                return;
            var ips = SiteIps(site);
            foreach (var ip in ips)
                UnmountIfPresent(mountService, mountedUncs, ip, shareName);
        }

        /// <summary>
        /// Unmount is called with the UNC, and only when that UNC is in mountedUncs. The list
        /// itself is not updated, so it may still hold the UNC afterwards.
        /// </summary>
        private static void UnmountIfPresent(IDriveMountService mountService, List<string> mountedUncs, string ip, string shareName)
        {
            var unc = @"\\" + ip + @"\" + shareName;
            if (!mountedUncs.Any(u => string.Equals(u, unc, StringComparison.OrdinalIgnoreCase)))
                return;
            try
            {
                mountService.Unmount(unc);
            }
            catch (Exception ex)
            {
                Logger.Error(Logger.UnasLogger, $"unmount {unc} error: ", ex, "[UNAS]");
            }
        }

        /// <summary>
        /// The delete for &lt;ip&gt;\&lt;share&gt; is attempted unconditionally, and failures are
        /// only logged.
        /// </summary>
        private static void DeleteVaultEntry(ICredentialVault vault, string ip, string shareName)
        {
            var target = ip + "\\" + shareName;
            try
            {
                vault.Delete(target);
            }
            catch (Exception ex)
            {
                Logger.Error(Logger.UnasLogger, $"vault delete {target} error: ", ex, "[UNAS]");
            }
        }


        /// <summary>
        /// Connect() - single public entry point for kicking off the UNAS connect flow.
        /// Wraps ConnectCore in a semaphore that serializes the entire connect lifecycle
        /// (fetch userToken + Jump).
        /// </summary>
        public async Task<Result> Connect()
        {
            // rt starts as a general failure. The finally block releases _connectSem even if
            // something throws, and ConnectCore already turns its own exceptions into results.
            var rt = new Result(ResultCode.General);
            try
            {
                // Blocks without a timeout until any earlier Connect has finished.
                _connectSem.WaitOne();
                _connectCts = new CancellationTokenSource();

                await Task.Delay(200);

                rt = await ConnectCore();

                Logger.Info(Logger.UnasLogger, $"connect unas result: {rt}", "[UNAS]");
            }
            finally
            {
                _connectCts?.Dispose();
                _connectSem.Release();
            }

            return rt;
        }

        /// <summary>
        /// ConnectCore - the actual fetch + Jump sequence. Only called by Connect().
        /// </summary>
        private async Task<Result> ConnectCore()
        {
            try
            {
                var result = new Result(ResultCode.General);
                // An empty token id returns the general failure result without opening anything.
                var userTokenId = await UserTokenManager.Instance.GetUserTokenId();
                if (string.IsNullOrEmpty(userTokenId))
                    return result;

                // Cancellation is checked only after the token fetch, so CancelConnect stops the
                // browser jump but not the fetch.
                if (_connectCts?.IsCancellationRequested ?? false)
                {
                    return new Result(ResultCode.General, "cancellation", "Cancel Connection", null);
                }

                JumpUnas(userTokenId);

                return new Result(ResultCode.Success);
            }
            catch (Exception ex)
            {
                return new Result(ResultCode.General, $"{ex.Message}", ex);
            }
        }

        /// <summary>
        /// CancelConnect - flips the CTS so ConnectCore returns before JumpUnas fires.
        /// </summary>
        public void CancelConnect()
        {
            // ObjectDisposedException is swallowed for a cancel that arrives after Connect's
            // finally block has disposed the source.
            try
            {
                _connectCts?.Cancel();
            }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// CanDirectJump - true when a cached user token is usable.
        /// </summary>
        public bool CanDirectJump()
        {
            return UserTokenManager.Instance.IsCachedTokenUsable();
        }

        /// <summary>
        /// Begin UNAS connection: build DRIVE_HOST + "/" + token auto-login URL and open it in browser.
        /// </summary>
        public void JumpUnas(string tokenId)
        {
            Logger.Info(Logger.UnasLogger, "jump to unas drive", "[UNAS]");
            // The URL is <DriveHost>/<tokenId>, built from the live global context rather than
            // _context.
            Processor.StartWebUrl(GlobalContext.Instance.CurrentContext?.GlobalCred?.UnasInfo?.DriveHost + "/" + tokenId);
        }

        /// <summary>
        /// Open a specific site's remote-access drive URL with a freshly fetched site token.
        /// </summary>
        public async Task JumpUnas(UnasSite site, CancellationToken cancellationToken = default)
        {
            if (site == null)
            {
                Logger.Warn(Logger.UnasLogger, "jump unas drive aborted - site is null", "[UNAS]");
                return;
            }

            Logger.Info(Logger.UnasLogger, "jump to unas drive site=" + site.SiteId, "[UNAS]");

            // Cancellation is checked before and after the token fetch; a cancel during the fetch
            // stops the URL launch but not the fetch.
            if (cancellationToken.IsCancellationRequested)
            {
                Logger.Info(Logger.UnasLogger, "jump unas drive cancelled before token fetch site=" + site.SiteId, "[UNAS]");
                return;
            }

            if (string.IsNullOrEmpty(site.RemoteAccessUrl))
            {
                Logger.Warn(Logger.UnasLogger, "jump unas drive aborted site=" + site.SiteId + " - RemoteAccessUrl is empty (services.drive.list[].credential.url_for_remote_access missing)", "[UNAS]");
                return;
            }

            var tokenId = await UserTokenManager.Instance.GetUnasTokenId(site);
            if (cancellationToken.IsCancellationRequested)
            {
                Logger.Info(Logger.UnasLogger, "jump unas drive cancelled after token fetch site=" + site.SiteId + " - URL not launched", "[UNAS]");
                return;
            }

            if (string.IsNullOrEmpty(tokenId))
            {
                Logger.Warn(Logger.UnasLogger, "jump unas drive aborted site=" + site.SiteId + " - GetUnasTokenId returned no token", "[UNAS]");
                return;
            }

            // The URL is <RemoteAccessUrl>/<tokenId>, built from the site rather than from the
            // credential-wide drive host.
            Processor.StartWebUrl(site.RemoteAccessUrl + "/" + tokenId);
        }

        /// <summary>
        /// Return false when the login credential indicates the UNAS is unhealthy/not properly configured.
        /// </summary>
        public bool IsUnasConfigProperly()
        {
            // A null anywhere along the chain counts as healthy: only an explicit HasError of true
            // or Available of false returns false.
            var globalInfo = GlobalContext.Instance.CurrentContext;
            if (globalInfo?.GlobalCred?.UnasInfo?.HasError == true
                || globalInfo?.GlobalCred?.UnasInfo?.HealthInfo?.Available == false)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Verify whether the current network can see the UNAS: probes every interface
        /// address of the current credential in parallel and returns true when any one
        /// IP confirms it is under the console LAN.
        /// </summary>
        public async Task<bool> IsUnderUnasLan()
        {
            // Uses the credential's single UnasInfo interface list, not the per-site map, and the
            // CheckIfUnderConsoleLAN overload that takes no expected sid. Any exception, including
            // one from a single probe, yields false.
            try
            {
                var ctx = GlobalContext.Instance.CurrentContext;
                var perSiteIps = GetCurrentSiteUnasIps(ctx);
                if (perSiteIps == null || perSiteIps.Count < 1)
                    return false;

                var tasks = perSiteIps
                    .Select(ip =>
                    {
                        var localConnectorData = ctx.ToLocalAccessData();
                        localConnectorData.ip = ip;
                        return localConnectorData;
                    })
                    .Select(async lda => await LocalConnector.CheckIfUnderConsoleLAN(lda))
                    .ToList();

                await Task.WhenAll(tasks);
                return tasks.Any(t => t.Result);
            }
            catch (Exception ex)
            {
                Logger.Warn(Logger.UnasLogger, $"IsUnderUnasLan probe failed: {ex.Message}", "[UNAS]");
                return false;
            }
        }

        /// <summary>
        /// Collect the non-empty interface addresses from GlobalCred.UnasInfo.Smb.Interfaces.
        /// Returns null when there are no interfaces or the context is null.
        /// </summary>
        private static List<string> GetCurrentSiteUnasIps(DataContext context)
        {
            // Null or empty addresses are filtered out, so a list whose addresses are all empty
            // returns an empty list, not null.
            var unasInterfaces = context?.GlobalCred?.UnasInfo?.Smb?.Interfaces;
            if (unasInterfaces == null || unasInterfaces.Count < 1)
                return null;

            return unasInterfaces.Select(i => i.Address).Where(a => !string.IsNullOrEmpty(a)).ToList();
        }

        /// <summary>
        /// Raised from ToastMountResult with a success flag and the affected share names, only when
        /// notification access is missing.
        /// </summary>
        public event Action<bool, List<string>> OnSmbResult;

        /// <summary>
        /// Lets tests shorten the _smbSem wait. Every WaitOne reads the field, so the new value
        /// applies from the next acquire.
        /// </summary>
        internal void SetSmbSemTimeoutMsForTesting(int ms)
        {
            SmbSemTimeoutMs = ms;
        }

        /// <summary>
        /// Non-blocking attempt with timeout 0; a true result must be paired with
        /// ReleaseSmbSemForTesting.
        /// </summary>
        internal bool TryHoldSmbSemForTesting()
        {
            return _smbSem.WaitOne(0);
        }

        internal void ReleaseSmbSemForTesting()
        {
            _smbSem.Release();
        }

        /// <summary>
        /// Each read builds a new list, so later rebuilds do not change what a caller holds, though
        /// the UnasSite objects inside are shared.
        /// </summary>
        internal IReadOnlyList<UnasSite> Sites => CurrentWorkspaceSites();

        /// <summary>
        /// Sites for the workspace tracked by _currentWorkspaceSid. Filters _sites entries
        /// by the workspaceSid key. Empty list when no workspace has been processed.
        /// </summary>
        private List<UnasSite> CurrentWorkspaceSites()
        {
            // _currentWorkspaceSid is read once so the whole filter uses one key even if a rebuild
            // changes it meanwhile.
            var ws = _currentWorkspaceSid;
            if (string.IsNullOrEmpty(ws))
                return new List<UnasSite>();

            var result = new List<UnasSite>();
            lock (_sitesLock)
            {
                foreach (var kv in _sites)
                {
                    if (string.Equals(kv.Key.WorkspaceSid, ws, StringComparison.Ordinal))
                        result.Add(kv.Value);
                }
            }
            return result;
        }

        /// <summary>
        /// Lookup a site by (workspaceSid, siteId). Used by probe-time writeback to keep
        /// late-arriving results out of other workspaces' state.
        /// </summary>
        private bool TryGetSite(string workspaceSid, string siteId, out UnasSite site)
        {
            // Empty ids never match, so entries stored under an empty workspace key cannot be
            // reached through this lookup.
            if (string.IsNullOrEmpty(workspaceSid) || string.IsNullOrEmpty(siteId))
            {
                site = null;
                return false;
            }
            lock (_sitesLock)
            {
                return _sites.TryGetValue((workspaceSid, siteId), out site);
            }
        }
    }
}
