/*
 * Keeps a bindable Wi-Fi status card in step with the platform Wi-Fi service and drives manual,
 * automatic and retry-based connection to the current site's network. Platform events (connection,
 * radio, scan state) and refresh calls from the host write the Prop* flags, marshalling to the UI
 * dispatcher where they may arrive off-thread. Startup auto-connect scans once, then connects,
 * defers, or hands off to a background retry loop that owns an interlocked busy flag until it
 * ends. A deferred attempt arms a pending state that a one-shot bridge fires later, when config
 * becomes ready or the access point first appears. A connect-duration timer runs while connected
 * and feeds the elapsed-time text.
 */
using System;
using System.Threading;
using System.Windows.Input;
using MELRAVAN.Common;
using MELRAVAN.Common.Network;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.Wifi;
using Identity.Net;
using Identity.Net.Mvvm;
using Identity.Net.Time;

namespace MELRAVAN.ViewModel
{
    /// <summary>
    /// View model for the Wi-Fi card; change notification and the command CanExecute come from
    /// BaseCommand, and Teardown must be called to drop the platform event subscriptions added in
    /// the constructor.
    /// </summary>
    class WiFiBoxModel : BaseCommand
    {
        /// <summary>
        /// Started on connect and stopped on disconnect or network loss; each tick pushes its
        /// formatted running time into PropTimeOfWifiUsed.
        /// </summary>
        RecordTimer _wifiTimer;
        string _wifiName = "";
        string _timeOfWifiUsed = "";
        bool _canShowWiFi;
        bool _isWifiConnecting;
        bool _isWifiDisconnecting;
        bool _isWifiConnected;
        bool _isWifiAvailable;
        /// <summary>
        /// Starts true so that RefreshUIStatus only sees a false-to-true rise after the platform
        /// has actually reported false once.
        /// </summary>
        bool _isWifiConfigProperly = true;
        WifiBodyKind _wifiBodyKind;
        bool _isWifiFound;
        bool _isWifiScanning;
        bool _isRetryLoopArmed;
        bool _isWifiRadioOn;
        bool _isWifiHasInterface;
        /// <summary>
        /// Starts true, so the UI shows no location warning until CheckIfLocationEnable has run.
        /// </summary>
        bool _isWifiLocationEnabled = true;

        /// <summary>
        /// Count of auto-reconnect attempts, compared against WIFI_RECONNECT_TIMES_LIMIT; reset to
        /// zero on a successful connect and when the radio comes back on.
        /// </summary>
        int _wifiReconnectTimes;
        /// <summary>
        /// Interlocked 0/1 flag marking an auto-connect run in progress; when a retry loop is
        /// spawned the loop, not HandleAutoConnectWifi, clears it.
        /// </summary>
        int _isAutoConnecting;
        /// <summary>
        /// Replaced at the start of every HandleAutoConnectWifi run; cancelling it stops that run's
        /// retry loop.
        /// </summary>
        CancellationTokenSource _autoConnectCts = new CancellationTokenSource();
        bool _autoConnectPending; // set when auto-connect is deferred
        bool _autoConnectBridgeFired; // one-shot guard for the pending bridge
        DateTime _autoConnectPendingSince = DateTime.MinValue; // stamp on every pending arm; evaluates the 15-min TTL

        // PropIsWifiFound reflects AP scan-result presence
        // (see CheckIfWifiFound / HandleAutoConnectWifi). PropIsWifiScanning mirrors the
        // platform's ScanStateChanged signal so the UI can show a spinner while the platform's
        // AP scan is running.
        public bool PropCanShowWifi { get => _canShowWiFi; set => SetProperty(ref _canShowWiFi, value); }
        public bool PropIsWifiConnecting { get => _isWifiConnecting; set => SetProperty(ref _isWifiConnecting, value); }
        public bool PropIsWifiDisconnecting { get => _isWifiDisconnecting; set => SetProperty(ref _isWifiDisconnecting, value); }
        public bool PropIsWifiConnected { get => _isWifiConnected; set => SetProperty(ref _isWifiConnected, value); }
        public string PropWifiName { get => _wifiName; set => SetProperty(ref _wifiName, value); }
        public string PropTimeOfWifiUsed { get => _timeOfWifiUsed; set => SetProperty(ref _timeOfWifiUsed, value); }
        public bool PropIsWifiAvailable { get => _isWifiAvailable; set => SetProperty(ref _isWifiAvailable, value); }
        public bool PropIsWifiConfigProperly { get => _isWifiConfigProperly; set => SetProperty(ref _isWifiConfigProperly, value); }
        /// <summary>
        /// Setting the kind also raises change for PropIsWifiDependencyMissing, which is computed
        /// from this field and has no setter of its own.
        /// </summary>
        public WifiBodyKind PropWifiBodyKind
        {
            get => _wifiBodyKind;
            set
            {
                SetProperty(ref _wifiBodyKind, value);
                // Propagate to the computed flag so binders only need one level of change detection.
                SetProperty(nameof(PropIsWifiDependencyMissing));
            }
        }
        public bool PropIsWifiDependencyMissing => _wifiBodyKind == WifiBodyKind.DependencyMissing;
        public bool PropIsWifiFound { get => _isWifiFound; set => SetProperty(ref _isWifiFound, value); }
        /// <summary>
        /// PropIsSearching has no backing field, so both inputs must raise its change when they
        /// move.
        /// </summary>
        public bool PropIsWifiScanning { get => _isWifiScanning; set { SetProperty(ref _isWifiScanning, value); SetProperty(nameof(PropIsSearching)); } }
        public bool PropIsRetryLoopArmed { get => _isRetryLoopArmed; set { SetProperty(ref _isRetryLoopArmed, value); SetProperty(nameof(PropIsSearching)); } }
        /// <summary>
        /// True while either a platform scan is running or the auto-connect retry loop is waiting
        /// between scans.
        /// </summary>
        public bool PropIsSearching => PropIsWifiScanning || PropIsRetryLoopArmed;
        public bool PropIsWifiRadioOn { get => _isWifiRadioOn; set => SetProperty(ref _isWifiRadioOn, value); }
        public bool PropIsWifiHasInterface { get => _isWifiHasInterface; set => SetProperty(ref _isWifiHasInterface, value); }
        public bool PropIsLocationEnabled { get => _isWifiLocationEnabled; set => SetProperty(ref _isWifiLocationEnabled, value); }

