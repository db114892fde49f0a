using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using log4net;
using Identity.Net;
using MELRAVAN.Common.ScreenShare;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.Utils;
using Identity.Net.Mvvm;

namespace MELRAVAN.ViewModel
{
    /// <summary>
    /// ScreenShare request/approval, active banner, extend approval card.
    /// </summary>
    internal class ScreenShareBoxModel : BaseCommand, IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger("screen-share", "screen-share");

        private readonly ScreenShareManager _manager;
        internal static int TERMINAL_BANNER_AUTO_HIDE_SECONDS = 180;
        internal static int EXPIRED_BANNER_AUTO_HIDE_SECONDS = 3600;

        // State machine

        private ScreenShareViewState _viewState = ScreenShareViewState.Hidden;
        private string _userName;
        private string _requestTitle;
        private string _userRole;
        private string _reason;
        private string _requestedAt;
        private string _durationText;
        private string _requestSiteName;
        private string _requestSiteIcon;
        private bool _hasOtherSiteContext;
        private bool _hasUserRole; // bool fields for Visibility binding
        private bool _hasReason;

        /// <summary>
        /// Banner display state. Derived from manager events.
        /// </summary>
        private BannerVariant _bannerVariant = BannerVariant.None;
        private string _bannerTitle;
        private string _bannerDetail;
        private ScreenShareEndReason? _bannerEndReason;
        private string _actionLinkText;
        private string _sharingUserName; // Session user name for "User is sharing" title.
        private string _allowButtonText; // "Allow (Ns)" countdown on the Allow button.

        /// <summary>Ordered request-card rows, rebuilt on each populate.</summary>
        private IReadOnlyList<ApprovalFieldRow> _requestFields;

        /// <summary>
        /// Extend approval card state. The card is independent of <see cref="BannerVariant"/> so it renders
        /// alongside the Active banner.
        /// </summary>
        private bool _extendCardVisible; // True while an extend request awaits local Allow / Decline.

        private bool _bannerSuppressed;
        private string _extendCardTitle;
        private string _extendAllowButtonText; // "Allow (Ns)" countdown on the extend card.

        /// <summary>Ordered extend-card rows, rebuilt on each populate.</summary>
        private IReadOnlyList<ApprovalFieldRow> _extendFields;

        // Counter started when video flows
        private readonly ClockSubscription _sessionTicker;
        private UiThreadTimer _terminalBannerAutoHideTimer;

        /// <summary>
        /// Extend card countdown. Deadline = ReceivedAt + EXTEND_APPROVAL_SECONDS.
        /// </summary>
        private readonly ClockSubscription _extendTicker;
        private DateTime? _extendCountdownDeadlineUtc;
        /// <summary>
        /// Approval request start time for the Expired banner title age suffix. Set when the
        /// approval request UI is populated; cleared on dismiss.
        /// </summary>
        private DateTime? _requestRequestedAtUtc;
        private UiThreadTimer _expiredAgeTimer; // 1 minute interval; updates the "X minutes ago" suffix on the Expired banner title.

        /// <summary>
        /// Request approval countdown ("Allow (Ns)"). Deadline matches the manager's
        /// AUTO_DECLINE_SECONDS timer; ticks while pending approval, clears when UI leaves
        /// PendingRequest.
        /// </summary>
        private DateTime? _pendingRequestDeadlineUtc;
        private readonly ClockSubscription _pendingTicker;
        /// <summary>
        /// Transient: active user name captured at Allow click time. Survives until the first
        /// Starting event consumes it. Cleared on non-sharing events and dismiss.
        /// </summary>
        private string _postApprovalUserName;

        private readonly EventHandler _onRequestStateChanged;
        private readonly EventHandler<SharingStateChangedEventArgs> _onSharingStateChanged;
        private readonly EventHandler _onExtendStateChanged;
        private readonly EventHandler _onControlStateChangedForBanner;

        // Public properties

        public bool PropFeatureEnabled { get { return Product.FeatureControl.EnableScreenShare; } }

        public ScreenShareViewState PropViewState
        {
            get => _viewState;
            set
            {
                // The countdown is started or stopped only when the state really changes. Setting
                // the same value again leaves the running deadline alone.
                if (SetProperty(ref _viewState, value, nameof(PropViewState)) == true)
                    UpdatePendingCountdown();
            }
        }

        public string PropUserName // Admin display name in request/session UI.
        {
            get
            {
                return _userName;
            }
            set
            {
                SetProperty(ref _userName, value, nameof(PropUserName));
                // The title is rebuilt on every set, including a null value. A format string
                // without a placeholder simply ignores the name.
                PropRequestTitle = string.Format(SafeResource("screenshare.request.title"), value);
            }
        }

        /// <summary>
        /// Formatted title label of the request card.
        /// </summary>
        public string PropRequestTitle
        {
            get => _requestTitle;
            set => SetProperty(ref _requestTitle, value, nameof(PropRequestTitle));
        }

        public string PropUserRole
        {
            get => _userRole;
            set { SetProperty(ref _userRole, value, nameof(PropUserRole)); PropHasUserRole = !string.IsNullOrWhiteSpace(value); }
        }

        public string PropReason
        {
            get => _reason;
            set { SetProperty(ref _reason, value, nameof(PropReason)); PropHasReason = !string.IsNullOrWhiteSpace(value); }
        }

        public string PropRequestedAt
        {
            get => _requestedAt;
            set => SetProperty(ref _requestedAt, value, nameof(PropRequestedAt));
        }

        public string PropDurationText
        {
            get => _durationText;
            set => SetProperty(ref _durationText, value, nameof(PropDurationText));
        }

