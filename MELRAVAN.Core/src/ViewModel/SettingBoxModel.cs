using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using MELRAVAN.Common;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.Setting;
using Identity.Net.Security;
using Identity.Net.Time;
using MELRAVAN.Feature.IdpLogin;
using Identity.Net.Mvvm;
using Identity.Net;

namespace MELRAVAN.ViewModel;

/// <summary>
/// Tray settings view-model. Constructed subscribed to static and service events; call Teardown to
/// detach, or the static events keep this instance alive.
/// </summary>
internal class SettingBoxModel : BaseCommand
{
    #region Private field


    private string _lastSyncTime;
    private bool _isImported;
    private bool _canShowSyncTime;
    private bool _canShowFeedback;
    private string _version;
    private bool _canShowWifiSetting;
    private bool _isWifiAdapterAvailable;
    private bool _canShowVpnSetting;
    private bool _canShowUnasSetting;
    private bool _canChangeUnasSmbEnable;
    private ITrayFileAccessVm _trayFileAccess;
    private bool _canShowRemoveCredentialSetting;

    // split VPN
    private bool _currentSiteIsOrg;
    private bool _canShowSplitVpnRules;
    private bool _isOrgSplitVpnDisabled;
    private bool _canSignOutVpn;
    private bool _isSplitVpnEnabled;
    private bool _isSplitVpnDebugLog;
    private List<VpnGlobalInfo> _vpnList;
    private VpnGlobalInfo _selectedVpn;
    private bool _sessionExpiryWarningVisible;
    private string _sessionExpiryTimeText;
    private bool _sessionTimeoutVisible;

    /// <summary>
    /// Static: every instance shares one callback slot, and assigning it replaces any previous
    /// listener.
    /// </summary>
    public static Action OnSmbAutoEnableChanged;

    private readonly Action<bool> _onUnasSmbMountingHandler;
    private readonly Action<DateTimeOffset> _onSessionExpiryWarningHandler;
    private readonly Action _onSessionExpiryResetHandler;
    private readonly Action _onSessionExpiredHandler;
    private readonly Action<bool> _onWifiAdapterChangedHandler;
    private readonly Action _onCredentialRotatedHandler;
    /// <summary>
    /// Holds the exact manager instance that was subscribed, so Teardown detaches from that
    /// instance even if PlatformServices.VpnSession has since been replaced or cleared.
    /// </summary>
    private Feature.VpnSession.IVpnSessionManager _vpnSessionMgrSubscribed;
    private readonly Action<string, bool> _onVpnSessionUpdated;
    private readonly Action<string> _onVpnSessionEnded;
    private readonly Action<string> _onVpnSessionExpired;
    private readonly Action<string> _onVpnSessionMfaCleared;
    private bool _subscribed;

    #endregion

    #region Interface property


    public string PropLastSyncTime
    {
        get => _lastSyncTime;
        set => SetProperty(ref _lastSyncTime, value);
    }

    public bool PropIsImported
    {
        get => _isImported;
        set => SetProperty(ref _isImported, value);
    }

    public bool PropCanShowSyncTime
    {
        get => _canShowSyncTime;
        set => SetProperty(ref _canShowSyncTime, value);
    }

    public bool PropCanShowFeedback
    {
        get => _canShowFeedback;
        set => SetProperty(ref _canShowFeedback, value);
    }


    /// <summary>
    ///     program version
    /// </summary>
    public string PropVersion
    {
        get
        {
            if (_version != null)
            {
                return _version;
            }

            _version = $"{FileHelper.GetProductName()} {FileHelper.GetVersion()}";
            return _version;
        }
    }

    public bool PropIsAutoCheckUpdate
    {
        get => PlatformServices.AppConfig?.AutoCheckUpdate ?? false;
        set
        {
            if (PlatformServices.AppConfig != null)
            {
                PlatformServices.AppConfig.AutoCheckUpdate = value;
            }

            // Raised even when AppConfig is null, so the binding re-reads the getter, which then
            // reports false.
            SetProperty();
        }
    }

    public bool PropIsAutoCheckUpdateEnforced => Config.IsEnforced(ConfigOptions.CheckUpdate);

