using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Input;
using Identity.Net;
using Identity.Net.Mvvm;
using MELRAVAN.Common.ScreenShare;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.Context;

namespace MELRAVAN.ViewModel;

/// <summary>
/// ViewModel for the remote mouse/keyboard control approval card.
///
/// <list type="bullet">
///   <item><description>Title formats with the requesting admin's display
///   name.</description></item>
///   <item><description>The Allow button shows a countdown to the approval
///   deadline, refreshed every second while the request is pending.</description></item>
///   <item><description>The Site row is hidden when the request targets the
///   currently-active site.</description></item>
/// </list>
///
/// Approval semantics:
/// <list type="bullet">
///   <item><description><b>Approve</b> — accept the remote control session.</description></item>
///   <item><description><b>Decline</b> — reject the pending request.</description></item>
/// </list>
/// </summary>
internal class ControlRequestBoxModel : BaseCommand, IDisposable
{
    /// <summary>
    /// Shares the screen-share logger so approval-card messages appear with the rest of the
    /// screen-share log.
    /// </summary>
    private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("screen-share", "screen-share");

    private readonly ScreenShareManager _manager;
    /// <summary>
    /// Handler kept in a field so Dispose can unsubscribe the same delegate instance.
    /// </summary>
    private readonly EventHandler _onControlStateChanged;
    private readonly ClockSubscription _ticker;

    // Deadline of the pending control request; re-rendered each second while
    // the request is pending.
    private DateTime? _pendingDeadlineUtc;

    public ControlRequestBoxModel()
    {
        _manager = ScreenShareManager.GetInstance();
        _ticker = new ClockSubscription(OnTick);

        CmdApproveControl = new RelayCommand(() => _manager.AllowCurrentControlRequest(), true);
        CmdDeclineControl = new RelayCommand(() => _manager.DeclineCurrentControlRequest(), true);

        // Manager events can arrive off the UI thread; changes are marshalled through Dispatch.
        _onControlStateChanged = (s, e) => Dispatch(HandleControlStateChanged);
        _manager.ControlStateChanged += _onControlStateChanged;

        // Seed the button text with the actionable label; the countdown
        // appends in HandleControlStateChanged / the per-second tick.
        PropAllowButtonText = SafeResource("screenshare.request.control.allow");
    }

    #region Properties

    public bool PropFeatureEnabled => Product.FeatureControl.EnableScreenShare;

    private bool _controlCardVisible;
    public bool PropControlCardVisible
    {
        get => _controlCardVisible;
        private set => SetProperty(ref _controlCardVisible, value);
    }

    private string _propUserName;
    /// <summary>
    /// Display name of the admin requesting control. Bound into the
    /// header title via <see cref="PropRequestTitle"/>.
    /// </summary>
    public string PropUserName
    {
        get => _propUserName;
        private set
        {
            if (SetProperty(ref _propUserName, value))
            {
                PropRequestTitle = string.Format(SafeResource("screenshare.request.control.title"), value);
            }
        }
    }

    private string _propRequestTitle;
    /// <summary>
    /// Composed header string with the admin's name substituted in.
    /// Recomposed in the <see cref="PropUserName"/> setter.
    /// </summary>
    public string PropRequestTitle
    {
        get => _propRequestTitle;
        private set => SetProperty(ref _propRequestTitle, value);
    }

    private string _propAllowButtonText;
    /// <summary>
    /// Approve button content. Either the static
    /// <c>screenshare.request.control.allow</c> label or, when a deadline is
    /// active, the localized countdown frame.
    /// </summary>
    public string PropAllowButtonText
    {
        get => _propAllowButtonText;
        private set => SetProperty(ref _propAllowButtonText, value);
    }

    private IReadOnlyList<ApprovalFieldRow> _fields;
    public IReadOnlyList<ApprovalFieldRow> PropFields
    {
        get => _fields;
        private set => SetProperty(ref _fields, value);
    }

    public ICommand CmdApproveControl { get; }
    public ICommand CmdDeclineControl { get; }
    #endregion

    #region Internal state — computed on each ControlStateChanged