        /// <summary>
        /// non-null only when request is for a different site than the viewer's
        /// current one. Otherwise the Request card's site row is hidden.
        /// </summary>
        public string PropRequestSiteName
        {
            get => _requestSiteName;
            set => SetProperty(ref _requestSiteName, value, nameof(PropRequestSiteName));
        }

        /// <summary>
        /// Icon of the requesting site. null when the icon is missing.
        /// </summary>
        public string PropRequestSiteIcon
        {
            get => _requestSiteIcon;
            set => SetProperty(ref _requestSiteIcon, value, nameof(PropRequestSiteIcon));
        }

        /// <summary>
        /// True iff a cross-site context row is rendered in the request card.
        /// </summary>
        public bool PropHasOtherSiteContext
        {
            get => _hasOtherSiteContext;
            private set => SetProperty(ref _hasOtherSiteContext, value, nameof(PropHasOtherSiteContext));
        }

        public bool PropHasUserRole
        {
            get => _hasUserRole;
            private set => SetProperty(ref _hasUserRole, value, nameof(PropHasUserRole));
        }

        public bool PropHasReason
        {
            get => _hasReason;
            private set => SetProperty(ref _hasReason, value, nameof(PropHasReason));
        }

        /// <summary>
        /// Current active banner variant.
        /// </summary>
        public BannerVariant PropBannerVariant
        {
            get => _bannerVariant;
            private set
            {
                // Title, detail, link text and auto-hide timers all follow the variant. Because
                // they update only on a real change, code that needs a new detail with an
                // unchanged variant must call UpdateBannerDetail itself, as SetTerminalBanner
                // does.
                if (SetProperty(ref _bannerVariant, value, nameof(PropBannerVariant)) == true)
                {
                    UpdateBannerTitle();
                    UpdateBannerDetail();
                    UpdateActionLinkText();
                    UpdateTerminalAutoHide();
                }
            }
        }

        public string PropBannerTitle
        {
            get => _bannerTitle;
            private set => SetProperty(ref _bannerTitle, value, nameof(PropBannerTitle));
        }

        public string PropBannerDetail
        {
            get => _bannerDetail;
            private set => SetProperty(ref _bannerDetail, value, nameof(PropBannerDetail));
        }

        public string PropActionLinkText
        {
            get => _actionLinkText;
            private set => SetProperty(ref _actionLinkText, value, nameof(PropActionLinkText));
        }

        /// <summary>
        /// Active user name for banner title ("User is sharing").
        /// </summary>
        public string PropSharingUserName
        {
            get => _sharingUserName;
            private set
            {
                // Active, Ended, Interrupted and Expired titles embed this name, so a name change
                // rebuilds the title.
                if (SetProperty(ref _sharingUserName, value, nameof(PropSharingUserName)) == true)
                    UpdateBannerTitle();
            }
        }

        /// <summary>
        /// "Allow (Ns)" countdown text on the Allow button.
        /// </summary>
        public string PropAllowButtonText
        {
            get => _allowButtonText;
            private set => SetProperty(ref _allowButtonText, value, nameof(PropAllowButtonText));
        }

        /// <summary>
        /// Ordered request-card rows.
        /// </summary>
        public IReadOnlyList<ApprovalFieldRow> PropRequestFields
        {
            get => _requestFields;
            private set => SetProperty(ref _requestFields, value, nameof(PropRequestFields));
        }

        /// <summary>
        /// True while an extend Request awaits local Allow / Decline; the card renders alongside the Active banner.
        /// </summary>
        public bool PropExtendCardVisible
        {
            get => _extendCardVisible;
            private set
            {
                if (SetProperty(ref _extendCardVisible, value, nameof(PropExtendCardVisible)) == true)
                    UpdateBannerSuppressed();
            }
        }

        /// <summary>True while the extend card or the control-request card is visible.</summary>
        public bool PropBannerSuppressed
        {
            get => _bannerSuppressed;
            private set => SetProperty(ref _bannerSuppressed, value, nameof(PropBannerSuppressed));
        }

        private void UpdateBannerSuppressed()
        {
            // The banner is hidden behind either approval card. The control-approval half is not
            // tracked here, so ControlStateChanged must call this method to keep it current.
            PropBannerSuppressed = PropExtendCardVisible || _manager.IsPendingControlApproval;
        }

        public string PropExtendCardTitle
        {
            get => _extendCardTitle;
            private set => SetProperty(ref _extendCardTitle, value, nameof(PropExtendCardTitle));
        }

        public string PropExtendAllowButtonText
        {
            get => _extendAllowButtonText;
            private set => SetProperty(ref _extendAllowButtonText, value, nameof(PropExtendAllowButtonText));
        }

        /// <summary>
        /// Ordered extend-card rows.
        /// </summary>
        public IReadOnlyList<ApprovalFieldRow> PropExtendFields
        {
            get => _extendFields;
            private set => SetProperty(ref _extendFields, value, nameof(PropExtendFields));
        }

        private readonly ApprovalFieldRow _reqSiteRow = new ApprovalFieldRow { IsVisible = false };
        private readonly ApprovalFieldRow _reqNameRow = new ApprovalFieldRow();
        private readonly ApprovalFieldRow _reqRoleRow = new ApprovalFieldRow { IsVisible = false };
        private readonly ApprovalFieldRow _reqTimeRow = new ApprovalFieldRow();
        private readonly ApprovalFieldRow _reqRequestedAtRow = new ApprovalFieldRow();
        private readonly ApprovalFieldRow _reqReasonRow = new ApprovalFieldRow { IsVisible = false };