        /// <summary>
        /// Plain property with no change notification; set by site switch, manual disconnect and
        /// cancel, cleared only by a successful connect, and checked by HandleAutoReconnectWifi
        /// before any retry.
        /// </summary>
        public bool PropStopReconnectWifi { get; set; } = false;

        /// <summary>
        /// Event handlers are attached only when a platform Wi-Fi service exists at construction
        /// time; a service that appears later is not subscribed.
        /// </summary>
        public WiFiBoxModel()
        {
            _wifiTimer = new RecordTimer("wifi", 500);
            _wifiTimer.RunningTimeChanged += WifiTimer_RunningTimeChanged;
            var wifi = PlatformServices.Wifi;
            if (wifi != null)
            {
                wifi.OnWifiConnectionChanged += HandleWifiConnectChanged;
                wifi.NotifyWifiRadioChanged += HandleWifiRadioChanged;
                wifi.ScanStateChanged += OnScanStateChanged;
            }
        }

        /// <summary>
        /// The platform may raise this from any thread; when no Dispatcher is set the scan-state
        /// change is dropped rather than written directly.
        /// </summary>
        void OnScanStateChanged(bool isScanning)
        {
            // Marshal to UI thread.
            Dispatcher?.InvokeAsync(() =>
            {
                PropIsWifiScanning = isScanning;
                return System.Threading.Tasks.Task.CompletedTask;
            });
        }

        /// <summary>
        /// Removes the same three handlers the constructor added; without it the platform service
        /// keeps this instance reachable and keeps calling it.
        /// </summary>
        public void Teardown()
        {
            var wifi = PlatformServices.Wifi;
            if (wifi == null) return;
            wifi.ScanStateChanged -= OnScanStateChanged;
            wifi.OnWifiConnectionChanged -= HandleWifiConnectChanged;
            wifi.NotifyWifiRadioChanged -= HandleWifiRadioChanged;
        }

        /// <summary>
        /// Clears both the pending flag and the one-shot guard, so the next arm starts fresh; the
        /// pending timestamp is left as is because it is only read while pending.
        /// </summary>
        void ResetAutoConnectPending()
        {
            _autoConnectPending = false;
            _autoConnectBridgeFired = false;
        }

        /// <summary>
        /// Stamps the arm time in UTC, which TryBridgeAutoConnect compares against DateTime.UtcNow
        /// for the expiry check.
        /// </summary>
        void ArmAutoConnectPending()
        {
            _autoConnectPending = true;
            _autoConnectPendingSince = DateTime.UtcNow;
            _autoConnectBridgeFired = false; // fresh arm resets the one-shot guard
        }

        /// <summary>
        /// Cancelling a source that has already been disposed throws, so that case is swallowed.
        /// </summary>
        void CancelAutoConnect()
        {
            try { _autoConnectCts?.Cancel(); } catch (ObjectDisposedException) { }
        }

        void WifiTimer_RunningTimeChanged(string runningTime, long runningTimeSec)
        {
            PropTimeOfWifiUsed = runningTime;
        }

        /// <summary>
        /// Drops any deferred or running auto-connect before asking the platform to reload its
        /// Wi-Fi data, so old retries do not act on the new data.
        /// </summary>
        public void UpdateData()
        {
            ResetAutoConnectPending();
            CancelAutoConnect();
            PlatformServices.Wifi?.UpdateWifiData();
        }

