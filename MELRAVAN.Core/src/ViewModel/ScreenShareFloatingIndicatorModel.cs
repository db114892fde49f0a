using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Identity.Net.Mvvm;
using log4net;
using MELRAVAN.Common.ScreenShare;

namespace MELRAVAN.ViewModel
{
    /// <summary>
    /// ViewModel for the customer-facing floating session indicator banner.
    /// Owns the label text ("<admin> is viewing your screen" / "<admin> is controlling your
    /// computer"), the elapsed-time text, the control and frozen-screen states, and the
    /// <see cref="CmdEndSession"/> command. Subscribes to
    /// <see cref="ScreenShareManager"/> events on construction and tears the subscriptions down on
    /// <see cref="Dispose"/>. The 1 Hz elapsed-time refresh runs in the view's
    /// <see cref="StartTicker"/> / <see cref="StopTicker"/> callbacks (driven by the view's
    /// <c>OnLoaded</c> / <c>OnUnloaded</c>) so the ViewModel doesn't keep firing
    /// updates while the window is closed.
    /// </summary>
    /// <remarks>
    /// Reads <see cref="ScreenShareManager.SessionStartUtc"/> on each tick and combines it with
    /// the configured total duration to build the elapsed-over-total display string.
    /// </remarks>
    internal class ScreenShareFloatingIndicatorModel : BaseCommand, IDisposable
    {
        private static readonly ILog _log = LogManager.GetLogger("screen-share", "screen-share");

        private const int MaxAdminNameDisplayChars = 20;
        /// <summary>
        /// This is the fixed id passed to both Register and Unregister, so the two calls must use
        /// the same constant.
        /// </summary>
        private const int K_END_SESSION_HOTKEY_ID = 50944;
        // MOD_CONTROL | MOD_SHIFT
        private const uint K_END_SESSION_HOTKEY_MODIFIERS = 0x0002 | 0x0004;
        // Virtual-key code of 'E'
        private const uint K_END_SESSION_HOTKEY_VK = 0x45;

        private readonly ScreenShareManager _manager;
        private readonly string _adminName;
        private readonly EventHandler _onControlStateChanged;
        private readonly EventHandler<int> _onSessionDurationChanged;
        private readonly EventHandler<bool> _onScreenUpdatesFlowingChanged;
        private int _totalDurationMinutes;
        private readonly ClockSubscription _ticker;
        private bool _disposed;
        private IHotKeyRegistrar? _hotKey;
        private bool _hotKeyRegistered;

        private string _propLabelText = string.Empty;
        public string PropLabelText
        {
            get => _propLabelText;
            private set => SetProperty(ref _propLabelText, value);
        }

        private string _propTimerText = string.Empty;
        public string PropTimerText
        {
            get => _propTimerText;
            private set => SetProperty(ref _propTimerText, value);
        }

        private bool _propIsControlActive;
        public bool PropIsControlActive
        {
            get => _propIsControlActive;
            private set
            {
                if (SetProperty(ref _propIsControlActive, value))
                {
                    RaisePulseFlagsChanged();
                }
            }
        }

        private bool _propIsScreenFrozen;
        // True when frames are NOT flowing to the admin.
        // Bound in the view's XAML to set the yellow pulse-dot class.
        public bool PropIsScreenFrozen
        {
            get => _propIsScreenFrozen;
            private set
            {
                if (SetProperty(ref _propIsScreenFrozen, value))
                {
                    RaisePulseFlagsChanged();
                }
            }
        }

        // Mutually-exclusive pulse flags bound to the dot's DataTrigger conditions in
        // the view. Kept on the ViewModel (rather than as XAML converters) so the
        // "freeze beats every other state" rule lives in one testable place.
        private void RaisePulseFlagsChanged()
        {
            UPropertyChanged(nameof(PropIsViewingPulseActive));
            UPropertyChanged(nameof(PropIsControllingPulseActive));
        }

        // True when the dot should show the "admin is viewing your screen" (blue) pulse:
        // admin has no keyboard/mouse input on the customer PC AND the screen is not
        // frozen. The freeze state (yellow) takes precedence.
        public bool PropIsViewingPulseActive => !PropIsControlActive && !PropIsScreenFrozen;

        // True when the dot should show the "admin is controlling your computer" (teal)
        // pulse: admin has keyboard/mouse input on the customer PC AND the screen is not
        // frozen. The freeze state (yellow) takes precedence.
        public bool PropIsControllingPulseActive => PropIsControlActive && !PropIsScreenFrozen;

        /// <summary>
        /// Raised by <see cref="CmdEndSession"/> Execute (link click). The view subscribes and
        /// asks the customer to confirm. When the customer confirms, the view calls
        /// <see cref="ConfirmEndSession"/> to forward the stop request to the manager.
        /// </summary>
        public event EventHandler? ShowEndConfirmRequested;