    /// <summary>
    /// Hidden only when the policy forces the option and it is off; an enforced-on value stays
    /// visible (enforced=true, on=false gives hidden; enforced=true, on=true gives shown).
    /// </summary>
    public bool PropIsAutoCheckUpdateHidden => ShouldHideAutoCheckUpdate(PropIsAutoCheckUpdateEnforced, PropIsAutoCheckUpdate);

    /// <summary>
    /// Static and parameterised so the rule can be evaluated without platform services.
    /// </summary>
    internal static bool ShouldHideAutoCheckUpdate(bool isEnforced, bool isAutoCheckUpdateOn) => isEnforced && !isAutoCheckUpdateOn;

    public bool PropIsLaunchAtStartup
    {
        get => PlatformServices.AppConfig?.LaunchAtStartup ?? false;
        set
        {
            if (PlatformServices.AppConfig != null)
            {
                PlatformServices.AppConfig.LaunchAtStartup = value;
            }

            SetProperty();
        }
    }

    public bool PropIsLaunchAtStartupEnforced => Config.IsEnforced(ConfigOptions.LaunchAtStartup);

    public bool PropCanShowWifiSetting
    {
        get => _canShowWifiSetting;
        set
        {
            SetProperty(ref _canShowWifiSetting, value);
            SetProperty(nameof(PropCanShowWifiVisible)); // keep the gated property in sync
        }
    }

    public bool PropIsWifiAdapterAvailable
    {
        get => _isWifiAdapterAvailable;
        set => SetProperty(ref _isWifiAdapterAvailable, value);
    }

    public bool PropCanShowVpnSetting
    {
        get => _canShowVpnSetting;
        set
        {
            SetProperty(ref _canShowVpnSetting, value);
            SetProperty(nameof(PropCanShowVpnVisible)); // keep the gated property in sync
        }
    }

    public bool PropCanShowUnasSetting
    {
        get => _canShowUnasSetting;
        set
        {
            SetProperty(ref _canShowUnasSetting, value);
            SetProperty(nameof(PropCanShowUnasVisible)); // keep the gated property in sync
        }
    }

    public bool PropIsUnasSmbAutoMount
    {
        get => PlatformServices.GlobalContext?.CurrentContext?.IsAutoSmbMount ?? false;
        set
        {
            DataContext context = PlatformServices.GlobalContext?.CurrentContext;
            if (context == null)
            {
                // No context means nothing to persist; the notification and the
                // OnSmbAutoEnableChanged callback are skipped, so the UI keeps showing the
                // getter's false.
                return;
            }

            context.IsAutoSmbMount = value;
            SetProperty();
            // Fires after the context value is written, so listeners observe the new setting.
            OnSmbAutoEnableChanged?.Invoke();
        }
    }

    public bool PropCanChangeUnasSmbEnable
    {
        get => _canChangeUnasSmbEnable;
        set => SetProperty(ref _canChangeUnasSmbEnable, value);
    }

    /// <summary>
    ///     Tray file-access view-model, resolved from the <see cref="ServiceLocator" />.
    ///     Disposed and nulled on <see cref="Teardown" />.
    /// </summary>
    public ITrayFileAccessVm PropTrayFileAccess
    {
        get => _trayFileAccess;
        set => SetProperty(ref _trayFileAccess, value);
    }

    public bool PropCanShowRemoveCredentialSetting
    {
        get => _canShowRemoveCredentialSetting;
        set
        {
            SetProperty(ref _canShowRemoveCredentialSetting, value);
            SetProperty(nameof(PropCanShowRemoveCredential)); // keep the gated property in sync
        }
    }

    public bool PropIsAutoConnectWifiOnStartup
    {
        get => PlatformServices.AppConfig?.AutoConnectWifiOnStartup ?? false;
        set
        {
            if (PlatformServices.AppConfig != null)
            {
                PlatformServices.AppConfig.AutoConnectWifiOnStartup = value;
            }

            SetProperty();
        }
    }

    public bool PropIsAutoConnectWifiOnStartupEnforced => Config.IsEnforced(ConfigOptions.ConnectWiFiOnStartup);