        /// <summary>
        /// Full resync of the card. A missing service hides the card; a missing backend switches to
        /// the asynchronous managed probe; otherwise flags are read synchronously and location and
        /// AP presence are rechecked in the background.
        /// </summary>
        public void RefreshUIStatus()
        {
            PlatformServices.WifiRadio?.RegisterNotification();
            var wifi = PlatformServices.Wifi;
            if (wifi == null)
            {
                PropCanShowWifi = false;
                return;
            }
            // Returning here skips the normal visibility path entirely;
            // RefreshManagedWifiStateAsync sets every flag that path would.
            if (wifi.IsWifiBackendUnavailable())
            {
                _ = RefreshManagedWifiStateAsync();
                return;
            }
            var (canShow, hasAdapter, radioOn, available) = wifi.GetVisibilityState();
            // Reset to Normal here because the managed path may have left DependencyMissing from
            // an earlier refresh.
            PropWifiBodyKind = WifiBodyKind.Normal;
            PropCanShowWifi = canShow;
            PropWifiName = wifi.Ssid;
            PropIsWifiRadioOn = radioOn;
            PropIsWifiHasInterface = hasAdapter;
            PropIsWifiAvailable = available;
            // Detect config-ready rising via a pre-set compare so the bridge is not
            // re-triggered on every refresh once properly=true has already latched.
            bool wasConfigProperly = PropIsWifiConfigProperly;
            PropIsWifiConfigProperly = wifi.IsWifiConfigProperly();
            if (!wasConfigProperly && PropIsWifiConfigProperly)
                TryBridgeAutoConnect();
            // Both checks are fire-and-forget; they update PropIsLocationEnabled and
            // PropIsWifiFound when they finish, and CheckIfWifiFound may fire the bridge.
            _ = CheckIfLocationEnable();
            _ = CheckIfWifiFound();
        }

        /// <summary>
        /// Used when the normal Wi-Fi backend is unavailable: probes connection state, derives the
        /// body kind from resource presence and the probe, then applies all flags on the
        /// dispatcher. With no dispatcher nothing is applied.
        /// </summary>
        async System.Threading.Tasks.Task RefreshManagedWifiStateAsync()
        {
            var wifi = PlatformServices.Wifi;
            if (wifi == null) return;
            var hasResource = wifi.HasWifiResource();
            // ConfigureAwait(false) lets the rest run off the UI thread, which is why every
            // property write below is inside the dispatcher call.
            var connected = await wifi.ProbeManagedWifiConnectedAsync().ConfigureAwait(false);
            var bodyKind = WifiBodyKindResolver.Compute(hasResource, WifiBodyKindResolver.IsBackendDependencyMissing(true, connected));
            await (Dispatcher?.InvokeAsync(() =>
            {
                PropWifiBodyKind = bodyKind;
                PropIsWifiConnected = connected;
                // A confirmed connection implies every prerequisite flag, so they are forced true
                // rather than queried individually.
                if (connected)
                {
                    PropCanShowWifi = true;
                    PropIsWifiHasInterface = true;
                    PropIsWifiRadioOn = true;
                    PropIsWifiAvailable = true;
                    PropIsWifiFound = true;
                    PropIsLocationEnabled = true;
                    PropIsWifiConfigProperly = wifi.IsWifiConfigProperly();
                    PropWifiName = wifi.Ssid;
                    _wifiTimer.Start();
                }
                else
                {
                    // When not connected the card stays visible only to show the
                    // missing-dependency body; for any other kind it is hidden.
                    PropCanShowWifi = bodyKind == WifiBodyKind.DependencyMissing;
                    _wifiTimer.Stop();
                }
                return System.Threading.Tasks.Task.CompletedTask;
            }) ?? System.Threading.Tasks.Task.CompletedTask);
        }

        /// <summary>
        /// Disconnects when the service, its resource or its config is gone; HandleDisconnectWifi
        /// itself returns early if not connected.
        /// </summary>
        public void CheckIfDisconnect()
        {
            var wifi = PlatformServices.Wifi;
            if (wifi == null || !wifi.HasWifiResource() || !wifi.IsWifiConfigProperly())
                HandleDisconnectWifi();
        }

        public System.Threading.Tasks.Task ForceDisconnect()
        {
            return HandleDisconnectWifi();
        }

        /// <summary>
        /// Only starts the timer on a connected result; a disconnected result clears the flag but
        /// leaves the timer as it was.
        /// </summary>
        public void CheckIfConnected()
        {
            var wifi = PlatformServices.Wifi;
            if (wifi == null)
            {
                PropIsWifiConnected = false;
                return;
            }
            if (wifi.IsWifiBackendUnavailable())
            {
                _ = RefreshManagedWifiStateAsync();
                return;
            }
            PropIsWifiConnected = wifi.IsCurSiteWifiConnected();
            if (PropIsWifiConnected) _wifiTimer.Start();
        }


        /// <summary>
        /// Runs the check on the UI dispatcher when there is one, otherwise inline on the caller's
        /// thread.
        /// </summary>
        public void HandleNetworkAvailabilityChanged(bool isAvailable)
        {
            var dispatcher = Identity.Net.Mvvm.BaseCommand.Dispatcher;
            void Apply()
            {
                if (!ShouldClearOnNetworkLoss(isAvailable, PropIsWifiConnected)) return;
                Logger.Info("network lost (no real underlay) - clearing wifi connected flag", "[WIFI]");
                PropIsWifiConnected = false;
                _wifiTimer.Stop();
            }
            if (dispatcher == null) { Apply(); return; }
            _ = dispatcher.InvokeAsync(() => { Apply(); return System.Threading.Tasks.Task.CompletedTask; });
        }

