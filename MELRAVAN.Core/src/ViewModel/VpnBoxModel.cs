/*
 * Drives the VPN tile. It mirrors the platform VPN service into bindable properties, runs the
 * connect, disconnect and reconnect flows, and turns session-manager events for MFA-enforced sites
 * into per-site sub-panel states. The constructor wires the service callbacks, the session events
 * and the sub-panel store, so later work arrives as events, timer ticks or commands. Every tunnel
 * change goes through HandleConnectVpn and HandleDisconnectVpn. Both guard on PropIsVpnConnected,
 * so a reconnect is written as a disconnect followed by a connect. While connected, a RecordTimer
 * publishes the running time and periodically checks the tunnel, feeding a health policy that
 * allows one auto-reconnect at a time. Sub-panel changes go through Dispatch, which uses the UI
 * dispatcher when one exists.
 */
using Identity.Net;
using Identity.Net.Mvvm;
using Identity.Net.Security;
using Identity.Net.Time;
using System.Windows.Input;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Identity.Net.Utils;
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.IO.Compression;
using MELRAVAN.Common;
using MELRAVAN.Common.Json;
using MELRAVAN.Common.Utils;
using MELRAVAN.Common.Network;
using MELRAVAN.Common.Vpn;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Security;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using Microsoft.Win32;
using System.Windows;
using System.Net.NetworkInformation;
using Flurl.Util;
using System.Net.WebSockets;
using System.Text;
using MELRAVAN.Common.Platform;
using MELRAVAN.Feature.VpnSession;

namespace MELRAVAN.ViewModel
{
    /// <summary>
    /// View model for the VPN tile. It inherits change notification, the shared Dispatcher and the
    /// CanExecute used by the commands from BaseCommand.
    /// </summary>
    internal class VpnBoxModel : BaseCommand
    {
        /// <summary>
        /// Looked up on every access, so it reflects whatever session manager is registered at that
        /// moment and may be null.
        /// </summary>
        private static IVpnSessionManager VpnSessionMgr => PlatformServices.VpnSession;
        /// <summary>
        /// Created in the constructor and never replaced. A successful connect starts it and a
        /// disconnect stops it. Its RunningTimeChanged event drives both the elapsed-time text and
        /// the periodic tunnel and health checks.
        /// </summary>
        private RecordTimer _vpnTimer;

        /// <summary>
        /// True while this model's VPN timer is running.
        /// </summary>
        internal bool IsVpnTimerRunning => _vpnTimer?.IsRunning == true;

        // The dashboard's refresh authority, used to wait for an in-flight
        // dashboard refresh before a connect.
        public IRefreshCoordinator DashboardModel { get; }

        private bool _canShowVpn = false;
        public bool PropCanShowVpn
        {
            get => _canShowVpn;
            set => SetProperty(ref _canShowVpn, value);
        }

        private bool _isVpnConnecting = false;
        public bool PropIsVpnConnecting
        {
            get => _isVpnConnecting;
            set => SetProperty(ref _isVpnConnecting, value);
        }

        private bool _isVpnDisconnecting = false;
        public bool PropIsVpnDisconnecting
        {
            get => _isVpnDisconnecting;
            set => SetProperty(ref _isVpnDisconnecting, value);
        }

        private bool _isVpnConnected = false;
        public bool PropIsVpnConnected
        {
            get => _isVpnConnected;
            set
            {
                // Notify the dependency-banner and toggle-enabled derivations
                // so a validation fault clears the moment the tunnel comes up.
                if (SetProperty(ref _isVpnConnected, value))
                {
                    // These derived properties are re-announced only when the connected flag
                    // really changes. The dependency banner and toggle state both depend on it.
                    SetProperty(nameof(PropIsVpnDependencyMissing));
                    SetProperty(nameof(PropIsVpnToggleEnabled));
                }
            }
        }

        private string _timeOfVpnUsed = "";
        public string PropTimeOfVpnUsed
        {
            get => _timeOfVpnUsed;
            set => SetProperty(ref _timeOfVpnUsed, value);
        }

        private bool _isVpnConfigProperly = true;
        public bool PropIsVpnConfigProperly
        {
            get => _isVpnConfigProperly;
            set => SetProperty(ref _isVpnConfigProperly, value);
        }

        private VpnDependencyKind _vpnDependencyKind = VpnDependencyKind.None;
        /// <summary>
        /// Why the VPN is unavailable: a client tool is missing or the
        /// split-VPN resource agent is not running. None = no dependency fault.
        /// </summary>
        public VpnDependencyKind PropVpnDependencyKind
        {
            get => _vpnDependencyKind;
            set
            {
                // Unlike PropIsVpnConnected, the two derived notifications below are raised even
                // when SetProperty reports no change.
                SetProperty(ref _vpnDependencyKind, value);
                SetProperty(nameof(PropIsVpnDependencyMissing));
                SetProperty(nameof(PropIsVpnToggleEnabled));
            }
        }

        /// <summary>
        /// Limits the dependency-missing notification to one per model instance.
        /// ApplyVpnDependencyState sets it to true and nothing in this class clears it.
        /// </summary>
        private bool _vpnDependencyToastShown;

        /// <summary>
        /// True while a client dependency is unmet, so the VPN tile renders the
        /// "dependency missing" block instead of the connect toggle. Hidden once connected.
        /// </summary>
        public bool PropIsVpnDependencyMissing =>
            IsDependencyBannerVisible(_vpnDependencyKind, _isVpnConnected);

        /// <summary>
        /// The banner shows only for a real fault while no tunnel is up. For example, SplitAgent
        /// with isConnected false gives true, SplitAgent with isConnected true gives false, and
        /// None always gives false.
        /// </summary>
        internal static bool IsDependencyBannerVisible(VpnDependencyKind kind, bool isConnected)
        {
            return kind != VpnDependencyKind.None && !isConnected;
        }

        private bool _isVpnSplitting = false;
        public bool PropIsVpnSplitting
        {
            get => _isVpnSplitting;
            set => SetProperty(ref _isVpnSplitting, value);
        }

        private bool _canSetVpnProxy = false;
        public bool PropCanSetVpnProxy
        {
            get => _canSetVpnProxy;
            set
            {
                // The dropdown visibility depends on this flag, so it is re-announced only on a
                // real change.
                if (SetProperty(ref _canSetVpnProxy, value))
                    SetProperty(nameof(PropHasDropdownContent));
            }
        }

        // Whether the chevron dropdown has anything to show (multiple VPN
        // candidates and/or the VPN-scoped proxy option).
        public bool PropHasDropdownContent => HasDropdownContent(PropVpnList?.Count ?? 0, PropCanSetVpnProxy);

        /// <summary>
        /// A single VPN candidate needs no picker. For example, a count of 1 without proxy gives
        /// false, a count of 2 gives true, and a count of 0 with the proxy option gives true.
        /// </summary>
        internal static bool HasDropdownContent(int vpnListCount, bool canSetVpnProxy) => vpnListCount > 1 || canSetVpnProxy;

        /// <summary>
        /// Seeded from the VPN service at construction. It stays null when no VPN service is
        /// registered.
        /// </summary>
        private VpnGlobalInfo _curVpnInfo = PlatformServices.Vpn?.CurVpnGlobalInfo;
        public VpnGlobalInfo PropCurVpnInfo
        {
            get => _curVpnInfo;
            set
            {
                // Captured before the assignment because PropCurrentSiteId is computed from
                // _curVpnInfo and would already show the new value afterwards.
                string previousSiteId = PropCurrentSiteId;
                if (SetProperty(ref _curVpnInfo, value))
                {
                    SetProperty(nameof(PropCurrentSiteId));
                    ClearSiteUnreachableOnVpnSiteChange(previousSiteId);
                }
            }
        }