    public bool PropIsAutoReconnectWifi
    {
        get => PlatformServices.AppConfig?.AutoReconnectWifi ?? false;
        set
        {
            if (PlatformServices.AppConfig != null)
            {
                PlatformServices.AppConfig.AutoReconnectWifi = value;
            }

            SetProperty();
        }
    }

    public bool PropIsAutoConnectVpnOnStartup
    {
        get => PlatformServices.AppConfig?.AutoConnectVpnOnStartup ?? false;
        set
        {
            if (PlatformServices.AppConfig != null)
            {
                PlatformServices.AppConfig.AutoConnectVpnOnStartup = value;
            }

            SetProperty();
        }
    }

    public bool PropIsAutoConnectVpnOnStartupEnforced => Config.IsEnforced(ConfigOptions.ConnectVpnOnStartup);


    // Split VPN properties

    /// <summary>
    ///     True while the current context is an org site or has an import pending.
    /// </summary>
    public bool PropCurrentSiteIsOrg
    {
        get => _currentSiteIsOrg;
        set => SetProperty(ref _currentSiteIsOrg, value);
    }

    /// <summary>
    ///     True when the active site has split VPN rules.
    /// </summary>
    public bool PropCanShowSplitVpnRules
    {
        get => _canShowSplitVpnRules;
        set => SetProperty(ref _canShowSplitVpnRules, value);
    }

    /// <summary>
    ///     True when the active site's org config locks split VPN off.
    /// </summary>
    public bool PropIsOrgSplitVpnDisabled
    {
        get => _isOrgSplitVpnDisabled;
        set => SetProperty(ref _isOrgSplitVpnDisabled, value);
    }

    /// <summary>
    ///     Bound to the "Sign Out VPN" button. True only when the active site's VPN info has
    ///     <c>MfaEnforced</c> set and the session manager holds an active session for
    ///     <see cref="PlatformServices.GlobalContext" />.CurSiteId. Recomputed at Refresh time and
    ///     on each VPN session event.
    /// </summary>
    public bool PropCanSignOutVpn
    {
        get => _canSignOutVpn;
        set => SetProperty(ref _canSignOutVpn, value);
    }

    /// <summary>End the MFA-gated split VPN session for the current site.</summary>
    public ICommand CmdSignOutVpn => new RelayCommand(async () =>
    {
        string siteId = PlatformServices.GlobalContext?.CurSiteId;
        // Nothing to end without a current site; the command then does nothing.
        if (string.IsNullOrEmpty(siteId))
        {
            return;
        }

        Feature.VpnSession.IVpnSessionManager siteMgr = PlatformServices.VpnSession;
        if (siteMgr == null)
        {
            return;
        }

        // The site id is passed through Desensitizer before logging.
        Logger.Info("sign-out vpn session site=" + Desensitizer.GetDesenValue(siteId), "[VPN]");
        await siteMgr.EndSessionAsync(siteId);
    }, () => PropCanSignOutVpn);

    /// <summary>True when split VPN is enabled at the time of the last Refresh.</summary>
    public bool PropIsSplitVpnEnabled
    {
        get => _isSplitVpnEnabled;
        set => SetProperty(ref _isSplitVpnEnabled, value);
    }

    public bool PropIsSplitVpnDebugLog
    {
        get => _isSplitVpnDebugLog;
        set
        {
            if (PlatformServices.AppConfig != null)
            {
                PlatformServices.AppConfig.SplitVpnDebugLog = value;
            }

            // The engine call runs only on an actual change, so re-assigning the same value does
            // not re-toggle debug logging; the config write happens either way. The comparison
            // must precede SetProperty, which overwrites the field.
            if (_isSplitVpnDebugLog != value)
            {
                PlatformServices.Vpn?.SwitchSplitVpnDebugLog(value);
            }

            SetProperty(ref _isSplitVpnDebugLog, value);
        }
    }

    /// <summary>
    ///     Sorted list of per-site VPN infos to surface when the org locks the toggle off. Only set
    ///     while the toggle is locked.
    /// </summary>
    public List<VpnGlobalInfo> PropVpnList
    {
        get => _vpnList;
        set => SetProperty(ref _vpnList, value);
    }

    /// <summary>The site the "Default VPN Network" dropdown currently points at.</summary>
    public VpnGlobalInfo PropSelectedVpn
    {
        get => _selectedVpn;
        set => SetProperty(ref _selectedVpn, value);
    }