        /// <summary>
        /// Clears only on the transition case: available=false with connected=true. Any other pair,
        /// such as false/false, leaves state untouched.
        /// </summary>
        internal static bool ShouldClearOnNetworkLoss(bool isAvailable, bool isConnected) =>
            !isAvailable && isConnected;

        /// <summary>
        /// Checks in cost order and stops at the first failure: service availability, then
        /// location, then AP presence, which may scan.
        /// </summary>
        async System.Threading.Tasks.Task<bool> CheckIfCanConnect()
        {
            var wifi = PlatformServices.Wifi;
            if (wifi == null || !wifi.IsWifiAvailable()) return false;
            if (!await CheckIfLocationEnable()) return false;
            if (!await CheckIfWifiFound()) return false;
            return true;
        }

        /// <summary>
        /// Resolves AP presence from the cheapest source first: an active connection to the SSID,
        /// then a cached scan result, then a live scan. A false-to-true change fires the bridge, so
        /// the AP first appearing can resume a deferred auto-connect.
        /// </summary>
        async System.Threading.Tasks.Task<bool> CheckIfWifiFound()
        {
            var wifi = PlatformServices.Wifi;
            if (wifi == null) return false;
            // Captured before the scan so a site switch during the await can be detected.
            var enterSsid = wifi.Ssid;
            var wasPreviouslyFound = PropIsWifiFound;
            if (wifi.IsConnectedToCurrentSsid())
            {
                PropIsWifiFound = true;
                if (!wasPreviouslyFound) TryBridgeAutoConnect();
                return PropIsWifiFound;
            }
            if (wifi.TryGetCachedScanResult(out var cached))
            {
                PropIsWifiFound = cached;
                if (PropIsWifiFound && !wasPreviouslyFound) TryBridgeAutoConnect();
                return PropIsWifiFound;
            }
            var found = await wifi.Scan();
            if (!IsStillCurrentSsid(enterSsid))
            {
                MELRAVAN.Common.Logger.Info(
                    $"CheckIfWifiFound discarding stale scan: enter='{enterSsid}' now='{wifi.Ssid}'",
                    "[WIFI]"
                );
                // Keeps the previous found value instead of writing a result that belongs to
                // another site's SSID.
                return PropIsWifiFound;
            }
            PropIsWifiFound = found;
            if (PropIsWifiFound && !wasPreviouslyFound)
                TryBridgeAutoConnect();
            return PropIsWifiFound;
        }

        /// <summary>
        /// Outcome of the pending-bridge check; only Fire launches a connect, and Expired also
        /// clears the pending state.
        /// </summary>
        internal enum BridgeResult
        {
            Fire,
            NotPending,
            AlreadyFired,
            Connected,
            SettingDisabled,
            Expired,
        }

        /// <summary>
        /// Checks run in a fixed order, so the first failing rule names the result. With
        /// timeoutMinutes 15 and pendingSince 16 minutes before now, 16 &gt; 15 gives Expired; at
        /// exactly 15 minutes the strict compare still gives Fire.
        /// </summary>
        internal static BridgeResult EvaluateBridgeCondition(
            bool pending,
            bool bridgeFired,
            bool wifiConnected,
            bool autoConnectEnabled,
            DateTime pendingSince,
            DateTime now,
            int timeoutMinutes)
        {
            if (!pending) return BridgeResult.NotPending;
            if (bridgeFired) return BridgeResult.AlreadyFired;
            if (wifiConnected) return BridgeResult.Connected;
            if (!autoConnectEnabled) return BridgeResult.SettingDisabled;
            if ((now - pendingSince).TotalMinutes > timeoutMinutes) return BridgeResult.Expired;
            return BridgeResult.Fire;
        }

        internal enum StartupAutoConnectAction
        {
            AlreadyConnected,
            RetryScan,
            ArmPending,
            Connect,
        }

        /// <summary>
        /// Connected wins over everything; not found leads to RetryScan even when config is also
        /// bad; config is only checked once the AP is known to be found.
        /// </summary>
        internal static StartupAutoConnectAction DecideStartupAutoConnectAction(bool wifiConnected, bool wifiFound, bool configProperly)
        {
            if (wifiConnected) return StartupAutoConnectAction.AlreadyConnected;
            if (!wifiFound) return StartupAutoConnectAction.RetryScan;
            if (!configProperly) return StartupAutoConnectAction.ArmPending;
            return StartupAutoConnectAction.Connect;
        }

