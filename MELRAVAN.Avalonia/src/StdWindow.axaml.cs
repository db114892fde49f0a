using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using MELRAVAN.Common;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MELRAVAN.Avalonia.View.UserControls;
using MELRAVAN.ViewModel;
using MELRAVAN.Common.Profile;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.Avalonia.View
{
    /// <summary>
    /// Main dashboard window: positions itself near the tray or at its saved
    /// position, wires the settings/site/notice popups, swaps the body between
    /// the credential-pending placeholder and the resource tiles, and hides the
    /// window to the tray on activation loss.
    /// </summary>
    public partial class StdWindow : Window
    {
        private bool _wired;

        // Credential-pending skeleton swap (body hosts): the tiles live in two
        // hosts -- the skeleton placeholder and the resource tile (spResource)
        // inside bodySwapHost. Host refs are set once in WireChildControls.
        private Grid? _bodySwapHost;
        private MELRAVAN.Avalonia.View.UserControls.CredentialPendingBox? _credPending;
        private StackPanel? _resource;
        private int _bodyFadeGeneration;
        private const int BodyTransitionMs = 280;

        // Monitor that raises SessionUnlocked on the desktop wake / unlock
        // notification. Optional - null leaves the wake-up refresh unwired.
        private ISessionMonitor? _sessionMonitor;

        private const int TrayMarginDip = 10;
        private bool _trayAnchorActive;
        private PixelRect _trayAnchorWorkArea;
        private TrayCorner _trayAnchorCorner;
        private double _trayAnchorScaling = 1d;

        private const string PositionXKey = "window.std.position.x";
        private const string PositionYKey = "window.std.position.y";
        private const int NoSavedCoordinate = int.MinValue;

        private readonly List<Window> _companionsMinimizedWithMe = new List<Window>();

        public StdWindow()
        {
            InitializeLayout();
            // Position is set both here and again in OnOpened. Screens and size can differ once
            // the window is shown, so the second call uses the final values.
            RestoreOrAnchorPosition();
            Opened += (_, _) =>
            {
                // Opened fires on every show after a hide. The flag makes sure handlers are
                // attached once, not once per show.
                if (_wired) return;
                WireChildControls();
                _wired = true;
            };
            Deactivated += OnDeactivated;
            Activated += (_, _) => RestoreCompanions();
            Closing += OnClosing;
        }

        private void OnClosing(object? sender, WindowClosingEventArgs e)
        {
            // Only user or owner closes are turned into hide or quit. Other close reasons, such as
            // application shutdown, go through unchanged.
            if (e.CloseReason is WindowCloseReason.WindowClosing or WindowCloseReason.OwnerWindowClosing)
            {
                // Without a tray icon, hiding would leave no way back into the app, so closing
                // quits instead.
                if (!App.TrayAvailable)
                {
                    e.Cancel = true;
                    SaveWindowPosition();
                    App.RequestQuit();
                    return;
                }
                e.Cancel = true;
                SaveWindowPosition();
                AppModel.WindowService.HideMainWindow();
            }
        }

        protected override void OnOpened(EventArgs e)
        {
            RestoreOrAnchorPosition();
            if (DataContext is StdModel model)
                model.Refresh(false);
            base.OnOpened(e);
        }

        // -- Positioning -------------------------------------------------------

        private void RestoreOrAnchorPosition()
        {
            // Saved positions are restored only off Windows. Windows always pins to the tray
            // corner, so the saved coordinates written on hide are not read back there.
            if (!OperatingSystem.IsWindows() && TryRestoreSavedPosition())
                return;
            PositionNearTray();
        }

        private bool TryRestoreSavedPosition()
        {
            var config = PlatformServices.Config;
            if (config == null) return false;

            // int.MinValue marks a missing key. A real coordinate equal to int.MinValue would be
            // treated as unsaved.
            int x = config.GetInt(PositionXKey, NoSavedCoordinate);
            int y = config.GetInt(PositionYKey, NoSavedCoordinate);
            if (x == NoSavedCoordinate || y == NoSavedCoordinate) return false;

            var position = new PixelPoint(x, y);
            if (!IsPositionOnScreen(position))
            {
                Logger.Info($"StdWindow.TryRestoreSavedPosition: saved ({x},{y}) is off all screens - " + "falling back to tray corner", "[WINDOW]");
                return false;
            }

            Position = position;
            Logger.Info($"StdWindow.TryRestoreSavedPosition: restored Position=({x},{y})", "[WINDOW]");
            return true;
        }

        private bool IsPositionOnScreen(PixelPoint position)
        {
            var screens = Screens?.All;
            if (screens == null || screens.Count == 0) return false;

            foreach (var screen in screens)
            {
                var area = screen.WorkingArea;
                // The top-left corner must lie inside a work area and at least 50 px from its
                // right and bottom edges, so at least a small part of the window stays reachable.
                if (position.X >= area.X && position.X <= area.Right - 50
                    && position.Y >= area.Y && position.Y <= area.Bottom - 50)
                    return true;
            }
            return false;
        }

        internal void SaveWindowPosition()
        {
            var config = PlatformServices.Config;
            if (config == null) return;

            var position = Position;
            config.SetInt(PositionXKey, position.X);
            config.SetInt(PositionYKey, position.Y);
        }

        private void PositionNearTray()
        {
            var screen = Screens?.Primary ?? Screens?.All.FirstOrDefault();
            if (screen == null) return;

            var workArea = screen.WorkingArea;
            double scaling = screen.Scaling > 0d ? screen.Scaling : 1d;
            double widthDip = Width > 0d ? Width : 330d;
            int widthPx = (int)(widthDip * scaling);

            // On Windows the anchor data is stored so RepinToTrayCorner can recompute the position
            // later from these saved values. Other platforms place the window once at the
            // top-right of the work area with no margin.
            if (OperatingSystem.IsWindows())
            {
                _trayAnchorActive = true;
                _trayAnchorWorkArea = workArea;
                _trayAnchorScaling = scaling;
                _trayAnchorCorner = ResolveTrayCorner(workArea, screen.Bounds);
                RepinToTrayCorner();
                return;
            }

            _trayAnchorActive = false;
            int x = workArea.Right - widthPx;
            int y = workArea.Y;
            Position = new PixelPoint(x, y);
            Logger.Info($"StdWindow.PositionNearTray: screen={workArea.Width}x{workArea.Height}@{scaling:F2}x " + $"width={widthDip}dip ({widthPx}px) -> Position=({x},{y})", "[WINDOW]");
        }

        /// <summary>
        /// Picks the corner the taskbar sits at, from the edge where the work area
        /// is inset the most from the full screen bounds.
        /// </summary>
        private static TrayCorner ResolveTrayCorner(PixelRect work, PixelRect full)
        {
            int left = work.X - full.X;
            int top = work.Y - full.Y;
            int right = full.Right - work.Right;
            int bottom = full.Bottom - work.Bottom;
            int max = Math.Max(Math.Max(left, top), Math.Max(right, bottom));

            // Ties are broken in the order top, then left; bottom and right both fall through to
            // BottomRight. If the insets are all zero (no reserved taskbar), max is 0 and the
            // result is BottomRight.
            if (max > 0 && max == top) return TrayCorner.TopRight;
            if (max > 0 && max == left) return TrayCorner.BottomLeft;
            return TrayCorner.BottomRight;
        }

        private void RepinToTrayCorner()
        {
            var workArea = _trayAnchorWorkArea;
            double scaling = _trayAnchorScaling > 0d ? _trayAnchorScaling : 1d;
            int widthPx = (int)((Width > 0d ? Width : 330d) * scaling);
            // Before the first layout, ClientSize.Height is 0, so a default height of 189 dip is
            // used. The window may sit off by the difference until it is repinned.
            int heightPx = (int)((ClientSize.Height > 0d ? ClientSize.Height : 189d) * scaling);
            // The margin is scaled to pixels. For example, at 1.5x scaling a 330 dip width becomes
            // 495 px and the 10 dip margin becomes 15 px.
            int margin = (int)(TrayMarginDip * scaling);

            int x, y;
            switch (_trayAnchorCorner)
            {
                case TrayCorner.TopRight:
                    x = workArea.Right - widthPx - margin;
                    y = workArea.Y + margin;
                    break;
                case TrayCorner.BottomLeft:
                    x = workArea.X + margin;
                    y = workArea.Bottom - heightPx - margin;
                    break;
                default:
                    x = workArea.Right - widthPx - margin;
                    y = workArea.Bottom - heightPx - margin;
                    break;
            }
            Position = new PixelPoint(x, y);
        }

        // -- Child wiring ------------------------------------------------------

        private void WireChildControls()
        {
            var settingPopup = this.FindControl<Popup>("ppSetting");
            var settingBox = settingPopup?.Child as SettingBox;
            Logger.Info("StdWindow.WireChildControls: settingBox=" + (settingBox != null ? "found" : "null"), "[SETTINGS]");
            if (settingBox != null)
            {
                settingBox.DismissContextMenu += (_, _) => OnSettingContextMenuDismissed();
                settingBox.OnQuitRequested = OnQuitRequested;
                settingBox.OnMinimizeRequested = OnMinimizeRequested;
                settingBox.OnRemoveCredentialRequested = OnRemoveCurrentCredential;
                settingBox.OnAboutRequested = OnAboutRequested;
                settingBox.OnCheckUpdateRequested = OnCheckUpdateRequested;
                settingBox.OnFeedbackRequested = OnFeedbackRequested;
                settingBox.OnSupportFileRequested = OnSupportFileRequested;
            }
            if (settingPopup != null && settingBox != null)
            {
                settingPopup.Opened += (_, _) => OnSettingPopupOpened();
                settingPopup.Closed += (_, _) => OnSettingPopupClosed();
            }

            var sitePopup = this.FindControl<Popup>("ppSiteMenu");
            var siteMenu = sitePopup?.Child as SiteMenuPopup;
            Logger.Info("StdWindow.WireChildControls: siteMenu=" + (siteMenu != null ? "found" : "null"), "[SETTINGS]");
            if (siteMenu != null)
            {
                siteMenu.OnSelectSite = OnSelectSite;
                siteMenu.OnDeCheckSiteMenu = CloseSitePopup;
                siteMenu.OnRemoveSiteRequested = OnRemoveSite;
            }
            if (sitePopup != null)
            {
                sitePopup.Closed += (_, _) => OnSiteMenuPopupClosed();
                if (siteMenu != null)
                    sitePopup.Opened += (_, _) => OnSiteMenuPopupOpened();
            }

            var mdmNotice = this.FindControl<NoticeItem>("ucNoticeMdmEnroll");
            if (mdmNotice != null)
                mdmNotice.OnAction = OnMdmEnroll;

            var learnMore = this.FindControl<Popup>("ppLearnMore")?.Child as NoticePopup;
            if (learnMore != null)
            {
                learnMore.SetTitle("error.dashboard.update.lear_more.title");
                learnMore.SetContent("error.dashboard.update.lear_more.msg");
                learnMore.SetActionText("common.button.update");
                learnMore.OnBtnAction = () => OnLearnMoreAction();
            }

            // Everything below depends on the model. If the DataContext is not a StdModel when the
            // window first opens, the body swap and unlock refresh are never wired, because _wired
            // is still set afterwards.
            if (DataContext is not StdModel model) return;

            var ucReportIssue = this.FindControl<ReportIssueBox>("ucReportIssue");
            if (ucReportIssue != null)
                ucReportIssue.DataContext = model.ReportIssueModel;
            UpdateReportIssueState(model);

            _bodySwapHost = this.FindControl<Grid>("bodySwapHost");
            _credPending = this.FindControl<MELRAVAN.Avalonia.View.UserControls.CredentialPendingBox>("ucCredentialPending");
            _resource = this.FindControl<StackPanel>("spResource");
            UpdateBodyState(model, animate: false);

            model.PropertyChanged += OnModelPropertyChanged;

            _sessionMonitor = PlatformServices.SessionMonitor;
            if (_sessionMonitor != null)
                _sessionMonitor.SessionUnlocked += OnSessionUnlocked;

            // Handlers are removed on detach so the model and session monitor do not keep this
            // window alive.
            DetachedFromVisualTree += (_, _) =>
            {
                model.PropertyChanged -= OnModelPropertyChanged;
                if (_sessionMonitor != null)
                    _sessionMonitor.SessionUnlocked -= OnSessionUnlocked;
            };
        }

        private void OnSessionUnlocked(object? sender, EventArgs e)
        {
            if (DataContext is not StdModel model) return;
            Logger.Info("StdWindow: session unlocked - refreshing dashboard + WiFi auto-connect", "[WINDOW]");
            // The event may arrive on any thread. The refresh runs off the UI thread, and failures
            // are only logged so an unobserved task never faults.
            _ = Task.Run(async () =>
            {
                try
                {
                    await model.RefreshAsync();
                    model.WiFiModel.HandleAutoConnectWifi(false);
                }
                catch (Exception ex)
                {
                    Logger.Warn($"StdWindow: device-wake-up refresh failed -> {ex.GetType().Name}: {ex.Message}", "[WINDOW]");
                }
            });
        }

        // -----------------------------------------------------------------------
        // React to model transitions that change the body and report-issue surfaces.
        // -----------------------------------------------------------------------

        private void OnModelPropertyChanged(object? sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender is not StdModel m) return;
            switch (e.PropertyName)
            {
                case nameof(StdModel.PropCredentialPending):
                case nameof(StdModel.PropCanShowCredentialError):
                case nameof(StdModel.PropCanShowReportIssue):
                case nameof(StdModel.PropCanShowResource):
                case nameof(StdModel.PropSessionTimeoutVisible):
                    // The model may raise changes from a background thread, such as the unlock
                    // refresh. UI updates are marshalled onto the UI thread.
                    if (Dispatcher.UIThread.CheckAccess())
                    {
                        UpdateReportIssueState(m);
                        UpdateBodyState(m, animate: true);
                    }
                    else
                    {
                        Dispatcher.UIThread.Post(() =>
                        {
                            UpdateReportIssueState(m);
                            UpdateBodyState(m, animate: true);
                        });
                    }
                    break;
            }
        }

        private void UpdateBodyState(StdModel m, bool animate)
        {
            if (_bodySwapHost == null || _credPending == null || _resource == null) return;
            bool showSkeleton = m.PropCredentialPending;
            bool showResource = !m.PropCredentialPending && m.PropCanShowResource
                && !m.PropSessionTimeoutVisible;   // the session-timeout banner owns the
                                                    // surface, so the resource tile stays off.
            _bodyFadeGeneration++;
            int generation = _bodyFadeGeneration;

            if (!animate)
            {
                // The non-animated path clears any pinned height and sets the final visibility and
                // opacity directly. It bumps the generation first, so any pending animated finish
                // becomes stale.
                SetHostHeightImmediate(double.NaN);
                bool srwVis = showResource;
                _credPending.IsVisible = showSkeleton;
                _credPending.Opacity = showSkeleton ? 1 : 0;
                _resource.IsVisible = srwVis;
                _resource.Opacity = srwVis ? 1 : 0;
                return;
            }

            // Make both tiles layout-visible so both are measurable; the incoming one
            // renders from its first frame.
            _credPending.IsVisible = true;
            _resource.IsVisible = true;

            Control? target = showSkeleton ? _credPending
                            : showResource ? _resource
                            : null;

            // Pin the host to its CURRENT rendered height, then animate to the
            // target's natural height. An explicit (non-NaN) height is what gives the
            // host its height animation: leaving it `auto` would jump straight to the
            // target height.
            double fromHeight = _bodySwapHost.Bounds.Height;
            // With no target (neither skeleton nor resource), the host collapses to zero height.
            double toHeight = target == null ? 0 : MeasureNaturalHeight(target);
            SetHostHeightImmediate(fromHeight);

            // Runs at Render priority so the pinned starting height is applied before the new
            // target height, which lets the height transition animate between the two values. The
            // generation check drops this step if a newer swap started in the meantime.
            Dispatcher.UIThread.Post(() =>
            {
                if (generation != _bodyFadeGeneration || _bodySwapHost == null
                    || _credPending == null || _resource == null) return;
                _bodySwapHost.Height = toHeight;
                _credPending.Opacity = showSkeleton ? 1 : 0;
                _resource.Opacity = showResource ? 1 : 0;
            }, DispatcherPriority.Render);

            // At the end of the height animation, hide the departing tile and restore
            // auto sizing. A newer transition bumps the generation and bails out.
            _ = FinishBodyTransitionAsync(generation, showSkeleton, showResource);
        }

        private async Task FinishBodyTransitionAsync(int generation, bool showSkeleton, bool showResource)
        {
            // This delay matches BodyTransitionMs, so departing tiles stay visible while they
            // fade. If the transition duration in markup changes, this constant must change with
            // it or tiles will be cut off or linger.
            await Task.Delay(BodyTransitionMs);
            if (generation != _bodyFadeGeneration) return;
            if (_credPending != null) _credPending.IsVisible = showSkeleton;
            if (_resource != null) _resource.IsVisible = showResource;
            // NaN restores auto height, so later content changes in the visible tile resize the
            // host without animation.
            SetHostHeightImmediate(double.NaN);
        }

        /// <summary>
        /// Sets the swap host's <see cref="Layoutable.Height"/> while suppressing its
        /// height transition, so the change takes effect immediately.
        /// </summary>
        private void SetHostHeightImmediate(double height)
        {
            if (_bodySwapHost == null) return;
            // Transitions are detached for the assignment and then restored, so this height change
            // is immediate while later height changes still animate.
            var saved = _bodySwapHost.Transitions;
            _bodySwapHost.Transitions = null;
            _bodySwapHost.Height = height;
            _bodySwapHost.Transitions = saved;
        }

        /// <summary>
        /// Measures a tile's natural (auto) height at the swap host's width. Used to
        /// give the height animation a concrete target.
        /// </summary>
        private double MeasureNaturalHeight(Control tile)
        {
            // If the host has no laid-out width yet, the tile is measured unconstrained. Text that
            // would wrap at the real width may then report a smaller height.
            double width = _bodySwapHost != null && _bodySwapHost.Bounds.Width > 0
                ? _bodySwapHost.Bounds.Width
                : double.PositiveInfinity;
            tile.Measure(new global::Avalonia.Size(width, double.PositiveInfinity));
            return tile.DesiredSize.Height;
        }

        private void UpdateReportIssueState(StdModel m)
        {
            var ucReportIssue = this.FindControl<ReportIssueBox>("ucReportIssue");
            if (ucReportIssue == null) return;

            // The full platform-aware branching lives inside ReportIssueBox itself.
            ucReportIssue.IsVisible = !m.PropCredentialPending
                && !m.PropCanShowCredentialError
                && m.PropCanShowReportIssue;

            // Add a 4dp top margin when stacked under the resource tile.
            ucReportIssue.Margin = m.PropCanShowResource
                ? new Thickness(0, 4, 0, 0)
                : new Thickness(0);
        }

        // -- Dragging ----------------------------------------------------------

        /// <summary>
        /// Starts window dragging when the left mouse button is pressed (not on Windows).
        /// </summary>
        private void OnHeaderPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (OperatingSystem.IsWindows())
                return;
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        }

        // -- Auto-hide ---------------------------------------------------------

        /// <summary>
        /// Hides the app to the tray when the window loses activation and the
        /// app is running as a tray icon. Guards against the debugger (a break
        /// in the IDE must not hide the window) and against the tray unavailable
        /// (closing the only visible surface would orphan the process).
        /// The window also stays visible while one of its chrome popups is open
        /// or any sibling window in the application lifetime is still visible.
        /// </summary>
        private void OnDeactivated(object? sender, EventArgs e)
        {
            // Breaking in the debugger deactivates the window. Without this check it would hide
            // mid-session.
            if (Debugger.IsAttached) return;

            if (!App.TrayAvailable) return;

            // A popup opened from the chrome takes focus and deactivates the window;
            // that must not hide it.
            if (IsAnyChromePopupOpen()) return;

            // Sibling gate: if any other window is visible, this is
            // an internal focus switch (e.g. welcome window opened), not the
            // user dismissing the tray. Don't hide.
            var lifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            if (lifetime != null)
            {
                foreach (var w in lifetime.Windows)
                {
                    // Any other visible window in the lifetime blocks the hide, including ones
                    // this window did not open.
                    if (w != this && w.IsVisible) return;
                }
            }

            // The position is saved before hiding so the next show off Windows can restore it.
            SaveWindowPosition();
            Hide();
        }

        private void OnAddUserClick(object? sender, RoutedEventArgs e)
        {
            AppModel.GetInstance().ShowWelcomeWindowWithOrgDomain(false);
        }

        // -- Settings, site menu and notice callbacks ----------------------------

        private void OnSettingContextMenuDismissed() => CloseSettingPopup();

        private void OnSettingPopupOpened() => Logger.Info("StdWindow: settings popup opened", "[SETTINGS]");

        private void OnSettingPopupClosed() => ReevaluateAutoHideAfterPopupClose();

        private void OnSiteMenuPopupOpened() => this.FindControl<SiteMenuPopup>("ucSiteMenuPopup")?.SetSelectedSiteImg();

        private void OnSiteMenuPopupClosed() => ReevaluateAutoHideAfterPopupClose();

        private void OnQuitRequested() => App.RequestQuit();

        /// <summary>
        /// Minimises the dashboard with every other visible window of the app; they come back
        /// when the dashboard is activated again.
        /// </summary>
        private void OnMinimizeRequested()
        {
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                foreach (var w in lifetime.Windows)
                {
                    if (w == this || !w.IsVisible || w.WindowState == WindowState.Minimized) continue;
                    _companionsMinimizedWithMe.Add(w);
                    w.WindowState = WindowState.Minimized;
                }
            }
            WindowState = WindowState.Minimized;
        }

        private void RestoreCompanions()
        {
            foreach (var w in _companionsMinimizedWithMe)
                if (w.IsVisible && w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
            _companionsMinimizedWithMe.Clear();
        }

        private void OnAboutRequested() => AboutWindow.ShowOrFocus();

        private void OnCheckUpdateRequested() => UpdateLauncher.Launch();

        private void OnFeedbackRequested() => FeedbackWindow.ShowOrFocus();

        private void OnSupportFileRequested() => _ = global::MELRAVAN.Avalonia.Platform.LinuxSupportFileService.GetSupportFileAsync(this);

        private void OnRemoveCurrentCredential()
        {
            var siteId = PlatformServices.GlobalContext?.CurSiteId;
            if (string.IsNullOrEmpty(siteId)) return;
            ConfirmRemoveCredential(siteId, (DataContext as StdModel)?.PropCurSiteName);
        }

        private void OnSelectSite(SiteInfo site)
        {
            CloseSitePopup();
            (DataContext as StdModel)?.HandleSwitchSite(site);
        }

        private void OnRemoveSite(SiteInfo site)
        {
            CloseSitePopup();
            ConfirmRemoveCredential(site.ConsoleId, site.SiteName);
        }

        private static void ConfirmRemoveCredential(string siteId, string? workspaceName)
        {
            AvaloniaAlertMessageWindow.ShowRemoveCredentialConfirm(siteId, workspaceName,
                () => PlatformServices.GlobalContext?.RemoveCredential(siteId));
        }

        private void OnMdmEnroll() => (DataContext as StdModel)?.CmdMdmEnroll.Execute(null);

        private void OnLearnMorePointerEntered(object? sender, PointerEventArgs e)
        {
            var popup = this.FindControl<Popup>("ppLearnMore");
            if (popup != null) popup.IsOpen = true;
        }

        private void OnLearnMoreAction()
        {
            var popup = this.FindControl<Popup>("ppLearnMore");
            if (popup != null) popup.IsOpen = false;
            OnCheckUpdateRequested();
        }

        private void OnAddNewCredentialPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (e.InitialPressMouseButton != MouseButton.Left) return;
            var cmd = (DataContext as StdModel)?.CmdAddNewCredential;
            if (cmd != null && cmd.CanExecute(null)) cmd.Execute(null);
        }

        private void CloseSettingPopup()
        {
            var cb = this.FindControl<CheckBox>("cbSetting");
            if (cb != null) cb.IsChecked = false;
        }

        private void CloseSitePopup()
        {
            var cb = this.FindControl<CheckBox>("cbSite");
            if (cb != null) cb.IsChecked = false;
        }

        // Shared by OnDeactivated and ReevaluateAutoHideAfterPopupClose so that an
        // open settings, site or learn-more popup keeps the window from auto-hiding.
        private bool IsAnyChromePopupOpen()
        {
            var settingPopup = this.FindControl<Popup>("ppSetting");
            var siteMenuPopup = this.FindControl<Popup>("ppSiteMenu");
            var learnMorePopup = this.FindControl<Popup>("ppLearnMore");
            return (settingPopup?.IsOpen ?? false)
                || (siteMenuPopup?.IsOpen ?? false)
                || (learnMorePopup?.IsOpen ?? false);
        }

        // Re-runs the auto-hide check once a popup has closed. The check is posted
        // at Background priority so it runs after the focus change has settled.
        private void ReevaluateAutoHideAfterPopupClose()
        {
            Dispatcher.UIThread.Post(() =>
            {
                // Only hides if focus did not come back to this window after the popup closed.
                if (!IsActive)
                    OnDeactivated(this, EventArgs.Empty);
            }, DispatcherPriority.Background);
        }
    }
}