        /// <summary>
        /// Clears the unreachable flag of the workspace's current site, taken from GlobalContext,
        /// when the VPN info moves from one known site to another. The VPN site ids are used only
        /// to decide whether the site changed.
        /// </summary>
        private void ClearSiteUnreachableOnVpnSiteChange(string previousSiteId)
        {
            if (!ShouldClearOnVpnSiteChange(previousSiteId, PropCurrentSiteId)) return;
            string workspaceId = PlatformServices.GlobalContext?.CurSiteId;
            if (string.IsNullOrEmpty(workspaceId)) return;
            Dispatch(() => _subPanelStore.ClearSiteUnreachable(workspaceId));
        }

        public string? PropCurrentSiteId
        {
            // Only the V3 info type carries a site id. Any other info type, or null, yields null,
            // which ShouldClearOnVpnSiteChange treats as no known previous site.
            get => (PropCurVpnInfo as VpnGlobalInfoV3)?.SiteId;
        }

        private bool _isVpnNetworkOk = true;
        public bool PropIsVpnNetworkOk
        {
            get => _isVpnNetworkOk;
            set => SetProperty(ref _isVpnNetworkOk, value);
        }

        // Whether a usable network is available (from NetworkListener). When
        // false, attempting a VPN connect is pointless.
        private bool _isNetworkAvailable = true;
        public bool PropIsNetworkAvailable
        {
            get => _isNetworkAvailable;
            set
            {
                // The no-network hint and the toggle state both derive from this flag, so they are
                // refreshed only when it actually flips.
                if (SetProperty(ref _isNetworkAvailable, value))
                {
                    SetProperty(nameof(PropIsVpnNoNetwork));
                    SetProperty(nameof(PropIsVpnToggleEnabled));
                }
            }
        }

        public bool PropIsVpnNoNetwork => !PropIsNetworkAvailable;

        // Whether the VPN toggle accepts a click: an established tunnel stays
        // operable so the user can disconnect, while a fresh connect needs a network.
        public bool PropIsVpnToggleEnabled => DecideToggleEnabled(
            PropIsVpnDependencyMissing, PropIsVpnConnected, PropIsNetworkAvailable);

        /// <summary>
        /// For example, a missing dependency gives false whatever the other inputs are. Connected
        /// without network gives true, so the user can still disconnect. Disconnected without
        /// network gives false.
        /// </summary>
        internal static bool DecideToggleEnabled(bool dependencyMissing, bool isConnected, bool networkAvailable)
        {
            // A missing client tool always wins. Otherwise clicking stays allowed while
            // connected (to disconnect) or while the network is available.
            return !dependencyMissing && (isConnected || networkAvailable);
        }

        /// <summary>
        /// Sorted by name in RefreshUIStatus. It can be null when the service or its list is
        /// absent, which HasDropdownContent treats as a count of 0.
        /// </summary>
        private List<VpnGlobalInfo> _vpnList;
        public List<VpnGlobalInfo> PropVpnList
        {
            get => _vpnList;
            set
            {
                if (SetProperty(ref _vpnList, value))
                    SetProperty(nameof(PropHasDropdownContent));
            }
        }

        private bool _lastConnectedAsGlobal = false;
        public bool PropLastConnectedAsGlobal
        {
            get => _lastConnectedAsGlobal;
            set => SetProperty(ref _lastConnectedAsGlobal, value);
        }

        /// <summary>
        /// Holds the sub-panel state per site and reports the kind for the current site. Its
        /// CurrentKindChanged event is re-raised as a change of PropVpnSubPanelKind through
        /// OnSubPanelKindChanged.
        /// </summary>
        private readonly VpnSubPanelStore _subPanelStore = new VpnSubPanelStore();
        // Site ids whose tunnel this client brought down on a session expiry. A
        // renew for such a site reconnects the tunnel. Cleared by the first
        // matching session update, or by any path that ends the session.
        private readonly HashSet<string> _disconnectedBySessionExpiry = new HashSet<string>();

        public VpnSubPanelKind PropVpnSubPanelKind => _subPanelStore.CurrentKind;

        private string _vpnExpiringTitleText = string.Empty;
        public string PropVpnExpiringTitleText
        {
            get => _vpnExpiringTitleText;
            private set => SetProperty(ref _vpnExpiringTitleText, value);
        }

        /// <summary>
        /// Without a dashboard, HandleConnectVpn skips the wait for an in-flight dashboard refresh.
        /// </summary>
        public VpnBoxModel() : this(dashboard: null)
        {
        }

        public VpnBoxModel(IRefreshCoordinator? dashboard)
        {
            DashboardModel = dashboard;
            // The elapsed-time handler is attached before any Start call, so no tick is missed.
            _vpnTimer = new RecordTimer("vpn", 500);
            _vpnTimer.RunningTimeChanged += VpnTimer_RunningTimeChanged;
            // Written to the backing field rather than the property, so no change notifications
            // are raised during construction. A missing listener counts as network available.
            _isNetworkAvailable = NetworkListener.GetInstance()?.IsNetworkAvailable ?? true;
            var vpn = PlatformServices.Vpn;
            if (vpn != null)
            {
                // Registers HandleVpnShutdown and HandleVpnReconnect as the service's callbacks.
                // Switching the current VPN is reported separately through OnCurVpnChanged.
                vpn.Init(HandleVpnShutdown, HandleVpnReconnect);
                vpn.OnCurVpnChanged += HandleVpnSwitched;
            }
            var sessionMgr = PlatformServices.VpnSession;
            if (sessionMgr != null)
            {
                // Every session event handler below marshals its state changes through Dispatch,
                // because the manager may raise them on any thread.
                sessionMgr.OnVpnSessionExpired += OnVpnSessionExpiredFromManager;
                sessionMgr.OnVpnSessionEnded += OnVpnSessionEndedFromManager;
                sessionMgr.OnVpnSessionExpiring += OnSessionExpiringFromManager;
                sessionMgr.OnVpnSessionEnsureFailed += OnEnsureFailedFromManager;
                sessionMgr.OnVpnSessionSsoFailed += OnSsoFailedFromManager;
                sessionMgr.OnVpnSessionUpdated += OnSessionUpdatedFromManager;
                sessionMgr.OnVpnSessionMfaCleared += OnMfaClearedFromManager;
                sessionMgr.OnVpnAccessRevoked += OnVpnAccessRevokedFromManager;
            }

            _subPanelStore.CurrentKindChanged += OnSubPanelKindChanged;
            // Points the store at the workspace's current site so CurrentKind reflects that site
            // from the start.
            _subPanelStore.SetCurrentSite(PlatformServices.GlobalContext?.CurSiteId);
        }

        /// <summary>
        /// Created on the first ExpiringSoon panel and then paused or resumed with Change, never
        /// recreated.
        /// </summary>
        private Timer _expiringTitleTimer;

        /// <summary>
        /// Entering ExpiringSoon starts a one-second refresh of the countdown title, and any other
        /// kind pauses it. The switch runs on the dispatcher together with the property
        /// notification.
        /// </summary>
        private void OnSubPanelKindChanged()
        {
            Dispatch(() =>
            {
                SetProperty(nameof(PropVpnSubPanelKind));
                if (_subPanelStore.CurrentKind == VpnSubPanelKind.ExpiringSoon)
                {
                    StartOrUpdateExpiringTitleTimer();
                }
                else
                {
                    StopExpiringTitleTimer();
                }
            });
        }