    /// <summary>True when the session is expiring soon but may still be refreshed (warning banner + tray line).</summary>
    public bool PropSessionExpiryWarningVisible
    {
        get => _sessionExpiryWarningVisible;
        set => SetProperty(ref _sessionExpiryWarningVisible, value);
    }

    /// <summary>Expiry clock time (local, short time) from the most recent warning event.</summary>
    public string PropSessionExpiryTimeText
    {
        get => _sessionExpiryTimeText;
        set
        {
            SetProperty(ref _sessionExpiryTimeText, value);
            // PropReauthenticateLabel is computed from the time text and has no setter, so it is
            // re-notified here.
            SetProperty(nameof(PropReauthenticateLabel)); // label embeds the time
        }
    }

    /// <summary>Tray reauthenticate line with the session expiry time.</summary>
    public string PropReauthenticateLabel => $"{Resource.GetString("session.expiry.warning.reauthenticate")} - {Resource.GetString("session.expiry.warning.title")} {_sessionExpiryTimeText}";

    /// <summary>True when the session has already timed out (refresh failed or session ended).</summary>
    public bool PropSessionTimeoutVisible
    {
        get => _sessionTimeoutVisible;
        set
        {
            SetProperty(ref _sessionTimeoutVisible, value);
            // The Visible properties fold in the timeout flag, so each needs its own change
            // notification when the flag flips.
            SetProperty(nameof(PropCanShowRemoveCredential));
            SetProperty(nameof(PropCanShowWifiVisible));
            SetProperty(nameof(PropCanShowVpnVisible));
            SetProperty(nameof(PropCanShowUnasVisible));
        }
    }

    /// <summary>“Remove Credential” option: visible once there is something to clear.</summary>
    public bool PropCanShowRemoveCredential => _canShowRemoveCredentialSetting;

    /// <summary>Tray "Wi-Fi Setting" entry: the underlying <see cref="PropCanShowWifiSetting" /> hidden once the session has timed out.</summary>
    public bool PropCanShowWifiVisible => _canShowWifiSetting && !_sessionTimeoutVisible;

    /// <summary>Tray "VPN Setting" entry: the underlying <see cref="PropCanShowVpnSetting" /> hidden once the session has timed out.</summary>
    public bool PropCanShowVpnVisible => _canShowVpnSetting && !_sessionTimeoutVisible;

    /// <summary>Tray "UNAS Setting" entry: the underlying <see cref="PropCanShowUnasSetting" /> hidden once the session has timed out.</summary>
    public bool PropCanShowUnasVisible => _canShowUnasSetting && !_sessionTimeoutVisible;

    #endregion

    #region Constructor