        private readonly ApprovalFieldRow _extSiteRow = new ApprovalFieldRow { IsVisible = false };
        private readonly ApprovalFieldRow _extNameRow = new ApprovalFieldRow();
        private readonly ApprovalFieldRow _extRoleRow = new ApprovalFieldRow { IsVisible = false };
        private readonly ApprovalFieldRow _extCurrentSessionRow = new ApprovalFieldRow();
        private readonly ApprovalFieldRow _extExtensionRow = new ApprovalFieldRow();
        private readonly ApprovalFieldRow _extRequestedAtRow = new ApprovalFieldRow();
        private readonly ApprovalFieldRow _extReasonRow = new ApprovalFieldRow { IsVisible = false };

        private string _timerText = "0:00";

        public string PropTimerText
        {
            get => _timerText;
            set => SetProperty(ref _timerText, value, nameof(PropTimerText));
        }

        // Commands

        public ICommand CmdAllow { get; }

        public ICommand CmdDecline { get; }

        public ICommand CmdStopSharing { get; }

        /// <summary>
        /// Raised when the user asks to end the sharing session; the view shows the confirmation.
        /// </summary>
        public event EventHandler ShowEndConfirmRequested;

        public ICommand CmdApproveExtend { get; }

        public ICommand CmdDeclineExtend { get; }

        public ICommand CmdDismissTerminalBanner { get; }

        // Methods

        public ScreenShareBoxModel()
        {
            var manager = ScreenShareManager.GetInstance();
            _manager = manager;

            _sessionTicker = new ClockSubscription(() => { RefreshSessionTimerText(); RefreshExtendCurrentSessionRow(); });
            _pendingTicker = new ClockSubscription(RefreshPendingCountdownText);
            _extendTicker = new ClockSubscription(RefreshExtendCardCountdownText);

            // The Allow handler reads the name before calling AllowCurrentRequest. The manager may
            // raise Starting or sharing events from that call, and those clear the pending
            // request. Reading the name afterwards could yield null.
            CmdAllow = new RelayCommand(() =>
            {
                // Capture Active user name before Starting/sharing events flip manager IsPendingApproval false.
                _postApprovalUserName = manager.PendingRequest?.UserName ?? manager.ActiveUserName;
                manager.AllowCurrentRequest();
            }, true);
            CmdDecline = new RelayCommand(() => { manager.DeclineCurrentRequest(); }, true);
            CmdStopSharing = new RelayCommand(() => { ShowEndConfirmRequested?.Invoke(this, EventArgs.Empty); }, true);
            CmdApproveExtend = new RelayCommand(() => { manager.AllowCurrentExtendRequest(); }, true);
            CmdDeclineExtend = new RelayCommand(() => { manager.DeclineCurrentExtendRequest(); }, true);
            CmdDismissTerminalBanner = new RelayCommand(DismissBanner, true);

            _onRequestStateChanged = (_, _) =>
            {
                Dispatch(() =>
                {
                    var request = manager.PendingRequest;
                    if (manager.IsPendingApproval && request != null)
                    {
                        // admin is requesting approval to share screen
                        PropUserName = request.UserName;
                        PropUserRole = request.UserRole;
                        PropReason = request.Reason;
                        // A request without RequestedAt falls back to the current time, so the row
                        // and the Expired age both start near zero.
                        PropRequestedAt = (request.RequestedAt ?? DateTime.UtcNow).ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
                        PropDurationText = DurationFormatter.FormatExact(request.DurationMinutes);
                        // The time is stored in UTC so MinutesAgo compares against
                        // DateTime.UtcNow. For example, a request made 7.5 minutes ago rounds to
                        // "8 minutes ago".
                        _requestRequestedAtUtc = (request.RequestedAt ?? DateTime.UtcNow).ToUniversalTime();
                        PopulateRequestFields(request);
                        PopulateRequestSiteContext(request.SiteId);
                        // Setting PendingRequest restarts the Allow countdown from now, not from
                        // RequestedAt. A repeated request event with the same state does not
                        // restart it, because SetProperty reports no change.
                        PropViewState = ScreenShareViewState.PendingRequest;
                        _postApprovalUserName = null;

                        // The request card takes the place of any banner still on screen. Clearing
                        // the name first means the title rebuilt on the variant change is not left
                        // holding a stale name.
                        if (PropBannerVariant != BannerVariant.None)
                        {
                            // Request card replaces the previous banner.
                            PropSharingUserName = null;
                            PropBannerVariant = BannerVariant.None;
                        }
                    }
                    else if (!manager.IsPendingApproval && manager.LastDeclineReason == "timeout")
                    {
                        // Approval timed out: show the Expired banner.
                        Log.Info("[SCREENSHARE] Approval timeout - routing to Expired banner");
                        PropViewState = ScreenShareViewState.Hidden;

                        // Title needs a name when no prior banner captured one.
                        PropSharingUserName = PropUserName;

                        if (!_requestRequestedAtUtc.HasValue)
                        {
                            // No request time known - stamp now so title shows "0 minutes ago".
                            _requestRequestedAtUtc = DateTime.UtcNow;
                        }

                        // Setting the variant starts the one-hour auto-hide timer and the
                        // one-minute age ticker through UpdateTerminalAutoHide. The title is built
                        // at that moment from _requestRequestedAtUtc, so the time stamp above must
                        // be set first.
                        PropBannerVariant = BannerVariant.Expired;

                        // Clear transient reason so later events do not show the banner again.
                        manager.ClearLastDeclineReason();
                    }
                    else if (!manager.IsSharing)
                    {
                        PropViewState = ScreenShareViewState.Hidden;
                    }
                });
            };

            _onSharingStateChanged = (_, e) =>
            {
                Dispatch(() => { HandleSharingStateChanged(manager, e); });
            };

            _onExtendStateChanged = (_, __) =>
            {
                Dispatch(() =>
                {
                    var pending = manager.PendingExtend;
                    if (manager.IsPendingExtendApproval && pending != null)
                    {
                        PopulateExtendCard(pending);
                        PropExtendCardVisible = true;
                    }
                    else
                    {
                        HideExtendCard();
                    }
                });
            };

            _onControlStateChangedForBanner = (_, __) =>
            {
                // The control approval card suppresses the banner as well.
                Dispatch(UpdateBannerSuppressed);
            };

            manager.RequestStateChanged += _onRequestStateChanged;
            manager.SharingStateChanged += _onSharingStateChanged;
            manager.ExtendStateChanged += _onExtendStateChanged;
            manager.ControlStateChanged += _onControlStateChangedForBanner;
        }