        public ICommand CmdEndSession { get; }

        /// <summary>
        /// <paramref name="adminName"/>: Admin's display name. Truncated to 20 chars with "...".
        /// <paramref name="totalDurationMinutes"/>: Configured session window in minutes
        /// (0 = unlimited; the timer string is then elapsed-only).
        /// </summary>
        public ScreenShareFloatingIndicatorModel(string adminName, int totalDurationMinutes)
        {
            _manager = ScreenShareManager.GetInstance();
            _adminName = adminName ?? string.Empty;
            _totalDurationMinutes = totalDurationMinutes;
            _ticker = new ClockSubscription(RefreshTimerText);

            // The command is always executable and only raises the confirmation request. Stopping
            // happens only through ConfirmEndSession.
            CmdEndSession = new RelayCommand(() =>
            {
                // Don't stop here - the view asks the customer to confirm first. On confirm,
                // the view calls ConfirmEndSession() which forwards to ScreenShareManager.Stop.
                ShowEndConfirmRequested?.Invoke(this, EventArgs.Empty);
            }, true);

            // The handlers are kept in fields so that Dispose can unsubscribe the same delegate
            // instances. Each one marshals through Dispatch because the manager may raise events
            // off the UI thread.
            _onControlStateChanged = (_, _) => Dispatch(RefreshControlState);
            _onSessionDurationChanged = (_, newTotal) => Dispatch(() => UpdateTotalDuration(newTotal));
            _onScreenUpdatesFlowingChanged = (_, flowing) => Dispatch(() => PropIsScreenFrozen = !flowing);

            _manager.ControlStateChanged += _onControlStateChanged;
            _manager.SessionDurationChanged += _onSessionDurationChanged;
            _manager.ScreenUpdatesFlowingChanged += _onScreenUpdatesFlowingChanged;

            // This seeds the banner with the manager's current state at construction, because the
            // events only report later changes.
            RefreshLabelText();
            RefreshTimerText();
            RefreshControlState();
            // Frozen is the inverse of flowing, and it overrides both the viewing pulse and the
            // controlling pulse.
            PropIsScreenFrozen = !_manager.AreScreenUpdatesFlowing;
        }

        // Forwards the customer's stop decision to the manager. Called by the view after the
        // confirmation dialog returns true.
        public void ConfirmEndSession()
        {
            // Customer clicked End Session link - they are deliberately ending the share, so
            // mark UserStopped and release the capture session.
            _manager.Stop(endReason: ScreenShareEndReason.UserStopped);
        }

        /// <summary>
        /// Registers Ctrl+Shift+E through the given <see cref="IHotKeyRegistrar"/>.
        /// </summary>
        public void AttachHotKey(IHotKeyRegistrar registrar)
        {
            _hotKey = registrar ?? throw new ArgumentNullException(nameof(registrar));
            TryRegisterHotKey();
        }

        public void DetachHotKey()
        {
            // With no registrar attached, there is nothing to undo. Unregister is attempted only
            // if Register had succeeded.
            if (_hotKey == null) return;
            if (_hotKeyRegistered) TryUnregisterHotKey(_hotKey);
            _hotKey = null;
            _hotKeyRegistered = false;
        }

        private void TryRegisterHotKey()
        {
            // Registration is idempotent: a second attach while registered does not register
            // again. On failure the flag stays false, so a later attach may retry.
            if (_hotKey == null || _hotKeyRegistered) return;
            if (_hotKey.Register(K_END_SESSION_HOTKEY_ID, K_END_SESSION_HOTKEY_MODIFIERS, K_END_SESSION_HOTKEY_VK))
            {
                _hotKeyRegistered = true;
                return;
            }
            _log.Warn("[SCREENSHARE] End-session hotkey (Ctrl+Shift+E) registration failed - End Session button remains available");
        }

        private static void TryUnregisterHotKey(IHotKeyRegistrar registrar)
        {
            if (!registrar.Unregister(K_END_SESSION_HOTKEY_ID))
                _log.Debug("[SCREENSHARE] End-session hotkey unregister returned false");
        }

        /// <summary>
        /// Test-only: exposes the hotkey registration state so tests can observe whether
        /// a registration occurred.
        /// </summary>
        internal bool IsHotKeyRegisteredForTesting => _hotKeyRegistered;

        /// <summary>Test-only: exposes the attached hotkey registrar so tests can verify the attach/detach lifecycle.</summary>
        internal IHotKeyRegistrar? HotKeyRegistrarForTesting => _hotKey;