    /// <summary>
    ///     Builds the tray settings view-model with current state and subscribes to credential,
    ///     SMB, VPN, and Wi‑Fi notifications.
    /// </summary>
    public SettingBoxModel()
    {
        // Without a recorded sync time, the current time is shown. The value is a seconds
        // timestamp converted to local time and formatted as the culture's general short
        // date/time.
        DateTime t = TimeHelper.GetLocalDateTime(PlatformServices.GlobalContext?.LastSyncTime ?? TimeHelper.GetTimestampSec());
        _lastSyncTime = t.ToString("g", CultureInfo.CurrentCulture);
        _isImported = PlatformServices.GlobalContext?.IsImported ?? false;

        _canShowWifiSetting = PlatformServices.Wifi?.HasWifiResource() ?? false;
        _isWifiAdapterAvailable = PlatformServices.Wifi?.IsWifiAdapterAvailable() ?? false;
        _canShowVpnSetting = PlatformServices.Vpn?.HasVpnResource() ?? false;
        _canShowUnasSetting = PlatformServices.Unas?.HasSmbResource() ?? false;
        _canChangeUnasSmbEnable = true;

        _trayFileAccess = ServiceLocator.TryResolve<ITrayFileAccessVm>();

        _canShowRemoveCredentialSetting = PlatformServices.GlobalContext?.IsImported ?? false;

        _isSplitVpnDebugLog = PlatformServices.AppConfig?.SplitVpnDebugLog ?? false;

        _sessionExpiryWarningVisible = StdModelSessionState.IsSessionExpiring;
        // Null when no expiry time is known, leaving the label with an empty time part.
        _sessionExpiryTimeText = StdModelSessionState.CurrentSessionExpiryTime?.ToLocalTime().ToString("t");
        _sessionTimeoutVisible = StdModelSessionState.IsSessionTimedOut;

        // Cache event-handler delegates so Subscribe and Teardown use the exact same reference.
        _onUnasSmbMountingHandler = mounting => PropCanChangeUnasSmbEnable = !mounting;
        // A warning always brings a new expiry time, so the text is set before the banner is
        // shown.
        _onSessionExpiryWarningHandler = expireAt =>
        {
            PropSessionExpiryTimeText = expireAt.ToLocalTime().ToString("t");
            PropSessionExpiryWarningVisible = true;
        };
        _onSessionExpiryResetHandler = () =>
        {
            PropSessionExpiryWarningVisible = false;
            PropSessionTimeoutVisible = false;
        };
        // Expiry replaces the warning with the timeout state; both flags are never left true
        // together by these handlers.
        _onSessionExpiredHandler = () =>
        {
            PropSessionExpiryWarningVisible = false;
            PropSessionTimeoutVisible = true;
        };
        // Adapter events may arrive off the UI thread; when Dispatcher is null the update is
        // dropped, not applied inline.
        _onWifiAdapterChangedHandler = available =>
            Dispatcher?.Post(() => { PropIsWifiAdapterAvailable = available; });
        _onCredentialRotatedHandler = DispatchCredentialRotated;
        // All four session events only trigger a recompute from live manager state, so the event
        // payloads are ignored.
        _onVpnSessionUpdated = (_, _) => DispatchSignOutRecompute();
        _onVpnSessionEnded = _ => DispatchSignOutRecompute();
        _onVpnSessionExpired = _ => DispatchSignOutRecompute();
        _onVpnSessionMfaCleared = _ => DispatchSignOutRecompute();

        Subscribe();
    }

    #endregion

    #region Public methods

    public void Subscribe()
    {
        // Guard makes Subscribe idempotent; calling it twice would otherwise add each handler
        // twice and deliver every event twice.
        if (_subscribed)
        {
            return;
        }

        _subscribed = true;
        StdModelSessionState.OnUnasSmbMounting += _onUnasSmbMountingHandler;
        StdModelSessionState.OnSessionExpiryWarning += _onSessionExpiryWarningHandler;
        StdModelSessionState.OnSessionExpiryReset += _onSessionExpiryResetHandler;
        StdModelSessionState.OnSessionExpired += _onSessionExpiredHandler;
        if (PlatformServices.Wifi != null)
        {
            PlatformServices.Wifi.NotifyWifiAdapterChanged += _onWifiAdapterChangedHandler;
        }

        if (PlatformServices.GlobalContext != null)
        {
            PlatformServices.GlobalContext.OnCredentialRotated += _onCredentialRotatedHandler;
        }

        // Captured into the field rather than re-read in Teardown; see _vpnSessionMgrSubscribed.
        _vpnSessionMgrSubscribed = PlatformServices.VpnSession;
        if (_vpnSessionMgrSubscribed != null)
        {
            _vpnSessionMgrSubscribed.OnVpnSessionUpdated += _onVpnSessionUpdated;
            _vpnSessionMgrSubscribed.OnVpnSessionEnded += _onVpnSessionEnded;
            _vpnSessionMgrSubscribed.OnVpnSessionExpired += _onVpnSessionExpired;
            _vpnSessionMgrSubscribed.OnVpnSessionMfaCleared += _onVpnSessionMfaCleared;
        }
    }