        /// <summary>
        /// Called on config-ready rises and AP-found rises; fires at most one auto-connect per arm,
        /// using the same startup setting that HandleAutoConnectWifi itself requires.
        /// </summary>
        void TryBridgeAutoConnect()
        {
            var result = EvaluateBridgeCondition(
                _autoConnectPending,
                _autoConnectBridgeFired,
                PropIsWifiConnected,
                PlatformServices.AppConfig?.AutoConnectWifiOnStartup ?? false,
                _autoConnectPendingSince,
                DateTime.UtcNow,
                Constants.WIFI_AUTO_CONNECT_PENDING_TIMEOUT_MINUTES);
            if (result == BridgeResult.Expired)
            {
                ResetAutoConnectPending();
                Logger.Info("auto-connect pending expired", "[WIFI]");
                return;
            }
            if (result != BridgeResult.Fire)
            {
                // NotPending is the usual case when nothing was deferred, so it is not logged.
                if (result != BridgeResult.NotPending)
                    Logger.Info($"bridge skipped: {result}", "[WIFI]");
                return;
            }
            // Set before launching so any further trigger during the same arm sees AlreadyFired.
            _autoConnectBridgeFired = true;
            Logger.Info("AP-found bridge triggering auto-connect", "[WIFI]");
            // The bridge flag tells the retry loop not to re-arm pending, which would otherwise
            // let bridge and loop trigger each other again and again.
            _ = HandleAutoConnectWifi(triggeredByBridge: true);
        }

        async System.Threading.Tasks.Task<bool> CheckIfLocationEnable()
        {
            PropIsLocationEnabled = await LocationManager.IsLocationEnabled();
            return PropIsLocationEnabled;
        }

        bool IsStillCurrentSsid(string enterSsid)
            => IsScanStillValidForSsid(enterSsid, PlatformServices.Wifi?.Ssid);