    // Fixed row instances updated in-place on each control-state change.
    private readonly ApprovalFieldRow _siteRow = new ApprovalFieldRow { IsVisible = false };
    private readonly ApprovalFieldRow _nameRow = new ApprovalFieldRow();
    private readonly ApprovalFieldRow _roleRow = new ApprovalFieldRow { IsVisible = false };
    private readonly ApprovalFieldRow _currentSessionRow = new ApprovalFieldRow();
    private readonly ApprovalFieldRow _sharedWindowRow = new ApprovalFieldRow();
    private readonly ApprovalFieldRow _requestedAtRow = new ApprovalFieldRow();
    private readonly ApprovalFieldRow _reasonRow = new ApprovalFieldRow { IsVisible = false };

    private void HandleControlStateChanged()
    {
        if (_manager.IsPendingControlApproval)
        {
            PopulateFields();
            // Arm the per-second countdown refresh against the approval window.
            var req = _manager.PendingControlRequest;
            // The deadline counts from when the request was received, so a late-opened card shows
            // the time actually left. Example: received 12:00:00 with a 30 s window gives a
            // 12:00:30 deadline; with no request object it counts from now.
            _pendingDeadlineUtc = req != null
                ? req.ReceivedAtUtc.AddSeconds(ScreenShareManager.CONTROL_APPROVAL_SECONDS)
                : DateTime.UtcNow.AddSeconds(ScreenShareManager.CONTROL_APPROVAL_SECONDS);
            RefreshCountdownText();
            StartCountdownTimer();
            PropControlCardVisible = true;
        }
        else
        {
            StopCountdownTimer();
            _pendingDeadlineUtc = null;
            // Reset to the actionable label so the next card open starts
            // from a clean state.
            PropAllowButtonText = SafeResource("screenshare.request.control.allow");
            PropControlCardVisible = false;
        }
    }

    private void PopulateFields()
    {
        _siteRow.Label = SafeResource("screenshare.request.site");
        _nameRow.Label = SafeResource("screenshare.request.admin_name");
        _roleRow.Label = SafeResource("screenshare.request.admin_role");
        _currentSessionRow.Label = SafeResource("screenshare.request.control.current_session");
        _sharedWindowRow.Label = SafeResource("screenshare.request.control.shared_window");
        _requestedAtRow.Label = SafeResource("screenshare.request.requested_at");
        _reasonRow.Label = SafeResource("screenshare.request.reason");

        var name = _manager.ActiveUserName ?? string.Empty;
        PropUserName = name;
        _nameRow.Value = name;
        _nameRow.IsVisible = true;

        var role = _manager.ActiveUserRole;
        _roleRow.Value = role;
        // The role row is hidden for null, empty or whitespace-only roles.
        _roleRow.IsVisible = role != null && !string.IsNullOrWhiteSpace(role);

        _currentSessionRow.Value = FormatCurrentSessionText();
        _currentSessionRow.IsVisible = true;

        var sharedWindowTitle = _manager.ActiveCaptureSourceTitle;
        _sharedWindowRow.Value = sharedWindowTitle;
        _sharedWindowRow.IsVisible = !string.IsNullOrEmpty(sharedWindowTitle);

        // LocalTime so the card agrees with the "Current session" timer.
        var req = _manager.PendingControlRequest;
        // "g" gives the culture's short date and short time, with no seconds.
        _requestedAtRow.Value = (req?.ReceivedAtUtc ?? DateTime.UtcNow).ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
        _requestedAtRow.IsVisible = true;
        
        // A control request carries no free-text reason.
        _reasonRow.IsVisible = false;

        // Populate Site row from the active session's site.
        PopulateSiteRow(_manager.ActiveSiteId);

        // Initialise the Property-exposed list ONCE; subsequent calls mutate rows in-place.
        if (_fields == null)
        {
            PropFields = new List<ApprovalFieldRow>
            {
                _siteRow, _nameRow, _roleRow, _currentSessionRow,
                _sharedWindowRow, _requestedAtRow, _reasonRow
            };
        }
    }