    public void Teardown()
    {
        // Mirrors the Subscribe guard, so repeated Teardown calls are no-ops and the file-access
        // VM is disposed only once per subscription.
        if (!_subscribed)
        {
            return;
        }

        _subscribed = false;
        StdModelSessionState.OnUnasSmbMounting -= _onUnasSmbMountingHandler;
        StdModelSessionState.OnSessionExpiryWarning -= _onSessionExpiryWarningHandler;
        StdModelSessionState.OnSessionExpiryReset -= _onSessionExpiryResetHandler;
        StdModelSessionState.OnSessionExpired -= _onSessionExpiredHandler;
        if (PlatformServices.Wifi != null)
        {
            PlatformServices.Wifi.NotifyWifiAdapterChanged -= _onWifiAdapterChangedHandler;
        }

        if (PlatformServices.GlobalContext != null)
        {
            PlatformServices.GlobalContext.OnCredentialRotated -= _onCredentialRotatedHandler;
        }

        if (_vpnSessionMgrSubscribed != null)
        {
            _vpnSessionMgrSubscribed.OnVpnSessionUpdated -= _onVpnSessionUpdated;
            _vpnSessionMgrSubscribed.OnVpnSessionEnded -= _onVpnSessionEnded;
            _vpnSessionMgrSubscribed.OnVpnSessionExpired -= _onVpnSessionExpired;
            _vpnSessionMgrSubscribed.OnVpnSessionMfaCleared -= _onVpnSessionMfaCleared;
            _vpnSessionMgrSubscribed = null;
        }

        // Disposed and then nulled so a later Refresh resolves a fresh instance instead of
        // rebuilding a disposed one.
        PropTrayFileAccess?.Dispose();
        PropTrayFileAccess = null;
    }

    private void DispatchCredentialRotated()
    {
        // Without a Dispatcher, Refresh runs inline on the raising thread.
        if (Dispatcher == null)
        {
            Refresh();
            return;
        }

        Dispatcher.Post(Refresh);
    }

    private void DispatchSignOutRecompute()
    {
        // Marshal onto UI thread when Dispatcher is available so the property
        // notification lands on the binding target. Recompute from the live manager state.
        if (Dispatcher == null)
        {
            PropCanSignOutVpn = ComputeCanSignOutVpn();
            return;
        }

        Dispatcher.Post(() => PropCanSignOutVpn = ComputeCanSignOutVpn());
    }

    /// <summary>
    ///     Single source of truth for the Sign Out VPN enable bit. Returns true iff the
    ///     active site's VPN info has <c>MfaEnforced</c> set AND the manager holds an active
    ///     session for the active site.
    /// </summary>
    private static bool ComputeCanSignOutVpn()
    {
        string siteId = PlatformServices.GlobalContext?.CurSiteId;
        if (string.IsNullOrEmpty(siteId))
        {
            return false;
        }

        IVpnService vpnService = PlatformServices.Vpn;
        // Null service or info counts as not enforced, which keeps the button disabled.
        if (vpnService?.CurVpnGlobalInfo?.MfaEnforced != true)
        {
            return false;
        }

        Feature.VpnSession.IVpnSessionManager mgr = PlatformServices.VpnSession;
        // The out value is discarded; only the presence of an active session matters.
        return mgr != null && mgr.TryGetActive(siteId, out _);
    }