        /// <summary>
        /// An empty or null starting SSID always counts as valid; otherwise the match ignores case,
        /// so "Site-A" against "site-a" is still valid while "Site-A" against "Site-B" discards the
        /// scan.
        /// </summary>
        internal static bool IsScanStillValidForSsid(string enterSsid, string currentSsid)
            => string.IsNullOrEmpty(enterSsid)
              || string.Equals(enterSsid, currentSsid, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Stops auto-reconnect and any deferred or running auto-connect so nothing connects to the
        /// previous site's network; found is cleared until the new site is scanned.
        /// </summary>
        public void HandleSwitchSite()
        {
            PropStopReconnectWifi = true;
            PropIsWifiFound = false;
            ResetAutoConnectPending();
            CancelAutoConnect();
        }

        /// <summary>
        /// The event's own flag and SSID are only logged; connection state is re-queried against
        /// the current site's network.
        /// </summary>
        void HandleWifiConnectChanged(bool connected, string ssid)
        {
            Logger.Info($"wifi connection changed, ssid: {ssid}, connected: {connected}, uid wifi: {PropWifiName}", "[WIFI]");
            var wifi = PlatformServices.Wifi;
            if (wifi != null && wifi.IsWifiBackendUnavailable())
            {
                _ = RefreshManagedWifiStateAsync();
                return;
            }
            // The ssid from the event is not the current ssid, so we need to check it.
            // Route UI writes through the dispatcher.
            var isConnected = wifi != null && wifi.IsCurSiteWifiConnected();
            Identity.Net.Mvvm.BaseCommand.Dispatcher?.InvokeAsync(() =>
            {
                PropIsWifiConnected = isConnected;
                if (isConnected)
                    _wifiTimer.Start();
                else
                    _wifiTimer.Stop();
                // After every change an auto-reconnect is attempted; it returns at once when
                // connected, disabled, stopped or out of budget.
                _ = HandleAutoReconnectWifi();
                return System.Threading.Tasks.Task.CompletedTask;
            });
        }

        /// <summary>
        /// Normal backend path defers to RefreshAfterRadioChangeAsync so the visibility query does
        /// not run on the event thread.
        /// </summary>
        void HandleWifiRadioChanged(bool isRadioOn)
        {
            Logger.Info($"wifi radio changed, isRadioOn: {isRadioOn}", "[WIFI]");
            var wifi = PlatformServices.Wifi;
            if (wifi != null && wifi.IsWifiBackendUnavailable())
            {
                _ = RefreshManagedWifiStateAsync();
                return;
            }
            // Query the visibility state off the UI thread and marshal only the property writes back.
            _ = RefreshAfterRadioChangeAsync();
        }

        /// <summary>
        /// Queries visibility on the thread pool, derives the outcome with EvaluateRadioChange,
        /// then applies it on the dispatcher; with no dispatcher the outcome is dropped.
        /// </summary>
        internal async System.Threading.Tasks.Task RefreshAfterRadioChangeAsync()
        {
            var wifi = PlatformServices.Wifi;
            if (wifi == null) return;
            var vis = await System.Threading.Tasks.Task.Run(() => wifi.GetVisibilityState());
            var outcome = EvaluateRadioChange(vis);
            await (Identity.Net.Mvvm.BaseCommand.Dispatcher?.InvokeAsync(() =>
            {
                PropCanShowWifi = outcome.CanShow;
                PropIsWifiRadioOn = outcome.RadioOn;
                PropIsWifiHasInterface = outcome.HasAdapter;
                PropIsWifiAvailable = outcome.Available;
                if (outcome.Reconnect)
                {
                    // Radio coming back on restores the full reconnect budget even if earlier
                    // attempts used it up.
                    _wifiReconnectTimes = 0;   // reset so reconnect gets a fresh budget
                    _ = HandleAutoReconnectWifi();
                }
                // Radio off means no link is possible, so the flag, timer and any auto-connect run
                // are cleared without calling Disconnect.
                if (outcome.ClearConnection)
                {
                    PropIsWifiConnected = false;
                    _wifiTimer.Stop();
                    CancelAutoConnect();
                }
                return System.Threading.Tasks.Task.CompletedTask;
            }) ?? System.Threading.Tasks.Task.CompletedTask);
        }

        internal readonly struct RadioVisibility
        {
            public bool CanShow { get; init; }
            public bool RadioOn { get; init; }
            public bool HasAdapter { get; init; }
            public bool Available { get; init; }
            public bool Reconnect { get; init; }
            public bool ClearConnection { get; init; }
        }

        /// <summary>
        /// Pure mapping, testable without a platform. Reconnect and ClearConnection are always
        /// opposites. Example: radioOn false, available true gives Available false, Reconnect
        /// false, ClearConnection true.
        /// </summary>
        internal static RadioVisibility EvaluateRadioChange(
            (bool canShow, bool hasAdapter, bool radioOn, bool available) visibility)
        {
            return new RadioVisibility
            {
                CanShow = visibility.canShow,
                HasAdapter = visibility.hasAdapter,
                RadioOn = visibility.radioOn,
                // Available must be false when radio is off.
                Available = visibility.radioOn && visibility.available,
                Reconnect = visibility.radioOn,
                ClearConnection = !visibility.radioOn,
            };
        }

        /// <summary>
        /// The counter is raised before the attempt, so failures use up budget. With a limit of 3,
        /// the fourth call returns without trying until a success, or radio-on, resets the count.
        /// </summary>
        async System.Threading.Tasks.Task HandleAutoReconnectWifi()
        {
            if (PropIsWifiConnected || !(PlatformServices.AppConfig?.AutoReconnectWifi ?? false) || PropStopReconnectWifi || _wifiReconnectTimes >= Constants.WIFI_RECONNECT_TIMES_LIMIT)
                return;
            Logger.Info("auto reconnect wifi", "[WIFI]");
            _wifiReconnectTimes++;
            await HandleConnectWifi();
        }

        /// <summary>
        /// Shared connect path for manual, reconnect, startup and retry triggers.
        /// PropIsWifiConnecting is cleared in the outer finally, so it also drops when the
        /// prechecks fail and the method returns early.
        /// </summary>
        async System.Threading.Tasks.Task HandleConnectWifi()
        {
            if (PropIsWifiConnected) return;
            try
            {
                PropIsWifiConnecting = true;
                if (!await CheckIfCanConnect()) return;
                var wifi = PlatformServices.Wifi;
                var listener = NetworkListener.GetInstance();
                // The listener is told a managed transition is underway for the duration of
                // Connect; the inner finally ends it even if Connect throws.
                listener?.BeginManagedWifiTransition();
                Result result;
                try
                {
                    // A missing service yields an ERROR result instead of an exception, so the
                    // connected flag ends up false.
                    result = await System.Threading.Tasks.Task.Run(
                        () => wifi != null ? wifi.Connect() : System.Threading.Tasks.Task.FromResult<Result>(new Result(ResultCode.ERROR))
                    );
                }
                finally
                {
                    listener?.EndManagedWifiTransition();
                }
                PropIsWifiConnected = result.IsSuccess;
                if (PropIsWifiConnected)
                {
                    // Success re-enables auto-reconnect, drops any deferred auto-connect and
                    // refills the reconnect budget.
                    PropStopReconnectWifi = false;
                    ResetAutoConnectPending();
                    _wifiTimer.Stop();
                    _wifiTimer.Start();
                    _wifiReconnectTimes = 0;
                }
            }
            finally
            {
                PropIsWifiConnecting = false;
            }
        }

        /// <summary>
        /// Sets the stop flag first so the connection-changed event raised by this disconnect does
        /// not trigger an automatic reconnect.
        /// </summary>
        async System.Threading.Tasks.Task HandleDisconnectWifi()
        {
            if (!PropIsWifiConnected) return;
            PropStopReconnectWifi = true;
            ResetAutoConnectPending();
            CancelAutoConnect();
            PropIsWifiDisconnecting = true;
            var wifi = PlatformServices.Wifi;
            if (wifi != null)
                await wifi.Disconnect();
            PropIsWifiDisconnecting = false;
            PropIsWifiConnected = false;
            _wifiTimer.Stop();
        }

        /// <summary>
        /// Startup auto-connect entry, also used by the bridge. Requires the startup setting and an
        /// adapter, runs one scan, and acts on DecideStartupAutoConnectAction; only one run,
        /// including its retry loop, can be active at a time.
        /// </summary>
        public async System.Threading.Tasks.Task HandleAutoConnectWifi(bool triggeredByBridge = false)
        {
            if (!(PlatformServices.AppConfig?.AutoConnectWifiOnStartup ?? false)) return;
            var wifi = PlatformServices.Wifi;
            if (wifi == null) return;
            if (!wifi.IsWifiAdapterAvailable()) return;
            // Atomically claims the busy flag; a second caller sees 1 and leaves without touching
            // the running run's token source.
            if (System.Threading.Interlocked.CompareExchange(ref _isAutoConnecting, 1, 0) != 0)
            {
                Logger.Info("auto-connect already running, skipping", "[WIFI]");
                return;
            }
            // Once a retry loop is spawned it owns the busy flag, so the finally below must not
            // release it.
            bool backgroundRetryStarted = false;
            // Safe to dispose here because the busy flag is held until any earlier retry loop's
            // finally, so no earlier loop still reads the old token.
            _autoConnectCts?.Dispose();
            _autoConnectCts = new System.Threading.CancellationTokenSource();
            var token = _autoConnectCts.Token;
            try
            {
                wifi.UpdateWifiData();
                var enterSsid = wifi.Ssid;
                var found = await wifi.Scan();
                // Aborts when the site changed during the scan; the busy flag is still released in
                // finally.
                if (!IsStillCurrentSsid(enterSsid))
                {
                    Logger.Info($"auto-connect: site switched during scan (enter='{enterSsid}' now='{wifi.Ssid}'), aborting", "[WIFI]");
                    return;
                }
                PropIsWifiFound = found;
                switch (DecideStartupAutoConnectAction(PropIsWifiConnected, PropIsWifiFound, PropIsWifiConfigProperly))
                {
                    case StartupAutoConnectAction.AlreadyConnected:
                        return;
                    case StartupAutoConnectAction.RetryScan:
                        backgroundRetryStarted = true;
                        // Fire and forget - finally clears the flag when retries end.
                        _ = System.Threading.Tasks.Task.Run(() => AutoConnectRetryLoop(token, triggeredByBridge));
                        return;
                    case StartupAutoConnectAction.ArmPending:
                        ArmAutoConnectPending();
                        Logger.Info("auto-connect deferred - wifi config not ready; will retry when credentials settle", "[WIFI]");
                        return;
                    case StartupAutoConnectAction.Connect:
                        Logger.Info("connect wifi on startup", "[WIFI]");
                        await HandleConnectWifi();
                        // HandleConnectWifi already resets pending on success; repeated here for
                        // the startup path's own outcome.
                        if (PropIsWifiConnected) ResetAutoConnectPending();
                        return;
                }
            }
            catch (OperationCanceledException)
            {
                Logger.Info("auto-connect cancelled", "[WIFI]");
            }
            finally
            {
                if (!backgroundRetryStarted)
                    System.Threading.Interlocked.Exchange(ref _isAutoConnecting, 0);
            }
        }

        /// <summary>
        /// Runs on the thread pool and writes UI properties through the synchronous
        /// Dispatcher.Invoke. Each tick waits, scans, checks the site did not change, then connects
        /// or defers; any exit path releases the busy flag.
        /// </summary>
        async System.Threading.Tasks.Task AutoConnectRetryLoop(CancellationToken token, bool triggeredByBridge)
        {
            try
            {
                // UI-marshal PropIsRetryLoopArmed=true on entry and false in finally.
                Dispatcher?.Invoke(() => PropIsRetryLoopArmed = true);
                var delays = Constants.WIFI_AUTO_CONNECT_RETRY_DELAYS;
                // Bounded by the shorter of the count and the delay table, so a count of 5 with 3
                // delays gives 3 attempts and never indexes past the table.
                int maxRetries = Math.Min(Constants.WIFI_AUTO_CONNECT_RETRY_COUNT, delays.Length);
                for (int i = 0; i < maxRetries; i++)
                {
                    token.ThrowIfCancellationRequested();
                    Logger.Info($"auto-connect retry {i + 1}/{maxRetries}, waiting {delays[i]}s", "[WIFI]");
                    // Delays are in seconds; the token ends the wait early and the catch below
                    // logs the cancellation.
                    await System.Threading.Tasks.Task.Delay(delays[i] * 1000, token);
                    token.ThrowIfCancellationRequested();
                    if (PropIsWifiConnected)
                    {
                        Logger.Info("retry cancelled, managed WiFi already connected", "[WIFI]");
                        return;
                    }

                    var wifi = PlatformServices.Wifi;
                    if (wifi == null) return;
                    var tickEnterSsid = wifi.Ssid;
                    var found = await wifi.Scan();
                    if (!IsStillCurrentSsid(tickEnterSsid))
                    {
                        Logger.Info($"retry {i + 1}: site switched during scan (enter='{tickEnterSsid}' now='{wifi.Ssid}'), aborting", "[WIFI]");
                        return;
                    }
                    Dispatcher?.Invoke(() => PropIsWifiFound = found);

                    if (found)
                    {
                        // The found write above can let another path connect first, so the
                        // connection state is rechecked before connecting again.
                        if (PropIsWifiConnected) return;   // scan-completed handler may have raced us
                        if (!(PlatformServices.AppConfig?.AutoConnectWifiOnStartup ?? false))
                        {
                            Logger.Info($"retry {i + 1}: AP found, auto-connect disabled", "[WIFI]");
                            return;
                        }
                        if (!PropIsWifiConfigProperly)
                        {
                            // Only a startup-initiated loop arms pending; a bridge-initiated one
                            // just stops, which avoids a bridge-loop-bridge cycle.
                            if (!triggeredByBridge)
                                ArmAutoConnectPending();
                            Logger.Info($"retry {i + 1}: AP found but wifi config not ready; deferring", "[WIFI]");
                            return;
                        }
                        Logger.Info($"retry {i + 1}: AP found, attempting connect", "[WIFI]");
                        // The connect runs on the dispatcher because it writes bound properties;
                        // without a dispatcher this tick does not connect.
                        await (Dispatcher?.InvokeAsync(async () => await HandleConnectWifi()) ?? System.Threading.Tasks.Task.CompletedTask);
                        if (PropIsWifiConnected)
                        {
                            ResetAutoConnectPending();
                            return;
                        }
                    }
                }
                // Exhausted.
                if (!triggeredByBridge)
                {
                    ArmAutoConnectPending();
                    Logger.Info("auto-connect retries exhausted, pending bridge enabled", "[WIFI]");
                }
                else
                {
                    // Only the pending flag is cleared, so the bridge guard stays set and nothing
                    // fires until the next arm.
                    _autoConnectPending = false;   // bridge path: don't re-arm
                    Logger.Info("bridge-triggered auto-connect retries exhausted, not re-arming", "[WIFI]");
                }
            }
            catch (OperationCanceledException)
            {
                Logger.Info("auto-connect retry loop cancelled", "[WIFI]");
            }
            catch (Exception ex)
            {
                Logger.Error("auto-connect retry loop error", ex, "[WIFI]");
            }
            finally
            {
                Dispatcher?.Invoke(() => PropIsRetryLoopArmed = false);
                // Released last, after the UI flag, so a new HandleAutoConnectWifi run can start
                // only once this loop is fully done.
                System.Threading.Interlocked.Exchange(ref _isAutoConnecting, 0);
            }
        }

        /// <summary>
        /// Toggle command: disconnects when connected, else connects. A new RelayCommand is built
        /// on each get, with the base class CanExecute.
        /// </summary>
        public ICommand CmdConnectWifi
        {
            get
            {
                return new RelayCommand(async () =>
                {
                    Logger.Info((PropIsWifiConnected ? "disconnect" : "connect") + " wifi by manually", "[WIFI]");
                    if (PropIsWifiConnected)
                    {
                        await HandleDisconnectWifi();
                    }
                    else
                    {
                        await HandleConnectWifi();
                    }
                }, CanExecute);
            }
        }

        /// <summary>
        /// Also sets the stop flag, so auto-reconnect does not restart the connect that was just
        /// cancelled.
        /// </summary>
        public ICommand CmdCancelConnectWifi
        {
            get
            {
                return new RelayCommand(() =>
                {
                    Logger.Info("cancel connect wifi", "[WIFI]");
                    PlatformServices.Wifi?.CancelConnect();
                    PropIsWifiConnecting = false;
                    PropStopReconnectWifi = true;
                }, CanExecute);
            }
        }

        /// <summary>
        /// Cancels the auto-connect token first so a running retry loop stops instead of racing
        /// this manual scan; the spinner flag is cleared in finally even if the scan throws.
        /// </summary>
        public ICommand CmdRetryScanWifi
        {
            get
            {
                return new RelayCommand(async () =>
                {
                    Logger.Info("retry scan wifi", "[WIFI]");
                    CancelAutoConnect();
                    var wifi = PlatformServices.Wifi;
                    if (wifi == null) return;
                    var retryEnterSsid = wifi.Ssid;
                    PropIsWifiScanning = true;
                    bool found;
                    try
                    {
                        found = await wifi.Scan();
                    }
                    finally
                    {
                        PropIsWifiScanning = false;
                    }
                    if (!IsStillCurrentSsid(retryEnterSsid))
                    {
                        Logger.Info($"retry scan: site switched during scan (enter='{retryEnterSsid}' now='{wifi.Ssid}'), discarding", "[WIFI]");
                        return;
                    }
                    PropIsWifiFound = found;
                }, CanExecute);
            }
        }

        /// <summary>
        /// Radio and availability are read back right after the turn-on request; later radio events
        /// refresh them through HandleWifiRadioChanged.
        /// </summary>
        public ICommand CmdTurnOnWifi
        {
            get
            {
                return new RelayCommand(() =>
                {
                    Logger.Info("click to turn on wifi", "[MDM]");
                    var wifi = PlatformServices.Wifi;
                    if (wifi == null) return;
                    wifi.TurnOnWifi();
                    PropIsWifiRadioOn = wifi.IsRadioOn();
                    PropIsWifiAvailable = wifi.IsWifiAvailable();
                }, CanExecute);
            }
        }
    }
}