        /// <summary>
        /// Dispatches UI-side mutations to the platform's dispatcher when one is registered, otherwise
        /// runs the mutation inline. Failures on the dispatcher are logged.
        /// </summary>
        private void Dispatch(Action mutate)
        {
            // With no dispatcher registered, for example in tests, the mutation runs on the
            // caller's thread. Otherwise it is queued without waiting. A fault is only logged,
            // with the inner exception message when there is one.
            var dispatcher = BaseCommand.Dispatcher;
            if (dispatcher == null) { mutate(); return; }
            dispatcher.InvokeAsync(() => { mutate(); return System.Threading.Tasks.Task.CompletedTask; })
                .ContinueWith(t => Log.Warn("[SCREENSHARE] ScreenShareBoxModel.Dispatch mutate() failed: " + t.Exception?.InnerException?.Message),
                              System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Owns the sharing UX: Starting banner, Active banner, waiting-for-content detail copy,
        /// and terminal banners.
        /// </summary>
        /// <param name="manager">Singleton screen-share manager.</param>
        /// <param name="e">Phase IsStarting/IsVideoFlowing/IsWaitingForContent flags + end reason.</param>
        private void HandleSharingStateChanged(ScreenShareManager manager, SharingStateChangedEventArgs e)
        {
            if (e.IsSharing && e.IsStarting)
            {
                // Keep the name across duplicate Starting events.
                if (PropBannerVariant != BannerVariant.Starting)
                {
                    // Starting can arrive more than once, so the name is set only on the first
                    // Starting event. A repeat Starting keeps the name already shown. Order of
                    // fallback: the manager's active user, then the name captured at Allow, then
                    // the literal "viewer".
                    PropSharingUserName = manager.ActiveUserName
                        ?? _postApprovalUserName
                        ?? "viewer";
                }
                // The captured Allow-time name is used up here. It must be cleared after the
                // Starting branch reads it, so a later non-sharing event does not treat it as a
                // post-approval failure.
                _postApprovalUserName = null;
                PropBannerVariant = BannerVariant.Starting;
                PropViewState = ScreenShareViewState.Sharing;
                _isWaitingForContent = e.IsWaitingForContent;
                UpdateBannerDetail();
            }
            else if (e.IsSharing && e.IsVideoFlowing)
            {
                if (!_sessionTicker.IsActive)
                {
                    StartSessionTimer();
                }
                PropBannerVariant = BannerVariant.Active;
                PropViewState = ScreenShareViewState.Sharing;
                _isWaitingForContent = false;
                UpdateBannerDetail(); // clears "waiting" copy when content arrives
            }
            else if (!e.IsSharing)
            {
                // A correction event only refines the reason of a banner already shown. It updates
                // an Interrupted banner, for example to swap in the no-capture detail. It never
                // stops timers, hides the extend card or changes any other variant.
                if (e.IsCorrection)
                {
                    if (PropBannerVariant == BannerVariant.Interrupted)
                    {
                        SetTerminalBanner(e.Reason);
                    }
                    return;
                }

                StopSessionTimer();
                HideExtendCard();

                // Only a session that reached Starting or Active gets a terminal banner from the
                // end reason. The branch below covers a share that ended between Allow and the
                // first Starting event. If neither applies, the end event changes no banner.
                if (PropBannerVariant is BannerVariant.Starting or BannerVariant.Active)
                {
                    SetTerminalBanner(e.Reason);
                    PropViewState = ScreenShareViewState.Hidden;
                    _postApprovalUserName = null;
                }
                else if (_postApprovalUserName != null)
                {
                    PropSharingUserName = _postApprovalUserName;
                    PropBannerVariant = MapReasonToVariant(e.Reason);
                    PropViewState = ScreenShareViewState.Hidden;
                    _postApprovalUserName = null;
                }
            }
        }

        /// <summary>
        /// Populates non-null <see cref="PropRequestSiteName"/> / <see cref="PropRequestSiteIcon"/>
        /// only when siteId is non-empty AND different from the viewer's current GlobalContext.CurSiteId;
        /// otherwise clears both so the request card hides the site row.
        /// </summary>
        private void PopulateRequestSiteContext(string siteId)
        {
            // No request.siteId OR request.siteId == viewer's current site, site row hidden.
            var currentSiteId = PlatformServices.GlobalContext?.CurSiteId;
            // The site ids are compared ordinally. A null current site id never equals a non-empty
            // request site, so the row shows whenever the request names a site.
            if (string.IsNullOrEmpty(siteId) || string.Equals(siteId, currentSiteId, StringComparison.Ordinal))
            {
                PropRequestSiteName = null;
                PropRequestSiteIcon = null;
                PropHasOtherSiteContext = false;
                _reqSiteRow.IsVisible = false;
                return;
            }

            var currentSite = PlatformServices.GlobalContext?.GetContext(siteId);
            // Workspace name first, organisation name as fallback.
            var name = currentSite?.GlobalCred?.WorkspaceName ?? currentSite?.InviteData?.IdpInfo?.OrgName;
            // A site context with no name hides the row entirely rather than showing an icon
            // alone.
            if (string.IsNullOrEmpty(name))
            {
                PropRequestSiteName = null;
                PropRequestSiteIcon = null;
                PropHasOtherSiteContext = false;
                _reqSiteRow.IsVisible = false;
                return;
            }

            var icon = currentSite?.GlobalCred?.WorkspaceIcon;
            // An empty icon string is normalised to null, so the view can test for null only.
            var iconStr = string.IsNullOrEmpty(icon) ? null : icon;
            PropRequestSiteName = name;
            PropRequestSiteIcon = iconStr;
            PropHasOtherSiteContext = true;
            _reqSiteRow.Value = name;
            _reqSiteRow.IconStr = iconStr;
            _reqSiteRow.IsVisible = true;
        }

        /// <summary>
        /// Populates the request-card field list: site (conditional), admin name, admin role (conditional),
        /// time, requested at, and reason (conditional).
        /// </summary>
        private void PopulateRequestFields(PendingScreenShareRequest request)
        {
            _reqSiteRow.Label = SafeResource("screenshare.request.site");
            _reqNameRow.Label = SafeResource("screenshare.request.admin_name");
            _reqRoleRow.Label = SafeResource("screenshare.request.admin_role");
            _reqTimeRow.Label = SafeResource("screenshare.request.time");
            _reqRequestedAtRow.Label = SafeResource("screenshare.request.requested_at");
            _reqReasonRow.Label = SafeResource("screenshare.request.reason");

            // The site row is hidden here and shown again, when the site differs, by
            // PopulateRequestSiteContext, which the caller runs right after this.
            _reqSiteRow.IsVisible = false;

            _reqNameRow.Value = request.UserName;
            _reqNameRow.IsVisible = true;

            _reqRoleRow.Value = request.UserRole;
            _reqRoleRow.IsVisible = !string.IsNullOrWhiteSpace(request.UserRole);

            _reqTimeRow.Value = DurationFormatter.FormatExact(request.DurationMinutes);
            _reqTimeRow.IsVisible = true;

            _reqRequestedAtRow.Value = (request.RequestedAt ?? DateTime.UtcNow).ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
            _reqRequestedAtRow.IsVisible = true;

            _reqReasonRow.Value = request.Reason;
            _reqReasonRow.IsVisible = !string.IsNullOrWhiteSpace(request.Reason);

            // The list is built once around the same row objects, which are then changed in place.
            // Later populates rely on ApprovalFieldRow raising its own change notices; the list
            // reference itself never changes.
            if (_requestFields == null)
                PropRequestFields = new List<ApprovalFieldRow> { _reqSiteRow, _reqNameRow, _reqRoleRow, _reqTimeRow, _reqRequestedAtRow, _reqReasonRow };
        }

        private void SetTerminalBanner(ScreenShareEndReason reason)
        {
            _bannerEndReason = reason;
            PropBannerVariant = MapReasonToVariant(reason);
            UpdateBannerDetail();
        }

        /// <summary>
        /// Maps end reasons to terminal banner variants.
        /// </summary>
        internal static BannerVariant MapReasonToVariant(ScreenShareEndReason reason)
        {
            // Any reason not named here, including values added later, maps to Ended.
            return reason switch
            {
                ScreenShareEndReason.TransportDisconnected => BannerVariant.Interrupted,
                ScreenShareEndReason.Timeout or ScreenShareEndReason.Error or
                ScreenShareEndReason.CaptureUnavailable => BannerVariant.Interrupted,

                ScreenShareEndReason.UserStopped or ScreenShareEndReason.ViewerStopped or
                ScreenShareEndReason.DurationExpired or ScreenShareEndReason.CredentialRemoved => BannerVariant.Ended,

                _ => BannerVariant.Ended
            };
        }

        // Resource helpers

        /// <summary>
        /// Reads a resource string; falls back to the raw key if the active bundle does not contain it.
        /// </summary>
        private static string SafeResource(string key)
            => Resource.GetString(key) ?? key;

        // Banner label setters

        private void UpdateBannerTitle()
        {
            string title = PropBannerVariant switch
            {
                BannerVariant.Starting => SafeResource("screenshare.session.starting"),
                BannerVariant.Active => string.Format(SafeResource("screenshare.session.active"), PropSharingUserName),
                BannerVariant.Ended => string.Format(SafeResource("screenshare.session.ended"), PropSharingUserName),
                BannerVariant.Interrupted => string.Format(SafeResource("screenshare.session.interrupted"), PropSharingUserName),
                BannerVariant.Expired => FormatExpiredTitle(),
                _ => null
            };
            PropBannerTitle = title;
        }

        private bool _isWaitingForContent;

        private void UpdateBannerDetail()
        {
            if (PropBannerVariant == BannerVariant.Starting)
            {
                PropBannerDetail = _isWaitingForContent
                    ? SafeResource("screenshare.session.waiting.no_content")
                    : null;
                return;
            }

            // Only an Interrupted banner caused by CaptureUnavailable carries detail text. Every
            // other terminal variant clears it.
            PropBannerDetail = PropBannerVariant == BannerVariant.Interrupted &&
                _bannerEndReason == ScreenShareEndReason.CaptureUnavailable
                    ? SafeResource("screenshare.session.interrupted.no_capture")
                    : null;
        }

        /// <summary>
        /// Math.Round-half-away-from-zero of elapsed wall-clock minutes; clamps negative elapsed
        /// to 0.
        /// </summary>
        internal static int MinutesAgo(TimeSpan elapsed)
            => Math.Max(0, (int)Math.Round(elapsed.TotalMinutes, MidpointRounding.AwayFromZero));

        /// <summary>
        /// Title text for the Expired banner: uses .with_site variant when request site differs
        /// from the viewer's current one.
        /// </summary>
        private string FormatExpiredTitle()
        {
            // The age ticker refreshes the suffix every minute.
            int minutesAgo = _requestRequestedAtUtc.HasValue
                ? MinutesAgo(DateTime.UtcNow - _requestRequestedAtUtc.Value)
                : 0;

            // The Expired title names the site only when the request came from another site that
            // has a display name.
            if (PropHasOtherSiteContext && !string.IsNullOrEmpty(PropRequestSiteName))
                return string.Format(SafeResource("screenshare.request.expired.with_site"), 
                    PropSharingUserName, PropRequestSiteName, minutesAgo);

            return string.Format(SafeResource("screenshare.request.expired"), PropSharingUserName, minutesAgo);
        }

        private void UpdateActionLinkText()
        {
            // "End remote connection" - shared by Starting and Active banners.
            PropActionLinkText = PropBannerVariant is BannerVariant.Starting or BannerVariant.Active
                ? SafeResource("screenshare.session.end")
                : null;
        }

        private void DismissBanner()
        {
            PropSharingUserName = null;
            PropBannerVariant = BannerVariant.None;
            _bannerEndReason = null;
            _postApprovalUserName = null;
            _isWaitingForContent = false;
            _requestRequestedAtUtc = null;
        }

        // Terminal banner auto-hide

        private void UpdateTerminalAutoHide()
        {
            switch (PropBannerVariant)
            {
                case BannerVariant.Ended:
                case BannerVariant.Interrupted:
                    // Ended and Interrupted hide after 180 seconds. Switching between terminal
                    // variants restarts the full delay.
                    RestartTerminalAutoHideTimer(TERMINAL_BANNER_AUTO_HIDE_SECONDS);
                    StopExpiredAgeTimer();
                    break;
                case BannerVariant.Expired:
                    // Expired stays up to an hour while its age suffix refreshes each minute.
                    RestartTerminalAutoHideTimer(EXPIRED_BANNER_AUTO_HIDE_SECONDS);
                    StartExpiredAgeTimer();
                    break;
                default:
                    StopTerminalAutoHideTimer();
                    StopExpiredAgeTimer();
                    break;
            }
        }

        // Request approval countdown

        private void UpdatePendingCountdown()
        {
            if (PropViewState == ScreenShareViewState.PendingRequest)
            {
                // The deadline is counted from the moment the card appears. It runs with the same
                // seconds as the manager's auto-decline, but on the local clock.
                _pendingRequestDeadlineUtc = DateTime.UtcNow.AddSeconds(ScreenShareManager.AUTO_DECLINE_SECONDS);
                RefreshPendingCountdownText();
                StartPendingCountdownTimer();
                return;
            }

            StopPendingCountdownTimer();
            _pendingRequestDeadlineUtc = null;
            // Outside PendingRequest the button shows plain "Allow" with no seconds.
            PropAllowButtonText = SafeResource("screenshare.request.allow");
        }

        private void StartPendingCountdownTimer()
        {
            _pendingTicker.Start();
        }

        private void StopPendingCountdownTimer()
        {
            _pendingTicker.Stop();
        }

        private void RefreshPendingCountdownText()
        {
            // Localized title + ticking seconds.
            PropAllowButtonText = ApprovalCountdownHelper.FormatAllowButtonText(
                _pendingRequestDeadlineUtc,
                SafeResource("screenshare.request.allow"),
                SafeResource("screenshare.request.allow_countdown"));
        }

        /// <summary>Test hook: true while the pending-approval ticker is armed.</summary>
        internal bool IsPendingCountdownTimerArmedForTesting => _pendingTicker.IsActive;

        // Extend approval card population

        /// <summary>
        /// Populates the extend-card fields (mirrors the request card).
        /// Field order: Site (conditional) → Admin name → Admin role (conditional) → Current session duration
        /// → Additional extension → Requested at → Reason (hidden).
        /// </summary>
        private void PopulateExtendCard(PendingExtendRequest pending)
        {
            _extSiteRow.Label = SafeResource("screenshare.request.site");
            _extNameRow.Label = SafeResource("screenshare.request.admin_name");
            _extRoleRow.Label = SafeResource("screenshare.request.admin_role");
            _extCurrentSessionRow.Label = SafeResource("screenshare.request.extend.current_session");
            _extExtensionRow.Label = SafeResource("screenshare.request.extend.extension");
            _extRequestedAtRow.Label = SafeResource("screenshare.request.requested_at");
            _extReasonRow.Label = SafeResource("screenshare.request.reason");

            // The extend title and name row prefer the manager's active user, then the banner
            // name, then an empty string, so string.Format never receives null.
            var adminName = _manager.ActiveUserName ?? PropSharingUserName ?? string.Empty;
            PropExtendCardTitle = string.Format(SafeResource("screenshare.request.extend.title"),
                adminName, pending.DurationMinutes);

            _extNameRow.Value = adminName;
            _extNameRow.IsVisible = true;

            var adminRole = _manager.ActiveUserRole;
            _extRoleRow.Value = adminRole;
            _extRoleRow.IsVisible = !string.IsNullOrWhiteSpace(adminRole);

            _extCurrentSessionRow.Value = FormatCurrentSessionText();
            _extCurrentSessionRow.IsVisible = true;

            _extExtensionRow.Value = string.Format(SafeResource("screenshare.request.extend.extension_value"), pending.DurationMinutes);
            _extExtensionRow.IsVisible = true;

            _extRequestedAtRow.Value = pending.ReceivedAtUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
            _extRequestedAtRow.IsVisible = true;

            // The extend card never shows a reason.
            _extReasonRow.IsVisible = false;

            PopulateExtendSiteContext(_manager.ActiveSiteId);

            // As with the request card, the list is built once and its rows are refreshed in
            // place.
            if (_extendFields == null)
                PropExtendFields = new List<ApprovalFieldRow> { _extSiteRow, _extNameRow, _extRoleRow, _extCurrentSessionRow, _extExtensionRow, _extRequestedAtRow, _extReasonRow };

            // The extend deadline counts from when the request was received, not from when the
            // card is shown. A card that appears late shows fewer seconds left.
            _extendCountdownDeadlineUtc = pending.ReceivedAtUtc.AddSeconds(ScreenShareManager.EXTEND_APPROVAL_SECONDS);
            RefreshExtendCardCountdownText();
            StartExtendCountdownTimer();
        }

        private void HideExtendCard()
        {
            StopExtendCountdownTimer();
            _extendCountdownDeadlineUtc = null;
            PropExtendCardVisible = false;
        }

        /// <summary>
        /// Populates the Site row using the Active session's SiteId against the viewer's GlobalContext. Hides the row when
        /// SiteId is empty or equals the viewer's current site, the same conditional logic as PopulateRequestSiteContext.
        /// </summary>
        private void PopulateExtendSiteContext(string siteId)
        {
            var currentSiteId = PlatformServices.GlobalContext?.CurSiteId;
            if (string.IsNullOrEmpty(siteId) || string.Equals(siteId, currentSiteId, StringComparison.Ordinal))
            {
                _extSiteRow.Value = null;
                _extSiteRow.IconStr = null;
                _extSiteRow.IsVisible = false;
                return;
            }

            var ctx = PlatformServices.GlobalContext?.GetContext(siteId);
            var name = ctx?.GlobalCred?.WorkspaceName ?? ctx?.InviteData?.IdpInfo?.OrgName;
            if (string.IsNullOrEmpty(name))
            {
                _extSiteRow.Value = null;
                _extSiteRow.IconStr = null;
                _extSiteRow.IsVisible = false;
                return;
            }

            var icon = ctx?.GlobalCred?.WorkspaceIcon;
            _extSiteRow.Value = name;
            _extSiteRow.IconStr = string.IsNullOrEmpty(icon) ? null : icon;
            _extSiteRow.IsVisible = true;
        }

        private string FormatCurrentSessionText()
        {
            var sessionStart = _manager.SessionStartUtc;
            var elapsed = sessionStart.HasValue ? DateTime.UtcNow - sessionStart.Value : TimeSpan.Zero;
            // A session start in the future, from clock skew, shows 0 elapsed.
            if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
            // "elapsed / cap" when the session has a cap, otherwise elapsed only.
            var current = ScreenShareTimeFormat.Format(elapsed);
            var cap = _manager.CurrentSessionDurationMinutes;
            // A cap of 0 or less means the session has no limit, so only the elapsed time is
            // shown. For example, a 30-minute cap gives "elapsed / 30:00"-style text.
            if (cap > 0)
                return current + " / " + ScreenShareTimeFormat.Format(TimeSpan.FromMinutes(cap));
            return current;
        }

        // Extend countdown ticker

        private void StartExtendCountdownTimer()
        {
            _extendTicker.Start();
        }

        private void StopExtendCountdownTimer()
        {
            _extendTicker.Stop();
        }

        private void RefreshExtendCardCountdownText()
        {
            PropExtendAllowButtonText = ApprovalCountdownHelper.FormatAllowButtonText(
                _extendCountdownDeadlineUtc,
                SafeResource("screenshare.request.allow"),
                SafeResource("screenshare.request.allow_countdown"),
                _manager.SessionStartUtc);
        }

        /// <summary>Test hook: true while the extend-approval ticker is armed.</summary>
        internal bool IsExtendCountdownTimerArmedForTesting => _extendTicker.IsActive;

        /// <summary>Test hook: set the extend countdown deadline to seconds-from-now and refresh.</summary>
        internal void OverrideExtendCountdownForTesting(int secondsRemaining)
        {
            _extendCountdownDeadlineUtc = DateTime.UtcNow.AddSeconds(secondsRemaining);
            RefreshExtendCardCountdownText();
        }

        /// <summary>Test hook: set the pending-approval deadline to seconds-from-now and refresh.</summary>
        internal void OverridePendingCountdownForTesting(int secondsRemaining)
        {
            _pendingRequestDeadlineUtc = DateTime.UtcNow.AddSeconds(secondsRemaining);
            RefreshPendingCountdownText();
        }

        // Expired banner age ticker (1 min)

        private void StartExpiredAgeTimer()
        {
            StopExpiredAgeTimer();
            _expiredAgeTimer = new UiThreadTimer { Interval = TimeSpan.FromMinutes(1) };
            _expiredAgeTimer.Tick += (_, _) =>
            {
                UpdateBannerTitle();
            };
            _expiredAgeTimer.Start();
        }

        private void StopExpiredAgeTimer()
        {
            _expiredAgeTimer?.Stop();
            _expiredAgeTimer = null;
        }

        // Test hooks for expired age and terminal auto-hide timers
        internal bool IsExpiredAgeTimerArmedForTesting => _expiredAgeTimer?.IsEnabled == true;

        internal void FireExpiredAgeTickForTesting() => UpdateBannerTitle();

        // Terminal banner auto-hide

        private void RestartTerminalAutoHideTimer(int intervalSeconds)
        {
            StopTerminalAutoHideTimer();
            _terminalBannerAutoHideTimer = new UiThreadTimer { Interval = TimeSpan.FromSeconds(intervalSeconds) };
            _terminalBannerAutoHideTimer.Tick += (_, _) => OnTerminalAutoHideElapsed();
            _terminalBannerAutoHideTimer.Start();
        }

        private void StopTerminalAutoHideTimer()
        {
            _terminalBannerAutoHideTimer?.Stop();
            _terminalBannerAutoHideTimer = null;
        }

        private void OnTerminalAutoHideElapsed()
        {
            // The interval is read before Stop, because stopping the timer sets the field to null.
            var delayWas = (int)(_terminalBannerAutoHideTimer?.Interval.TotalSeconds ?? 0);
            StopTerminalAutoHideTimer();
            // This guard re-checks the variant. If a new request or session has already replaced
            // the banner, the expired timer does nothing.
            if (PropBannerVariant is BannerVariant.Ended or BannerVariant.Interrupted or BannerVariant.Expired)
            {
                Log.Info($"[SCREENSHARE] Auto-hiding terminal banner ({PropBannerVariant}) after {delayWas}s");
                DismissBanner();
            }
        }

        /// <summary>Test hook: fire terminal banner's auto-hide timer immediately.</summary>
        internal void FireTerminalAutoHideForTesting() => OnTerminalAutoHideElapsed();

        internal bool IsTerminalAutoHideArmedForTesting => _terminalBannerAutoHideTimer?.IsEnabled == true;

        // Session timer helpers

        private void StartSessionTimer()
        {
            RefreshSessionTimerText();
            RefreshExtendCurrentSessionRow();
            _sessionTicker.Start();
        }

        /// <summary>
        /// Live-refreshes the extend card's Current Session row while the card is visible. The session ticker
        /// calls this after RefreshSessionTimerText so both stay consistent on every tick.
        /// </summary>
        private void RefreshExtendCurrentSessionRow()
        {
            // The Current Session row is refreshed only while the extend card is open. It is
            // rebuilt in full when the card is populated.
            if (!_extendCardVisible) return;
            _extCurrentSessionRow.Value = FormatCurrentSessionText();
        }

        private void StopSessionTimer()
        {
            _sessionTicker.Stop();
            // The timer text resets so the next session starts at "0:00".
            PropTimerText = "0:00";
        }

        private void RefreshSessionTimerText()
        {
            var sessionStart = _manager.SessionStartUtc;
            if (!sessionStart.HasValue)
            {
                PropTimerText = "0:00";
                return;
            }

            var elapsed = DateTime.UtcNow - sessionStart.Value;
            if (elapsed < TimeSpan.Zero)
                elapsed = TimeSpan.Zero;

            PropTimerText = FormatElapsed(elapsed);
        }

        internal static string FormatElapsed(TimeSpan t) => ScreenShareTimeFormat.Format(t);

        /// <summary>
        /// Injects an extend request without a transport, for tests.
        /// </summary>
        internal void ForceExtendApprovalForTesting(string userName, int durationMinutes, string userRole = null)
        {
            var pending = new PendingExtendRequest(durationMinutes, DateTime.UtcNow);
            // The state is set before the session so the card sees an Active banner and a running
            // timer, as it would in a live session.
            PropSharingUserName = userName;
            PropViewState = ScreenShareViewState.Sharing;
            PropBannerVariant = BannerVariant.Active;
            _manager.SetSessionForTesting(new ScreenShareSession
            {
                SessionStartUtc = DateTime.UtcNow,
                DurationMinutes = durationMinutes,
                ExpiresAt = DateTime.UtcNow.AddMinutes(durationMinutes),
                UserName = userName,
                UserRole = userRole
            });
            StartSessionTimer();
            PopulateExtendCard(pending);
            PropExtendCardVisible = true;
        }

        /// <summary>
        /// Manually re-evaluates UI status.
        /// </summary>
        public void RefreshUIStatus()
        {
            // With no screen-share resource, every card and banner is cleared at once. Setting the
            // variant to None also stops the auto-hide and age timers.
            if (!_manager.HasScreenShareResource())
            {
                PropViewState = ScreenShareViewState.Hidden;
                PropBannerVariant = BannerVariant.None;
                return;
            }

            // Hide the request card once the manager no longer awaits approval.
            if (!_manager.IsPendingApproval && PropViewState == ScreenShareViewState.PendingRequest)
                PropViewState = ScreenShareViewState.Hidden;

            if (!_manager.IsSharing)
            {
                if (PropViewState == ScreenShareViewState.Sharing)
                    PropViewState = ScreenShareViewState.Hidden;

                // Terminal banners are left alone here. They hide on their own timer or on
                // dismiss.
                if (PropBannerVariant is BannerVariant.Starting or BannerVariant.Active)
                    PropBannerVariant = BannerVariant.None;
            }
        }

        // Cleanup

        public void Dispose()
        {
            StopSessionTimer();
            StopTerminalAutoHideTimer();
            StopExpiredAgeTimer();
            StopPendingCountdownTimer();
            // HideExtendCard stops the extend ticker. The handlers are removed afterwards because
            // the manager is a singleton and would otherwise keep this model alive.
            HideExtendCard();

            _manager.RequestStateChanged -= _onRequestStateChanged;
            _manager.SharingStateChanged -= _onSharingStateChanged;
            _manager.ExtendStateChanged -= _onExtendStateChanged;
            _manager.ControlStateChanged -= _onControlStateChangedForBanner;
        }
    }
}