    private void PopulateSiteRow(string siteId)
    {
        // Hidden when no site is given or when it is the current site, since the user is already
        // working in that context.
        if (string.IsNullOrEmpty(siteId)
            || string.Equals(siteId, PlatformServices.GlobalContext?.CurSiteId, StringComparison.Ordinal))
        {
            _siteRow.IsVisible = false;
            return;
        }

        var ctx = PlatformServices.GlobalContext?.GetContext(siteId);
        // The workspace name is preferred, with the invite's IdP org name as the fallback for
        // contexts not yet imported.
        var orgName = ctx?.GlobalCred?.WorkspaceName ?? ctx?.InviteData?.IdpInfo?.OrgName;
        if (string.IsNullOrEmpty(orgName))
        {
            _siteRow.IsVisible = false;
            return;
        }

        var icon = ctx?.GlobalCred?.WorkspaceIcon;
        _siteRow.Value = orgName;
        _siteRow.IconStr = string.IsNullOrEmpty(icon) ? null : icon;
        _siteRow.IsVisible = true;
    }

    private string FormatCurrentSessionText()
    {
        var start = _manager.SessionStartUtc;
        var elapsed = start.HasValue ? DateTime.UtcNow - start.Value : TimeSpan.Zero;
        // A start time ahead of the clock is shown as zero rather than as a negative duration.
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        var elapsedText = ScreenShareTimeFormat.Format(elapsed);

        var max = _manager.CurrentSessionDurationMinutes;
        // A maximum of zero or less means no limit, and only the elapsed time is shown. Example: 5
        // min elapsed with a 60 min limit shows both values separated by " / ".
        if (max <= 0) return elapsedText;

        var maxText = ScreenShareTimeFormat.Format(TimeSpan.FromMinutes(max));
        return $"{elapsedText} / {maxText}";
    }

    private void StartCountdownTimer()
    {
        _ticker.Start();
    }

    /// <summary>
    /// Each tick refreshes both the countdown and the elapsed session time, so the two stay in
    /// step.
    /// </summary>
    private void OnTick()
    {
        RefreshCountdownText();
        RefreshCurrentSessionRow();
    }

    private void RefreshCurrentSessionRow()
    {
        _currentSessionRow.Value = FormatCurrentSessionText();
    }

    private void StopCountdownTimer()
    {
        _ticker.Stop();
    }

    /// <summary>
    /// Recompute the Allow button text from <see cref="_pendingDeadlineUtc"/>
    /// using the static label and the
    /// <c>screenshare.request.control.allow_countdown</c> frame.
    /// </summary>
    private void RefreshCountdownText()
    {
        PropAllowButtonText = ApprovalCountdownHelper.FormatAllowButtonText(
            _pendingDeadlineUtc,
            SafeResource("screenshare.request.control.allow"),
            SafeResource("screenshare.request.control.allow_countdown"),
            _manager.SessionStartUtc);
    }

    /// <summary>
    /// Test introspection on the per-second countdown refresh state.
    /// </summary>
    internal bool IsCountdownTimerArmedForTesting => _ticker.IsActive;

    /// <summary>
    /// Test seam: override the deadline so the next <see cref="RefreshCountdownText"/>
    /// call renders a specific count without waiting a real second.
    /// </summary>
    internal void OverrideCountdownForTesting(int secondsRemaining)
    {
        _pendingDeadlineUtc = DateTime.UtcNow.AddSeconds(secondsRemaining);
        RefreshCountdownText();
    }

    #endregion

    #region Helpers

    private void Dispatch(Action mutate)
    {
        var disp = Dispatcher;
        // Without a dispatcher the change runs immediately on the calling thread.
        if (disp == null) { mutate(); return; }
        _ = disp.InvokeAsync(() => { mutate(); return Task.CompletedTask; })
            .ContinueWith(
                t => Log.Warn("[SCREENSHARE] ControlRequestBoxModel.Dispatch mutate() failed: " + t.Exception?.InnerException?.Message),
                TaskContinuationOptions.OnlyOnFaulted);
    }

    private static string SafeResource(string key)
        => Resource.GetString(key) ?? key;

    #endregion

    #region IDisposable

    public void Dispose()
    {
        // Stops the ticker before unsubscribing so no tick runs against a card that is being torn
        // down.
        StopCountdownTimer();
        _manager.ControlStateChanged -= _onControlStateChanged;
    }

    #endregion
}