        /// <summary>
        /// Test-only: forces [PropIsControlActive] to a specific value and triggers the label
        /// refresh so tests can verify the "viewing" vs "controlling" wording mapping without
        /// spinning a real session.
        /// </summary>
        internal void ForceControlActiveForTesting(bool active)
        {
            PropIsControlActive = active;
            RefreshLabelText();
        }

        /// <summary>
        /// Starts the 1s elapsed-time refresh subscription. Called by the view's OnLoaded so the
        /// Timer doesn't fire while the floating window is closed.
        /// </summary>
        public void StartTicker()
        {
            // The text is refreshed immediately so the banner does not show a stale value until
            // the first tick.
            RefreshTimerText();
            _ticker.Start();
        }

        public void StopTicker()
        {
            _ticker.Stop();
        }

        /// <summary>
        /// Test-only: exposes whether the ticker subscription is currently active. Confirms that
        /// OnLoaded armed the subscription and OnUnloaded disarmed it.
        /// </summary>
        internal bool IsTickerArmedForTesting => _ticker.IsActive;

        /// <summary>
        /// The duration can change mid-session. The new total takes effect on the timer text at
        /// once, not at the next tick.
        /// </summary>
        private void UpdateTotalDuration(int totalMinutes)
        {
            _totalDurationMinutes = totalMinutes;
            RefreshTimerText();
        }

        private void RefreshControlState()
        {
            // The label is refreshed after the flag is set, because RefreshLabelText chooses its
            // template from PropIsControlActive.
            PropIsControlActive = _manager.IsRemoteControlActive;
            // Banner line 1 swaps between "viewing your screen" and "controlling your computer"
            // based on [PropIsControlActive]: when the admin enables input on this customer PC
            // the message must reflect that they can now act on the device, not just watch it.
            RefreshLabelText();
        }

        private void RefreshLabelText()
        {
            // Names longer than 20 characters are cut to 20 and get "..." appended, so a
            // 25-character name shows as 23 characters. A null name was already turned into an
            // empty string in the constructor, so Length is safe here.
            var name = _adminName.Length > MaxAdminNameDisplayChars ? _adminName.Substring(0, MaxAdminNameDisplayChars) + "..." : _adminName;
            string template;
            if (PropIsControlActive)
            {
                template = SafeResource("screenshare.indicator.controlling", "{0} is controlling your computer");
                PropLabelText = string.Format(template, name);
                return;
            }
            template = SafeResource("screenshare.indicator.viewing", "{0} is viewing your screen");
            PropLabelText = string.Format(template, name);
        }

        private void RefreshTimerText()
        {
            var startUtc = _manager.SessionStartUtc;
            TimeSpan elapsed = startUtc.HasValue ? DateTime.UtcNow - startUtc.Value : TimeSpan.Zero;
            // A start time later than now would give a negative elapsed time, which is clamped to
            // zero. A session that has not started (null start) also shows zero.
            if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
            string elapsedStr = ScreenShareTimeFormat.Format(elapsed);
            // Zero or a negative total means no limit, so only the elapsed part is shown. A
            // 30-minute window instead appends " / " plus the formatted 30:00 span.
            if (_totalDurationMinutes > 0)
            {
                TimeSpan total = TimeSpan.FromMinutes(_totalDurationMinutes);
                PropTimerText = elapsedStr + " / " + ScreenShareTimeFormat.Format(total);
                return;
            }
            PropTimerText = elapsedStr;
        }

        private void Dispatch(Action mutate)
        {
            // With no dispatcher, for example in tests, the mutation runs synchronously on the
            // calling thread. Otherwise it is queued and its failures are only logged, never
            // rethrown.
            var d = Dispatcher;
            if (d == null)
            {
                mutate();
                return;
            }
            d.InvokeAsync(() => { mutate(); return System.Threading.Tasks.Task.CompletedTask; })
                .ContinueWith(t => _log.Warn("[SCREENSHARE] ScreenShareFloatingIndicatorModel.Dispatch mutate() failed: " + (t.Exception?.InnerException?.Message)),
                              TaskContinuationOptions.OnlyOnFaulted);
        }

        private static string SafeResource(string key, string fallback)
            => Identity.Net.Resource.GetString(key) ?? fallback;

        public void Dispose()
        {
            // Dispose is idempotent. The ticker is stopped and the hotkey released before the
            // manager handlers are detached.
            if (_disposed) return;
            _disposed = true;
            // Stopping the ticker here covers the case where the view never unloaded.
            _ticker.Stop();
            DetachHotKey();
            _manager.ControlStateChanged -= _onControlStateChanged;
            _manager.SessionDurationChanged -= _onSessionDurationChanged;
            _manager.ScreenUpdatesFlowingChanged -= _onScreenUpdatesFlowingChanged;
        }
    }
}