        private void StartOrUpdateExpiringTitleTimer()
        {
            // Refreshed immediately so the title is correct before the first tick, which comes one
            // second later.
            UpdateExpiringTitleText();
            if (_expiringTitleTimer == null)
            {
                // The Timer callback runs on a thread-pool thread, so each tick routes the text
                // update through Dispatch.
                _expiringTitleTimer = new Timer(_ => Dispatch(UpdateExpiringTitleText), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            }
            else
            {
                _expiringTitleTimer.Change(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            }
        }

        private void StopExpiringTitleTimer()
        {
            // An infinite due time and period pause the timer while keeping the instance for
            // StartOrUpdateExpiringTitleTimer to resume.
            _expiringTitleTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        private void UpdateExpiringTitleText()
        {
            string? siteId = PlatformServices.GlobalContext?.CurSiteId;
            if (string.IsNullOrEmpty(siteId))
            {
                PropVpnExpiringTitleText = string.Empty;
                return;
            }
            // With no session manager or no active session for the site there is nothing to count
            // down, so the title is blanked.
            if (VpnSessionMgr is not IVpnSessionManager mgr
                || !mgr.TryGetActive(siteId, out var active))
            {
                PropVpnExpiringTitleText = string.Empty;
                return;
            }
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // ExpiresAt is compared with Unix seconds. For example, ExpiresAt 1000 and now 940
            // leave 60 seconds. A session already past expiry is clamped to 0 instead of showing a
            // negative duration.
            long remainS = active.ExpiresAt - now;
            if (remainS < 0) remainS = 0;
            string remainingStr = DurationFormatter.Format(TimeSpan.FromSeconds(remainS));
            string fmt = Resource.GetString("vpn.session.expiry.warning.title");
            // An empty resource string falls back to the bare duration. Otherwise the duration
            // fills the {0} slot of the localized template.
            PropVpnExpiringTitleText = string.IsNullOrEmpty(fmt)
                ? remainingStr
                : string.Format(fmt, remainingStr);
        }

        /// <summary>
        /// Without a live tunnel for the site the expiry only clears that site's panel. With one,
        /// the panel moves to the expired state, the tunnel is taken down, and the site is
        /// remembered so a later renew reconnects it.
        /// </summary>
        private void OnVpnSessionExpiredFromManager(string siteId)
        {
            Dispatch(() =>
            {
                var vpn = PlatformServices.Vpn;
                bool wasConnected = vpn?.IsConnectedForSite(siteId) == true;
                Logger.Info($"OnVpnSessionExpired site={Desensitizer.GetDesenValue(siteId)} wasConnected={wasConnected}", "[VPN]");
                if (!wasConnected)
                {
                    _subPanelStore.OnCleared(siteId);
                    return;
                }
                _subPanelStore.OnExpired(siteId);
                // For the current site the tile-aware HandleDisconnectVpn is used so the flags and
                // timer update. For another site, only the service is told to disconnect and the
                // tile is left alone.
                if (string.Equals(siteId, PlatformServices.GlobalContext?.CurSiteId, StringComparison.Ordinal))
                {
                    _ = HandleDisconnectVpn();
                }
                else
                {
                    _ = Task.Run(() => vpn?.Disconnect() ?? Task.CompletedTask);
                }
                PlatformServices.Notifications?.ShowVpnSessionExpired(siteId);
                // A null or empty site id is never recorded, because it could not be matched by a
                // later session update.
                if (!string.IsNullOrEmpty(siteId))
                {
                    _disconnectedBySessionExpiry.Add(siteId);
                }
            });
        }

        /// <summary>
        /// The tunnel check and the notification happen on the calling thread. Only the store
        /// update is dispatched, and sites without a live tunnel are ignored.
        /// </summary>
        private void OnSessionExpiringFromManager(string siteId, long expireAt)
        {
            var vpn = PlatformServices.Vpn;
            if (vpn == null || !vpn.IsConnectedForSite(siteId)) return;
            Dispatch(() => _subPanelStore.OnExpiring(siteId, expireAt));
            PlatformServices.Notifications?.ShowVpnSessionExpiring(siteId);
        }

        private void OnEnsureFailedFromManager(string siteId)
        {
            Dispatch(() => _subPanelStore.OnEnsureFailed(siteId));
        }

        private void OnSsoFailedFromManager(string siteId, bool isRenew)
        {
            Dispatch(() => _subPanelStore.OnSsoFailed(siteId, isRenew));
        }

        /// <summary>
        /// Clears the site's panel, brings the renewed site to the front when it is not current,
        /// then decides whether to recycle or restore the tunnel.
        /// </summary>
        private void OnSessionUpdatedFromManager(string siteId, bool didPskChange)
        {
            Dispatch(() =>
            {
                _subPanelStore.OnUpdated(siteId);
                // Re-focus the window first when the renewed site is not the
                // current one. The reconnect below then waits for the site switch
                // to complete before tearing down/recreating the tunnel.
                var gctx = PlatformServices.GlobalContext;
                bool needsFocus = !string.Equals(siteId, gctx?.CurSiteId, StringComparison.Ordinal);
                if (needsFocus)
                {
                    Logger.Info($"OnVpnSessionUpdated focus-renewed-site site={Desensitizer.GetDesenValue(siteId)} previous={Desensitizer.GetDesenValue(gctx?.CurSiteId)}", "[VPN]");
                    PlatformServices.Notifications?.FocusMainWindow(siteId);
                }
                bool tunnelUp = PlatformServices.Vpn?.IsConnectedForSite(siteId) == true;
                // Remove returns true only when the site was marked by an expiry disconnect. This
                // also consumes the mark, so only the first update after an expiry triggers a
                // reconnect.
                bool expiryArmed = _disconnectedBySessionExpiry.Remove(siteId);
                // A PSK change leaves a live tunnel stale, so it is recycled; a site
                // whose tunnel was brought down on expiry is reconnected.
                var reconnect = DecideReconnect(didPskChange, tunnelUp, expiryArmed);
                if (reconnect == SessionUpdateReconnect.None)
                {
                    if (didPskChange)
                    {
                        Logger.Info($"OnVpnSessionUpdated site={Desensitizer.GetDesenValue(siteId)} psk-rotated-tunnel-down-falls-through", "[VPN]");
                    }
                    return;
                }
                _ = ReconnectAfterSessionUpdateAsync(siteId, needsFocus, reconnect);
            });
        }

        internal enum SessionUpdateReconnect { None, Tunnel, Expiry }

        /// <summary>
        /// For example, a PSK change with the tunnel up gives Tunnel whatever the mark is. A PSK
        /// change with the tunnel down but marked gives Expiry. A PSK change with the tunnel down
        /// and not marked gives None.
        /// </summary>
        internal static SessionUpdateReconnect DecideReconnect(bool didPskChange, bool tunnelUpForSite, bool expiryArmed)
        {
            if (didPskChange && tunnelUpForSite) return SessionUpdateReconnect.Tunnel;
            if (expiryArmed) return SessionUpdateReconnect.Expiry;
            return SessionUpdateReconnect.None;
        }

        // Gates the post-renew reconnect on the site switch: only a completed
        // switch lets it proceed; any other outcome aborts the reconnect.
        internal static bool ShouldProceedAfterSiteSwitch(SiteSwitchAwaiter.Outcome outcome)
            => outcome == SiteSwitchAwaiter.Outcome.Completed;

        // Cap on the wait for a pending site switch.
        private const int _siteSwitchWaitSeconds = 10;

        /// <summary>
        /// When the window was refocused, the reconnect first waits up to ten seconds for the
        /// switch to the renewed site. Any other outcome returns without touching the tunnel.
        /// Failures are logged and not rethrown, because callers discard this task.
        /// </summary>
        internal async Task ReconnectAfterSessionUpdateAsync(string siteId, bool needsFocus, SessionUpdateReconnect reconnect)
        {
            if (needsFocus)
            {
                var outcome = await WaitForSiteSwitchAsync(siteId, TimeSpan.FromSeconds(_siteSwitchWaitSeconds));
                if (!ShouldProceedAfterSiteSwitch(outcome))
                {
                    Logger.Warn($"OnVpnSessionUpdated site={Desensitizer.GetDesenValue(siteId)} site-switch-{outcome.ToString().ToLowerInvariant()}-aborting-reconnect current={Desensitizer.GetDesenValue(PlatformServices.GlobalContext?.CurSiteId)}", "[VPN]");
                    return;
                }
            }
            try
            {
                if (reconnect == SessionUpdateReconnect.Tunnel)
                {
                    // PSK rotated -> tunnel is stale: tear it down first, then reconnect fresh.
                    Logger.Info($"OnVpnSessionUpdated site={Desensitizer.GetDesenValue(siteId)} psk-rotated-tunnel-up-reconnecting", "[VPN]");
                    // HandleDisconnectVpn does nothing when the tile already reads disconnected,
                    // so the stale tunnel is only torn down if the tile knows about it.
                    await HandleDisconnectVpn();
                }
                else
                {
                    Logger.Info($"auto-reconnect-after-renew site={Desensitizer.GetDesenValue(siteId)}", "[VPN]");
                }
                // For Expiry the tunnel is already down, so only a connect is needed.
                // HandleConnectVpn returns immediately if the tile still reads connected.
                await HandleConnectVpn();
            }
            catch (Exception ex)
            {
                Logger.Error($"OnVpnSessionUpdated site={Desensitizer.GetDesenValue(siteId)} reconnect-failed", ex, "[VPN]");
            }
        }

        // Subscribes to the site-switch events first, then waits on the awaiter
        // (bounded by the timeout). Subscription handlers are removed after the
        // wait completes.
        private static Task<SiteSwitchAwaiter.Outcome> WaitForSiteSwitchAsync(string targetSiteId, TimeSpan timeout)
        {
            // With no global context no switch can be observed. TimedOut is reported at once,
            // which makes the caller abort.
            var gctx = PlatformServices.GlobalContext;
            if (gctx == null)
            {
                return Task.FromResult(SiteSwitchAwaiter.Outcome.TimedOut);
            }
            var awaiter = new SiteSwitchAwaiter(targetSiteId);
            Action<string> refreshHandler = awaiter.HandleRefreshCompleted;
            // CurSiteId is read when the event fires, so the awaiter sees the site the switch
            // landed on.
            Action switchHandler = () => awaiter.HandleSwitched(gctx.CurSiteId);
            gctx.OnSiteSwitchCompleted += refreshHandler;
            gctx.OnSiteSwitched += switchHandler;
            // The delay is not cancelled and calls HandleTimedOut even after a switch has already
            // been reported. Which outcome counts is decided inside SiteSwitchAwaiter.
            _ = Task.Delay(timeout).ContinueWith(_ => awaiter.HandleTimedOut(), TaskScheduler.Default);
            // The unsubscription runs whatever the outcome is, including a timeout, so no handler
            // outlives the wait.
            return awaiter.OutcomeTask.ContinueWith(task =>
            {
                gctx.OnSiteSwitchCompleted -= refreshHandler;
                gctx.OnSiteSwitched -= switchHandler;
                return task.Result;
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Yields an empty key in every fallback case. For example, an empty site id, no active
        /// session, or a session whose PresharedKey is null all give "".
        /// </summary>
        internal static string ResolveConnectPresharedKey(string siteId, IVpnSessionManager mgr)
        {
            if (string.IsNullOrEmpty(siteId)) return string.Empty;
            return mgr.TryGetActive(siteId, out var entry) ? (entry.PresharedKey ?? string.Empty) : string.Empty;
        }

        /// <summary>
        /// Once the MFA state is cleared, a later session update must not reconnect on an old
        /// expiry mark, so the mark is dropped with the panel.
        /// </summary>
        private void OnMfaClearedFromManager(string siteId)
        {
            Dispatch(() =>
            {
                _disconnectedBySessionExpiry.Remove(siteId);
                _subPanelStore.OnCleared(siteId);
            });
        }

        /// <summary>
        /// A revoke clears the panel and the expiry mark for every site. Only a site with a live
        /// tunnel is disconnected and gets the revoked notification.
        /// </summary>
        private void OnVpnAccessRevokedFromManager(string siteId)
        {
            Dispatch(() =>
            {
                var vpn = PlatformServices.Vpn;
                bool wasConnected = vpn?.IsConnectedForSite(siteId) == true;
                Logger.Info($"OnVpnAccessRevoked site={Desensitizer.GetDesenValue(siteId)} wasConnected={wasConnected}", "[VPN]");
                _subPanelStore.OnCleared(siteId);
                _disconnectedBySessionExpiry.Remove(siteId);
                if (wasConnected)
                {
                    if (string.Equals(siteId, PlatformServices.GlobalContext?.CurSiteId, StringComparison.Ordinal))
                    {
                        _ = HandleDisconnectVpn();
                    }
                    else
                    {
                        _ = Task.Run(() => vpn?.Disconnect() ?? Task.CompletedTask);
                    }
                    PlatformServices.Notifications?.ShowVpnAccessRevoked(siteId);
                }
            });
        }

        // Runs the mutation on the UI dispatcher when one is available, inline otherwise.
        private void Dispatch(Action mutate)
        {
            // When no UI dispatcher is registered, the mutation runs synchronously on the caller's
            // thread.
            IDispatcher dispatcher = BaseCommand.Dispatcher;
            if (dispatcher == null)
            {
                mutate();
                return;
            }
            // The dispatcher task is discarded, so when Dispatch returns the mutation may not have
            // run yet.
            _ = dispatcher.InvokeAsync(() =>
            {
                mutate();
                return Task.CompletedTask;
            });
        }

        /// <summary>
        /// An ended session leaves nothing to restore, so the expiry mark and the panel are cleared
        /// before any live tunnel is taken down. No notification is shown here, unlike on expiry or
        /// revoke.
        /// </summary>
        private void OnVpnSessionEndedFromManager(string siteId)
        {
            Dispatch(() =>
            {
                var vpn = PlatformServices.Vpn;
                bool wasConnected = vpn?.IsConnectedForSite(siteId) == true;
                Logger.Info($"OnVpnSessionEnded site={Desensitizer.GetDesenValue(siteId)} wasConnected={wasConnected}", "[VPN]");
                _disconnectedBySessionExpiry.Remove(siteId);
                _subPanelStore.OnCleared(siteId);
                if (wasConnected)
                {
                    if (string.Equals(siteId, PlatformServices.GlobalContext?.CurSiteId, StringComparison.Ordinal))
                    {
                        _ = HandleDisconnectVpn();
                    }
                    else
                    {
                        _ = Task.Run(() => vpn?.Disconnect() ?? Task.CompletedTask);
                    }
                }
            });
        }

        public void UpdateData()
        {
            PlatformServices.Vpn?.UpdateVpnData();
        }

        public void RefreshResourceInfo()
        {
            PlatformServices.Vpn?.CheckSplitVpnWebsocketConnection();
        }

        /// <summary>
        /// Re-reads everything the tile shows from the VPN service. With no service registered, the
        /// flags fall back to false and the list and current info to null.
        /// </summary>
        public void RefreshUIStatus()
        {
            PropIsNetworkAvailable = NetworkListener.GetInstance()?.IsNetworkAvailable ?? true;
            var vpnService = PlatformServices.Vpn;
            // Ordered case-insensitively by name. This assignment also re-announces
            // PropHasDropdownContent when the list reference changes.
            PropVpnList = vpnService?.VpnGlobalInfoList?.OrderBy(info => info.Name, StringComparer.OrdinalIgnoreCase).ToList();
            // When the VPN site id changes, this assignment can clear the previous site's
            // unreachable flag through the PropCurVpnInfo setter.
            PropCurVpnInfo = vpnService?.CurVpnGlobalInfo;
            PropIsVpnSplitting = vpnService?.IsSplitEnabled ?? false;
            PropCanSetVpnProxy = vpnService?.CanSetVpnProxy() ?? false;
            PropCanShowVpn = vpnService?.HasVpnResource() ?? false;
            PropIsVpnConfigProperly = vpnService?.IsVpnConfigProperly() ?? false;
            // Surface a missing client-side dependency or a not-running split-VPN
            // resource agent BEFORE the user clicks connect.
            if (vpnService != null && vpnService.TryGetUnavailableReason(out bool isSplitAgent))
            {
                // The reason out-parameter picks the fault kind: the split-VPN agent when true,
                // missing WireGuard tooling when false.
                PropVpnDependencyKind = isSplitAgent ? VpnDependencyKind.SplitAgent : VpnDependencyKind.WireGuardTooling;
            }
            else
            {
                PropVpnDependencyKind = VpnDependencyKind.None;
            }
        }

        /// <summary>
        /// Raised by _vpnTimer with a formatted running time and the elapsed seconds. It may run
        /// off the UI thread.
        /// </summary>
        private void VpnTimer_RunningTimeChanged(string runningTime, long runningTimeSec)
        {
            PropTimeOfVpnUsed = runningTime;
            // Check the tunnel at 5 seconds and then every 10 seconds while the timer runs.
            if (runningTimeSec > 0 && (runningTimeSec == 5 || (runningTimeSec % 10) == 0))
            {
                // Runs first so an externally torn-down tunnel flips the tile to disconnected and
                // stops the timer before any probing.
                SyncConnectedStateOnExternalChange();
                // The health probe and auto-reconnect apply only to full-tunnel mode, so split
                // mode stops after the sync.
                if (PropIsVpnSplitting)
                {
                    return;
                }
                if (!(PlatformServices.Vpn?.IsCurCredentialVpnConnected() ?? false))
                {
                    return;
                }
                // No usable network: flag it and skip the health probe / reconnect.
                if (!(NetworkListener.GetInstance()?.IsNetworkAvailable ?? true))
                {
                    // Logged and set only on the transition, so repeated ticks without network
                    // produce neither repeated log lines nor notifications.
                    if (PropIsNetworkAvailable)
                    {
                        Logger.Info($"vpn health timer: no real underlay - marking network unavailable, skipping reconnect", "[VPN]");
                        PropIsNetworkAvailable = false;
                    }
                    return;
                }
                PropIsNetworkAvailable = true;
                // Run the health probe off the timer's callback thread.
                _ = Task.Run(async () =>
                {
                    // A missing VPN service counts as a failed probe.
                    bool healthOk = await (PlatformServices.Vpn?.IsVpnNetworkAvailable() ?? Task.FromResult(false));
                    PropIsVpnNetworkOk = healthOk;
                    EvaluateAutoReconnect(healthOk);
                });
            }
        }

        /// <summary>
        /// These counters carry over between probes and are replaced by each policy decision.
        /// CmdRetrySiteConnectVpn resets both to zero.
        /// </summary>
        private int _consecutiveVpnHealthFailures;
        private int _autoReconnectAttempts;
        private int _autoReconnectInFlight; // 0 = idle, 1 = a health-driven reconnect is running
        /// <summary>
        /// Set by HandleAutoConnectVpn when it finds no network, and consumed by
        /// HandleNetworkAvailabilityChanged on the first report that the network is back.
        /// </summary>
        private bool _autoConnectPendingNoNetwork; // startup/resume auto-connect deferred until the network returns

        private void EvaluateAutoReconnect(bool healthOk)
        {
            // The tunnel counts as up only when both the tile and the service agree.
            bool tunnelUp = PropIsVpnConnected && (PlatformServices.Vpn?.IsCurCredentialVpnConnected() ?? false);
            // Read with Volatile because the reconnect task clears this flag from another thread.
            bool reconnectInFlight = Volatile.Read(ref _autoReconnectInFlight) == 1;
            // Health-driven auto-reconnect: the policy counts failed probes while the
            // tunnel is up and decides whether to reconnect or give up for this outage.
            VpnHealthReconnectDecision decision = VpnHealthReconnectPolicy.Evaluate(
                healthOk, tunnelUp, reconnectInFlight,
                _consecutiveVpnHealthFailures, _autoReconnectAttempts, 2, 2);
            // The policy returns the updated counters, which are stored before any action is taken
            // so the next probe continues from them.
            _consecutiveVpnHealthFailures = decision.ConsecutiveFailures;
            _autoReconnectAttempts = decision.AttemptsThisOutage;

            string? siteId = PlatformServices.GlobalContext?.CurSiteId;
            if (!string.IsNullOrEmpty(siteId))
            {
                if (healthOk)
                {
                    // A healthy probe removes the unreachable panel. A failure only shows it once
                    // the policy has given up on this outage.
                    Dispatch(() => _subPanelStore.ClearSiteUnreachable(siteId));
                }
                else if (decision.GaveUp)
                {
                    Dispatch(() => _subPanelStore.OnHealthProbeGaveUp(siteId));
                }
            }

            if (!decision.ShouldReconnect) return;
            // One reconnect at a time.
            if (Interlocked.CompareExchange(ref _autoReconnectInFlight, 1, 0) != 0) return;
            Logger.Warn($"vpn health probe failed - auto-reconnecting tunnel (attempt {_autoReconnectAttempts})", "[VPN]");
            _ = Task.Run(async () =>
            {
                try
                {
                    await HandleDisconnectVpn();
                    await HandleConnectVpn();
                    // A reconnect that did not come up (and is not a dependency fault)
                    // surfaces the unreachable panel.
                    if (!PropIsVpnConnected && PropVpnDependencyKind == VpnDependencyKind.None)
                    {
                        string? sid = PlatformServices.GlobalContext?.CurSiteId;
                        if (!string.IsNullOrEmpty(sid)) Dispatch(() => _subPanelStore.OnHealthProbeGaveUp(sid));
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("vpn auto-reconnect failed", e, "[VPN]");
                }
                finally
                {
                    // Always re-open the gate.
                    Interlocked.Exchange(ref _autoReconnectInFlight, 0);
                }
            });
        }

        /// <summary>
        /// Adopts a tunnel that is already up, for example one found at startup. It loads the
        /// connected VPN info and starts the timer, and does nothing when no tunnel is found.
        /// </summary>
        public void CheckIfConnected()
        {
            var vpnService = PlatformServices.Vpn;
            PropIsVpnConnected = vpnService?.IsCurCredentialVpnConnected() ?? false;
            if (PropIsVpnConnected) PropCurVpnInfo = vpnService?.GetConnectedVpnInfo();
            if(PropIsVpnConnected) _vpnTimer.Start();
        }

        // While the tile reads connected, syncs it to disconnected when the
        // tunnel is no longer present (torn down externally).
        public void SyncConnectedStateOnExternalChange()
        {
            // Only the direction connected to disconnected is synced here.
            // SyncConnectedStateForReconnect handles the opposite direction.
            if (!PropIsVpnConnected) return;
            if (PlatformServices.Vpn?.IsCurCredentialVpnConnected() ?? false) return;
            Logger.Info("vpn tunnel no longer present (external teardown), syncing tile to disconnected", "[VPN]");
            PropIsVpnConnected = false;
            _vpnTimer.Stop();
        }

        // Driven by the network listener; marshalled onto the UI dispatcher.
        public void HandleNetworkAvailabilityChanged(bool isAvailable)
        {
            Dispatch(() =>
            {
                // An auto-connect deferred for lack of network is retried once it returns.
                if (isAvailable && _autoConnectPendingNoNetwork)
                {
                    _autoConnectPendingNoNetwork = false;
                    Logger.Info("network restored - retrying deferred vpn auto-connect", "[VPN]");
                    _ = HandleAutoConnectVpn();
                }

                bool wasAvailable = PropIsNetworkAvailable;
                PropIsNetworkAvailable = isAvailable;
                // The property is written first. Only a real transition goes on to log and restart
                // the timer.
                if (isAvailable == wasAvailable) return;

                Logger.Info(isAvailable ? "network restored" : "network lost (no real underlay)", "[VPN]");
                // Restart the timer on network restore so the tile's running time resets.
                if (isAvailable && PropIsVpnConnected)
                {
                    // Stop followed by Start restarts the running-time count of a tunnel that
                    // survived the outage.
                    _vpnTimer.Stop();
                    _vpnTimer.Start();
                }
            });
        }

        /// <summary>
        /// Tears the tunnel down when the service is missing, no VPN resource exists, or the
        /// configuration is invalid. HandleDisconnectVpn does nothing when already disconnected.
        /// </summary>
        public void CheckIfDisconnect()
        {
         
            var vpnService = PlatformServices.Vpn;
            if (vpnService == null
                || !vpnService.HasVpnResource() 
                || !vpnService.IsVpnConfigProperly())
                _ = HandleDisconnectVpn();
        }

        /// <summary>
        /// Operator-initiated teardown that bypasses the configuration-driven
        /// CheckIfDisconnect path.
        /// </summary>
        public Task ForceDisconnect() => HandleDisconnectVpn();

        private bool CheckIfCanConnect()
        {
            return PlatformServices.Vpn?.HasVpnResource() ?? false;
        }

        /// <summary>
        /// Returns before the try block when already connected, so PropIsVpnConnecting is not
        /// touched in that case. Every later return passes through finally, which clears it.
        /// </summary>
        private async Task HandleConnectVpn()
        {
            if (PropIsVpnConnected)
                return;
            try
            {
                PropIsVpnConnecting = true;
                var vpnService = PlatformServices.Vpn;
                // Records whether this connect is the global kind before any await, so later
                // checks of the last connect mode see it.
                PropLastConnectedAsGlobal = vpnService?.IsGlobal() ?? false;
                // Wait (time-bounded) for an in-flight dashboard refresh before connecting.
                if (DashboardModel != null)
                {
                    // Waits at most 1500 ms for an in-flight dashboard refresh. WhenAny completes
                    // on whichever finishes first and does not rethrow a fault from the refresh
                    // task.
                    await Task.WhenAny(
                        DashboardModel.WaitForInFlightRefreshAsync(),
                        Task.Delay(1500));
                }
                // Checked after the wait, because the refresh may have added or removed the VPN
                // resource.
                if (!CheckIfCanConnect()) return;

                string? siteId = PlatformServices.GlobalContext?.CurSiteId;
                bool mfaRequired = PropCurVpnInfo?.MfaEnforced == true;
                string presharedKey = string.Empty;
                // Only the V3 info type carries a site, which is why it is logged as the fabric
                // credential kind.
                string credKind = PropCurVpnInfo is VpnGlobalInfoV3 ? "fabric" : "single-site";
                Logger.Info($"HandleConnectVpn cred={credKind} workspace={Desensitizer.GetDesenValue(siteId)} workspace_name={Desensitizer.GetDesenValue(PlatformServices.GlobalContext?.GlobalCred?.WorkspaceName)} vpn_site={Desensitizer.GetDesenValue((PropCurVpnInfo as VpnGlobalInfoV3)?.SiteId)} vpn_site_name={Desensitizer.GetDesenValue(PropCurVpnInfo?.Name)} mfa_enforced={mfaRequired} hasVpnInfo={PropCurVpnInfo != null}", "[VPN]");
                // Ensure a valid session for MFA-enforced sites; abort cleanly when
                // the user does not sign in.
                if (mfaRequired && !string.IsNullOrEmpty(siteId))
                {
                    IVpnSessionManager? sessionMgr = PlatformServices.VpnSession;
                    if (sessionMgr == null)
                    {
                        Logger.Warn($"HandleConnectVpn aborted - IVpnSessionManager not registered site={Desensitizer.GetDesenValue(siteId)}", "[VPN]");
                        return;
                    }
                    // Run on the thread pool so the sign-in flow does not block the UI thread. A
                    // false result means the user did not complete sign-in.
                    bool ready = await Task.Run(() => sessionMgr.EnsureSessionForSiteAsync(siteId, CancellationToken.None));
                    if (!ready)
                    {
                        Logger.Info($"HandleConnectVpn aborted by EnsureSessionForSiteAsync site={Desensitizer.GetDesenValue(siteId)}", "[VPN]");
                        return;
                    }

                    // The sign-in may outlive a site switch: re-check the active site
                    // and resolve the PresharedKey from the session captured after it.
                    if (!string.Equals(siteId, PlatformServices.GlobalContext?.CurSiteId, StringComparison.Ordinal))
                    {
                        Logger.Info($"HandleConnectVpn aborted - site switched mid-SSO original={Desensitizer.GetDesenValue(siteId)} current={Desensitizer.GetDesenValue(PlatformServices.GlobalContext?.CurSiteId)}", "[VPN]");
                        return;
                    }
                    // Sites without MFA enforcement connect with an empty key.
                    presharedKey = ResolveConnectPresharedKey(siteId, sessionMgr);
                }
                // A missing service produces an error result instead of throwing, so the state
                // updates below still run.
                Result connectResult = await Task.Run(() => vpnService != null
                    ? vpnService.Connect(presharedKey)
                    : Task.FromResult(new Result(ResultCode.Error)));
                // Reset before the connected flag so a stale failed-probe state does not carry
                // over into a new tunnel.
                PropIsVpnNetworkOk = true;
                PropIsVpnConnected = connectResult.IsSuccess;
                // Runs for both outcomes: a success clears any dependency fault, and a classified
                // failure sets it.
                ApplyVpnDependencyState(connectResult);
                if (ShouldRaiseEndpointUnavailable(connectResult) && !string.IsNullOrEmpty(siteId))
                {
                    Logger.Info($"connect refused - server endpoint unavailable site={Desensitizer.GetDesenValue(siteId)}", "[VPN]");
                    Dispatch(() => _subPanelStore.OnEndpointUnavailable(siteId));
                }
                if (PropIsVpnConnected)
                {
                    // Stop then Start restarts the running time from zero, even if the timer was
                    // still running from an earlier tunnel.
                    _vpnTimer.Stop();
                    _vpnTimer.Start();
                    if (!string.IsNullOrEmpty(siteId))
                    {
                        Dispatch(() => _subPanelStore.OnCleared(siteId));
                    }
                }
            }
            finally
            {
                PropIsVpnConnecting = false;
            }
        }

        /// <summary>
        /// Whether a failed connect should move the VPN tile into the
        /// endpoint-unavailable sub-panel. Only the server-unreachable result
        /// (Reason "VPN Endpoint Unavailable") qualifies.
        /// </summary>
        internal static bool ShouldRaiseEndpointUnavailable(Result? result)
        {
            // For example, null gives false, a success gives false, and a failure whose Reason is
            // exactly "VPN Endpoint Unavailable" gives true. The comparison is ordinal, so a
            // different letter case gives false.
            if (result is null || result.IsSuccess) return false;
            return string.Equals(result.Reason, "VPN Endpoint Unavailable", StringComparison.Ordinal);
        }

        /// <summary>
        /// True only when the VPN site changes from a known
        /// <paramref name="previousSiteId"/> to a different
        /// <paramref name="currentSiteId"/>.
        /// </summary>
        internal static bool ShouldClearOnVpnSiteChange(string? previousSiteId, string? currentSiteId)
        {
            // For example, null to "A" gives false, "A" to "B" gives true, "A" to null gives true,
            // and "A" to "A" gives false.
            if (string.IsNullOrEmpty(previousSiteId)) return false;
            return !string.Equals(previousSiteId, currentSiteId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Reconcile the tile's dependency flag from a connect result: a success
        /// clears it, a classified failure sets it and shows the notification once.
        /// </summary>
        private void ApplyVpnDependencyState(Result? result)
        {
            if (result is null) return;
            // Only failures are classified, and only their Message text is used.
            VpnDependencyKind failureKind = result.IsSuccess
                ? VpnDependencyKind.None
                : VpnDependencyClassifier.Classify(result.Message);
            PropVpnDependencyKind = DecideDependencyKind(result.IsSuccess, failureKind, PropVpnDependencyKind);
            // The toast appears on the first classified failure for this instance. Later failures
            // only update the banner.
            if (failureKind != VpnDependencyKind.None && !_vpnDependencyToastShown)
            {
                _vpnDependencyToastShown = true;
                PlatformServices.Notifications?.ShowVpnDependencyMissing(
                    result.Message ?? string.Empty, failureKind == VpnDependencyKind.SplitAgent);
            }
        }

        /// <summary>
        /// Pure resolution of the tile's dependency kind from a connect outcome: a
        /// success clears it; a classified failure sets it; an unclassified failure
        /// keeps the current kind.
        /// </summary>
        internal static VpnDependencyKind DecideDependencyKind(bool isSuccess, VpnDependencyKind failureKind, VpnDependencyKind current)
        {
            // For example, a success gives None whatever the current kind is. A SplitAgent failure
            // gives SplitAgent. An unclassified failure while the current kind is WireGuardTooling
            // keeps WireGuardTooling.
            if (isSuccess) return VpnDependencyKind.None;
            return failureKind == VpnDependencyKind.None ? current : failureKind;
        }

        /// <summary>
        /// Does nothing unless the tile reads connected. The outcome of the service call is not
        /// inspected, so the tile always ends up disconnected with the timer stopped.
        /// </summary>
        private async Task HandleDisconnectVpn()
        {
            if (!PropIsVpnConnected)
                return;
            PropIsVpnDisconnecting = true;
            var vpnService = PlatformServices.Vpn;
            // Awaited on the thread pool so the teardown does not block the UI thread. A missing
            // service completes at once.
            await Task.Run(() => vpnService?.Disconnect() ?? Task.CompletedTask);
            PropIsVpnDisconnecting = false;
            PropIsVpnConnected = false;
            _vpnTimer.Stop();
            // Drop the unreachable flag for the current site so a fresh connect
            // gets a clean probe.
            string? siteId = PlatformServices.GlobalContext?.CurSiteId;
            if (!string.IsNullOrEmpty(siteId))
            {
                Dispatch(() => _subPanelStore.ClearSiteUnreachable(siteId));
            }
        }

        /// <summary>
        /// Registered with the VPN service in the constructor. The disconnect task is not awaited.
        /// </summary>
        private void HandleVpnShutdown()
        {
            Logger.Warn($"vpn shutting down, disconnect", "[VPN]");
            _ = HandleDisconnectVpn();
        }

        /// <summary>
        /// Evaluate whether the startup auto-connect for the given site should
        /// proceed. A site that needs sign-in shows the sign-in notification and
        /// is skipped.
        /// </summary>
        internal static async Task<bool> EvaluateAutoConnectDispatchAsync(string siteId)
        {
            // Without a session manager the gate cannot be evaluated, so auto-connect is skipped.
            var mgr = PlatformServices.VpnSession;
            if (mgr == null)
            {
                Logger.Warn($"EvaluateAutoConnectDispatch IVpnSessionManager not registered site={Desensitizer.GetDesenValue(siteId)}", "[VPN]");
                return false;
            }
            // Only ProceedConnect allows the connect. NeedSignIn also shows a sign-in
            // notification, and Skip or any unknown value just logs.
            var decision = await mgr.EvaluateAutoConnectGateAsync(siteId, CancellationToken.None);
            switch (decision)
            {
                case AutoConnectDecision.ProceedConnect:
                    return true;

                case AutoConnectDecision.NeedSignIn:
                    Logger.Info($"auto-connect-skipped-mfa site={Desensitizer.GetDesenValue(siteId)} show-sign-in-toast", "[VPN]");
                    PlatformServices.Notifications?.ShowVpnSignInToConnect(siteId);
                    return false;

                case AutoConnectDecision.Skip:
                    Logger.Info($"auto-connect-skipped-mfa site={Desensitizer.GetDesenValue(siteId)} gate-skip", "[VPN]");
                    return false;

                default:
                    Logger.Warn($"auto-connect-skipped-mfa site={Desensitizer.GetDesenValue(siteId)} unknown-decision={decision}", "[VPN]");
                    return false;
            }
        }

        /// <summary>
        /// Leaves immediately when already connected, when the configuration is invalid, or when
        /// startup auto-connect is disabled or no app config exists.
        /// </summary>
        public async Task HandleAutoConnectVpn()
        {
            if (PropIsVpnConnected
                || !PropIsVpnConfigProperly
                || !(PlatformServices.AppConfig?.AutoConnectVpnOnStartup ?? false))
                return;
            // No usable network: skip the connect and arm the retry so
            // HandleNetworkAvailabilityChanged re-attempts once the network returns.
            if (!(NetworkListener.GetInstance()?.IsNetworkAvailable ?? true))
            {
                _autoConnectPendingNoNetwork = true;
                Logger.Info("vpn auto-connect deferred - no network; will retry when network returns", "[VPN]");
                return;
            }
            // Cleared here so a network restore after this point does not start a second
            // auto-connect.
            _autoConnectPendingNoNetwork = false;
            string? siteId = PlatformServices.GlobalContext?.CurSiteId;
            bool mfaRequired = PropCurVpnInfo?.MfaEnforced == true;
            Logger.Info($"HandleAutoConnectVpn site={Desensitizer.GetDesenValue(siteId)} mfa_enforced={mfaRequired} hasVpnInfo={PropCurVpnInfo != null}", "[VPN]");
            // VPN info (global + user) may not be loaded yet; skip until it is.
            var vpnSvc = PlatformServices.Vpn;
            // The current VPN info is checked on the service itself, because this model's
            // PropCurVpnInfo may not have been refreshed yet.
            if (vpnSvc?.CurVpnGlobalInfo == null || vpnSvc.CurVpnUserInfo == null)
            {
                Logger.Warn($"HandleAutoConnectVpn: VPN info not ready (global={vpnSvc?.CurVpnGlobalInfo != null}, user={vpnSvc?.CurVpnUserInfo != null}), skipping startup auto-connect", "[VPN]");
                return;
            }
            // Sites with MFA enforced go through the auto-connect gate first.
            if (mfaRequired && !string.IsNullOrEmpty(siteId))
            {
                bool expiryLaunchReady = await EvaluateAutoConnectDispatchAsync(siteId);
                if (!expiryLaunchReady)
                {
                    return;
                }
            }
            Logger.Info("connect vpn on startup", "[VPN]");
            // HandleConnectVpn runs the MFA session check again, so the gate above only decides
            // whether an unattended connect is attempted.
            await HandleConnectVpn();
        }

        /// <summary>
        /// Connect from a notification's click action, only when the notification's
        /// site is still the active one.
        /// </summary>
        public Task TryAutoConnectFromToast(string expectedSiteId)
        {
            // The comparison is ordinal, and a null current site never matches a non-null expected
            // site, so a stale notification never connects the wrong site.
            string? currentSiteId = PlatformServices.GlobalContext?.CurSiteId;
            if (!string.Equals(currentSiteId, expectedSiteId, StringComparison.Ordinal))
            {
                Logger.Warn($"TryAutoConnectFromToast site-mismatch expected={Desensitizer.GetDesenValue(expectedSiteId)} current={Desensitizer.GetDesenValue(currentSiteId)}", "[VPN]");
                return Task.CompletedTask;
            }
            Logger.Info($"TryAutoConnectFromToast site={Desensitizer.GetDesenValue(expectedSiteId)}", "[VPN]");
            return HandleConnectVpn();
        }

        /// <summary>
        /// Registered as the service's OnCurVpnChanged handler. It refreshes the current VPN info
        /// and sub-panel site before reconnecting.
        /// </summary>
        public void HandleVpnSwitched()
        {
            PropCurVpnInfo = PlatformServices.Vpn?.CurVpnGlobalInfo;
            _subPanelStore.SetCurrentSite(PlatformServices.GlobalContext?.CurSiteId);
            // This sync is repeated inside HandleVpnReconnect. It is called first so the connected
            // flag is already correct when the log decision below is made.
            SyncConnectedStateForReconnect();
            if (PropIsVpnConnected)
            {
                Logger.Info($"reconnect vpn (vpn switched)", "[VPN]");
            }
            HandleVpnReconnect();
        }

        // Points the sub-panel store at the current workspace's site.
        public void HandleWorkspaceSwitched()
        {
            // Only the sub-panel site is updated. VPN info and tunnel state are refreshed through
            // the other entry points.
            _subPanelStore.SetCurrentSite(PlatformServices.GlobalContext?.CurSiteId);
        }

        // When the tile reads disconnected while our own tunnel is up for the
        // current site, bring the tile back to connected before a reconnect. A
        // tunnel owned by a different site is not adopted onto this tile.
        internal void SyncConnectedStateForReconnect()
        {
            // Only the direction disconnected to connected is handled here. A tile already reading
            // connected is left as it is.
            if (PropIsVpnConnected) return;
            var service = PlatformServices.Vpn;
            // The property pattern also fails when no VPN service is registered.
            if (service is not { IsUidVpnConnected: true }) return;
            string? ownedSiteId = service.ConnectedSiteId;
            // An empty owner id is treated as ours, so such a tunnel is adopted.
            if (!string.IsNullOrEmpty(ownedSiteId)
                && !string.Equals(ownedSiteId, PlatformServices.GlobalContext?.CurSiteId, StringComparison.Ordinal))
            {
                return; // a fallback-site tunnel is not adopted onto this tile
            }
            Logger.Info($"tile read disconnected while our tunnel is up - syncing before reconnect", "[VPN]");
            PropIsVpnConnected = true;
        }

        // Reconnect (disconnect + connect), not just connect, and only when the
        // tunnel is connected.
        private void HandleVpnReconnect()
        {
            // Without this sync, a tile wrongly reading disconnected would skip the reconnect and
            // leave the old tunnel running.
            SyncConnectedStateForReconnect();
            if (!PropIsVpnConnected) return;
            // Disconnect must finish before connect, because HandleConnectVpn returns immediately
            // while the tile still reads connected.
            _ = Task.Run(async () =>
            {
                await HandleDisconnectVpn();
                await HandleConnectVpn();
            });
        }

        #region commands
        /// <summary>
        /// A new RelayCommand is created on every get. The click toggles the tunnel based on the
        /// connected flag at the time of the click.
        /// </summary>
        public ICommand CmdConnectVpn => new RelayCommand(async () =>
        {
            Logger.Info($"{(PropIsVpnConnected ? "disconnect" : "connect")} vpn by manually", "[VPN]");
            if (PropIsVpnConnected)
                await HandleDisconnectVpn();
            else
                await HandleConnectVpn();
        }, CanExecute);

        /// <summary>
        /// Cancels both the tunnel connect and any pending session callback such as an in-progress
        /// sign-in. The connecting flag is then cleared directly instead of waiting for
        /// HandleConnectVpn's finally block.
        /// </summary>
        public ICommand CmdCancelConnectVpn => new RelayCommand(() =>
        {
            Logger.Info("cancel connect vpn", "[VPN]");
            PlatformServices.Vpn?.CancelConnect();
            PlatformServices.VpnSession?.CancelPendingCallback();
            PropIsVpnConnecting = false;
        }, CanExecute);

        /// <summary>
        /// Unlike the site retry, this leaves the health counters and the unreachable flag
        /// untouched and does nothing while connected.
        /// </summary>
        public ICommand CmdRetryConnectVpn => new RelayCommand(async () =>
        {
            Logger.Info("retry connect vpn (sub-panel)", "[VPN]");
            await HandleConnectVpn();
        }, CanExecute);

        // Retry path triggered by the "Vpn Unreachable" sub-panel. Resets the
        // health-reconnect counters and clears the site's unreachable flag
        // before a fresh connect.
        private async Task CmdRetrySiteConnectVpnExecuteAsync()
        {
            Logger.Info("retry site connect vpn (unreachable sub-panel)", "[VPN]");
            // The counters are zeroed so the health policy treats the next failure as a new
            // outage.
            _consecutiveVpnHealthFailures = 0;
            _autoReconnectAttempts = 0;
            string? siteId = PlatformServices.GlobalContext?.CurSiteId;
            if (!string.IsNullOrEmpty(siteId))
            {
                // Called directly without Dispatch because command handlers run on the UI thread.
                _subPanelStore.ClearSiteUnreachable(siteId);
            }
            // A tunnel that reads connected is torn down first, because HandleConnectVpn returns
            // immediately while the tile is connected.
            if (PropIsVpnConnected)
            {
                await HandleDisconnectVpn();
            }
            await HandleConnectVpn();
        }

        private void CmdRetrySiteConnectVpnExecute()
        {
            // The task is discarded. Failures inside the connect flow are not observed here.
            _ = CmdRetrySiteConnectVpnExecuteAsync();
        }

        public ICommand CmdRetrySiteConnectVpn => new RelayCommand(CmdRetrySiteConnectVpnExecute, CanExecute);

        public ICommand CmdRenewVpnSession => new RelayCommand(CmdRenewVpnSessionExecute, CanExecute);

        /// <summary>
        /// Only asks the session manager to renew. Any reconnect that follows a renew is driven by
        /// OnSessionUpdatedFromManager, not by this command.
        /// </summary>
        private async void CmdRenewVpnSessionExecute()
        {
            string? siteId = PlatformServices.GlobalContext?.CurSiteId;
            if (string.IsNullOrEmpty(siteId)) return;
            Logger.Info($"renew vpn session (banner) site={Desensitizer.GetDesenValue(siteId)}", "[VPN]");
            IVpnSessionManager? mgr = PlatformServices.VpnSession;
            if (mgr == null)
            {
                Logger.Warn($"CmdRenewVpnSession IVpnSessionManager not registered site={Desensitizer.GetDesenValue(siteId)}", "[VPN]");
                return;
            }
            await mgr.MaybeRenewAsync(siteId);
        }

        /// <summary>
        /// Unlike the other commands it is always executable, so the panel can be dismissed in any
        /// state.
        /// </summary>
        public ICommand CmdDismissVpnSubPanel => new RelayCommand(CmdDismissVpnSubPanelExecute, () => true);

        private void CmdDismissVpnSubPanelExecute()
        {
            string? siteId = PlatformServices.GlobalContext?.CurSiteId;
            if (string.IsNullOrEmpty(siteId)) return;
            Logger.Info($"dismiss vpn sub-panel site={Desensitizer.GetDesenValue(siteId)}", "[VPN]");
            // Clears only the current site's panel. Expiry marks and health counters are left as
            // they are.
            _subPanelStore.OnCleared(siteId);
        }
        #endregion
    }
}