    /// <summary>
    ///     Refreshes all identity- and site-derived properties (org/split-VPN flags, resource
    ///     visibility, unas mounts, session strings, VPN list, tray file-access VM) after context
    ///     or org data changes.
    /// </summary>
    public void Refresh()
    {
        IGlobalContext globalContext = PlatformServices.GlobalContext;
        // An import still pending is treated as an org site, so the org-only UI shows before
        // import completes.
        if (globalContext?.CurrentContext?.IsImportPending == true || globalContext?.IsOrg == true)
        {
            PropCurrentSiteIsOrg = true;
        }
        else
        {
            PropCurrentSiteIsOrg = false;
        }

        PropIsImported = globalContext?.IsImported ?? false;
        // All of these visibility flags depend on an import; before one, every resource setting is
        // hidden, whatever resources exist.
        PropCanShowSyncTime = PropIsImported;
        PropCanShowFeedback = PropIsImported;
        PropCanShowRemoveCredentialSetting = PropIsImported;
        PropCanShowWifiSetting = PropIsImported && PlatformServices.Wifi?.HasWifiResource() == true;
        PropIsWifiAdapterAvailable = PlatformServices.Wifi?.IsWifiAdapterAvailable() ?? false;
        PropCanShowVpnSetting = PropIsImported && PlatformServices.Vpn?.HasVpnResource() == true;
        PropCanShowUnasSetting = PropIsImported && PlatformServices.Unas?.HasSmbResource() == true;

        DateTime t = TimeHelper.GetLocalDateTime(globalContext?.LastSyncTime ?? TimeHelper.GetTimestampSec());
        PropLastSyncTime = t.ToString("g", CultureInfo.CurrentCulture);

        // Goes through the property setter, which writes the value back to the context and invokes
        // OnSmbAutoEnableChanged on every Refresh.
        PropIsUnasSmbAutoMount = globalContext?.CurrentContext?.IsAutoSmbMount ?? false;

        PropSessionExpiryWarningVisible = StdModelSessionState.IsSessionExpiring;
        PropSessionTimeoutVisible = StdModelSessionState.IsSessionTimedOut;
        // Set after the visibility flags; the label notification from this setter then reflects
        // the latest time.
        PropSessionExpiryTimeText = StdModelSessionState.CurrentSessionExpiryTime?.ToLocalTime().ToString("t");

        IVpnService vpn = PlatformServices.Vpn;
        PropIsSplitVpnEnabled = vpn?.IsSplitEnabled ?? false;
        PropCanShowSplitVpnRules = vpn?.HasSplitVpnRules ?? false;
        PropIsOrgSplitVpnDisabled = vpn?.IsOrgSplitDisabled ?? false;

        // The list and selection are updated only while the org lock is on; otherwise they keep
        // their previous values.
        if (PropIsOrgSplitVpnDisabled)
        {
            // Sorted by name ignoring case, e.g. "beta", "Alpha" becomes "Alpha", "beta". Null if
            // the service or its list is null.
            PropVpnList = vpn?.VpnGlobalInfoList?.OrderBy(info => info.Name, StringComparer.OrdinalIgnoreCase).ToList();
            PropSelectedVpn = vpn?.CurVpnGlobalInfo;
        }

        PropCanSignOutVpn = ComputeCanSignOutVpn();

        // Tray file-access view-model: resolve it if not present yet, then rebuild it.
        if (PropTrayFileAccess == null)
        {
            PropTrayFileAccess = ServiceLocator.TryResolve<ITrayFileAccessVm>();
        }

        PropTrayFileAccess?.Rebuild();

        // Warm the SMB mount-point letter cache while the tray is open.
        PlatformServices.Unas?.SeedMountLetterCacheAsync();
    }

    /// <summary>
    ///     Sets the user-selected default site for org-disabled split VPN: switches the current
    ///     VPN, persists the selection, and updates <see cref="PropSelectedVpn" /> when
    ///     <see cref="PropIsOrgSplitVpnDisabled" /> is active.
    /// </summary>
    /// <param name="vpn">Chosen VPN site for org-disabled split VPN; null is ignored.</param>
    public void SetSelectedVpn(VpnGlobalInfoV3 vpn)
    {
        // Selection changes are accepted only while the org lock is on, matching when the dropdown
        // list is populated.
        if (!PropIsOrgSplitVpnDisabled || vpn == null)
        {
            return;
        }

        PlatformServices.Vpn?.SwitchCurrentVpn(vpn.SiteId);
        // Persisted per current site, keyed by CurSiteId, which may be null.
        PreferenceContext.PersistSelectedVpn(PlatformServices.GlobalContext?.CurSiteId, vpn.SiteId);
        // Re-read from the service rather than built from the argument, so the dropdown shows
        // whatever the switch actually produced.
        PropSelectedVpn = PlatformServices.Vpn?.CurVpnGlobalInfo;
    }

    public ICommand CmdReauthenticate => new RelayCommand(async () =>
    {
        Logger.Info("reauthenticate from session expiry warning (tray)", "[CREDENTIAL]");
        await IdpLoginManager.Instance.ReauthenticateViaIdp();
    }, CanExecute);

    public ICommand CmdSessionTimeoutSignIn => new RelayCommand(async () =>
    {
        Logger.Info("sign in from session timeout banner (tray)", "[CREDENTIAL]");
        // The timeout guard is reset before sign-in starts, so the new login is not blocked by the
        // earlier timeout state.
        PlatformServices.UidApi?.ResetSessionTimeoutGuard();
        await IdpLoginManager.Instance.ReauthenticateViaIdp();
    }, CanExecute);

    #endregion
}
