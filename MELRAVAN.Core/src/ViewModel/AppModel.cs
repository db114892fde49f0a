/*
 * Drives the tray application's top-level window flow and tray state through a lazily created
 * singleton. The constructor subscribes to credential, site and VPN/network events, then shows the
 * Welcome or main window depending on whether a credential is imported, loading it without showing
 * it under --autorun. Deep links enter through HandleCommandLine and are routed in a fixed order:
 * VPN sign-in callbacks, then the entry host gate, then invite loading, the org-domain check, IdP
 * login completion, and finally the Welcome or credential window. Most window work is marshalled
 * onto the UI thread through Dispatcher.Invoke.
 */
using System.Threading.Tasks;
using Identity.Net.Mvvm;
using MELRAVAN.Common;
using MELRAVAN.Common.Error;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.Setting;
using Identity.Net.Security;
using MELRAVAN.Common.Credential;
using System.Web;
using System.Windows;
using System.Windows.Input;

namespace MELRAVAN.ViewModel;

internal class AppModel : BaseCommand
{
    #region Private Members

    /// <summary>
    /// Guards the first construction in GetInstance, so that two threads racing there build only
    /// one AppModel.
    /// </summary>
    private static readonly object _objLock = new object();
    private static AppModel _appModel = null;
    
    private bool _isVpnActive = false;
    /// <summary>
    /// Resolved from the service locator on every access rather than cached, so each call sees
    /// whatever implementation is registered at that moment.
    /// </summary>
    public static IWindowService WindowService => ServiceLocator.Resolve<IWindowService>();

    /// <summary>
    /// Initial tooltip, and the value restored by UpdateTrayTooltip whenever there is no workspace
    /// name to append.
    /// </summary>
    private string _trayTooltip = "BrariRia Endpoint";

    #endregion Private Members

    #region Properties

    public string PropTrayTooltip
    {
        get => _trayTooltip;
        private set => SetProperty(ref _trayTooltip, value);
    }

    public bool PropIsVpnActive
    {
        get => _isVpnActive;
        private set => SetProperty(ref _isVpnActive, value);
    }

    #endregion Properties

    #region Callback

    private void OnVpnStateChanged()
    {
        Dispatcher?.Invoke(RefreshVpnTrayState);
    }

    private void OnNetworkAvailabilityChanged(bool isAvailable)
    {
        // Re-evaluate tray state — treated as down when no network
        Dispatcher?.Invoke(RefreshVpnTrayState);
    }

    /// <summary>
    /// The tray shows VPN as active only when the VPN reports connected and the network is
    /// available. A missing VPN service counts as down, and a missing network listener counts as
    /// available. For example, connected = true with network = false gives false.
    /// </summary>
    private void RefreshVpnTrayState()
    {
        var isUp = PlatformServices.Vpn?.IsUidVpnConnected ?? false;
        var isNetworkAvailable = Common.Network.NetworkListener.GetInstance()?.IsNetworkAvailable ?? true;
        PropIsVpnActive = isUp && isNetworkAvailable;
    }

    /// <summary>
    /// Adds the organisation to the tooltip only with an imported context holding two or more
    /// sites. While the current context's import is pending, the name comes from the invite's IdP
    /// OrgName, otherwise from the global credential's WorkspaceName. For example, SiteCount 2 and
    /// WorkspaceName "Ops" give "&lt;label&gt; - Ops", and an empty name falls back to the bare
    /// label.
    /// </summary>
    private void UpdateTrayTooltip()
    {
        const string trayOpenDashboard = "BrariRia Endpoint";
        var gctx = PlatformServices.GlobalContext;
        if (gctx == null || !gctx.IsImported || gctx.SiteCount <= 1)
        {
            PropTrayTooltip = trayOpenDashboard;
            return;
        }

        var glblCred = gctx.CurrentContext?.IsImportPending == true
            ? gctx.InviteData?.IdpInfo?.OrgName
            : gctx.GlobalCred?.WorkspaceName;
        PropTrayTooltip = string.IsNullOrEmpty(glblCred) ? trayOpenDashboard : $"{trayOpenDashboard} - {glblCred}";
    }

    #endregion Callback
    
    #region Constructor & Destructor

    /// <summary>
    /// Private because instances come only from GetInstance. The handlers subscribed here are never
    /// removed, which matches the singleton living for the process.
    /// </summary>
    private AppModel()
    {
        WindowService.InitMessageListener();

        var gctx = PlatformServices.GlobalContext;
        if (gctx != null)
        {
            gctx.OnCredentialRemoved += OnCredentialRemoved;
            gctx.OnCredentialChanged += UpdateTrayTooltip;
            gctx.OnSiteSwitched += UpdateTrayTooltip;
        }

        var vpn = PlatformServices.Vpn;
        if (vpn != null)
        {
            vpn.VpnStateChanged += OnVpnStateChanged;
            var network = Common.Network.NetworkListener.GetInstance();
            network.OnNetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            // Seeds PropIsVpnActive right away, because the subscribed events only fire on later
            // changes.
            RefreshVpnTrayState();
        }

        var commands = Environment.GetCommandLineArgs();
        // When launched with --autorun, the chosen window is loaded without being shown.
        var autorun = commands?.Contains("--autorun") ?? false;
        
        // With no global context or no imported credential, the user must sign in, so the main
        // window is skipped entirely.
        if (gctx == null || !gctx.IsImported)
        {
            ShowWelcomeWindowWithOrgDomain(autorun);
            return;
        }

        WindowService.ShowMainWindow(true, autorun);
    }

    /// <summary>
    /// Double-checked lazy creation: the unlocked read serves the common case, and ??= inside the
    /// lock stops a second thread that also saw null from building another instance.
    /// </summary>
    public static AppModel GetInstance()
    {
        if (_appModel != null)
        {
            return _appModel;
        }
        lock (_objLock)
        {
            _appModel ??= new AppModel();
        }

        return _appModel;
    }

    #endregion Constructor & Destructor

    #region Public Methods

    /// <summary>
    /// Uri construction inside the core throws UriFormatException on malformed input. That case is
    /// logged and reported as handled (true), so a bad link is never retried as an unrecognised
    /// command.
    /// </summary>
    public bool HandleCommandLine(string command)
    {
        try
        {
            return HandleCommandLineCore(command);
        }
        catch (UriFormatException ex)
        {
            // An unparseable deep-link is dropped instead of propagating to the caller.
            Logger.Warn($"deep link malformed, dropping: {ex.Message}", "[CREDENTIAL]");
            return true;
        }
    }

    /// <summary>
    /// Returns false only when a non-VPN link passes the host gate and has no "url=" marker. Every
    /// other path, including rejected and dropped links, returns true to mean handled.
    /// </summary>
    private bool HandleCommandLineCore(string command)
    {
        var uriDecode = HttpUtility.UrlDecode(command);

        // The VPN sign-in callback ships an {a, id, code} payload; route it
        // before the credential gates.
        if (IsVpnSessionCallback(uriDecode))
        {
            HandleVpnSessionCallback(uriDecode);
            return true;
        }

        // An untrusted host is dropped before anything downstream runs for it.
        var gate = EntryHostGate.Evaluate(uriDecode);
        if (!gate.Allowed)
        {
            HostGateLog.Reject(HostGateLog.Gate.Entry, gate.Param, gate.ReasonCode, gate.RawValue);
            return true;
        }

        var qs = HttpUtility.ParseQueryString(new Uri(uriDecode).Query);
        var deviceName = qs.Get("dn");
        var urlIndex = uriDecode.IndexOf("url=");
        if (urlIndex == -1)
            return false;

        var url = uriDecode.Substring(urlIndex + 4);
        HttpUtility.ParseQueryString(new Uri(url).Query);

        // Load the invite first so the org check below can read it.
        var importContext = PlatformServices.ImportContext;
        importContext?.LoadInviteData(url, deviceName);

        // Runs after LoadInviteData because it reads InviteData.OrgDomain and IsCredentialV3 from
        // the import context that call fills.
        if (!PassesUrlOrgCheck(uriDecode))
        {
            return true;
        }

        if (IsIdpLoginSuccess(uriDecode) && importContext?.IdpInfo != null)
        {
            ImportIdpLoginedContext();
            return true;
        }

        // A v3 invite goes to the Welcome window instead of the verification-code credential
        // window.
        if (importContext?.InviteData?.IsCredentialV3 == true)
        {
            WindowService.ShowWelcomeWindow(false, true, null, false);
            return true;
        }

        // needCode is true when the invite carries no VerifyCode, so the user must type one.
        WindowService.ShowCredentialWindow(
            string.IsNullOrEmpty(importContext?.InviteData?.VerifyCode),
            OnVerifyCancel);
        return true;
    }

    /// <summary>
    /// Gate the invite deep-link's org against the enforced Config org.
    /// Returns <c>true</c> when the import may proceed, <c>false</c> after
    /// resetting the import context and surfacing
    /// <see cref="CredentialErrorType.WrongOrganization"/>.
    /// </summary>
    private bool PassesUrlOrgCheck(string uriDecode)
    {
        var importContext = PlatformServices.ImportContext;
        if (EvaluateUrlOrgCheck(
                uriDecode,
                importContext?.InviteData?.OrgDomain,
                importContext?.InviteData?.IsCredentialV3 == true,
                Config.IsEnforced(ConfigOptions.OrgDomain),
                Config.Get(ConfigOptions.OrgDomain)))
        {
            return true;
        }
        PlatformServices.ImportContext?.Reset();
        ShowCredentialError(CredentialErrorType.WrongOrganization);
        return false;
    }

    /// <summary>
    /// Pure decision helper behind <see cref="PassesUrlOrgCheck"/>, separated
    /// from <see cref="PlatformServices"/> + <see cref="Config"/> statics so
    /// it can be driven without the full context plumbing.
    /// </summary>
    internal static bool EvaluateUrlOrgCheck(
        string uriDecode,
        string inviteOrgDomain,
        bool inviteIsCredentialV3,
        bool isEnforced,
        string rawEnforced)
    {
        // IdP callbacks bypass the URL org check. HandleCommandLineCore instead sends them to
        // ImportIdpLoginedContext when IdpInfo is loaded.
        if (IsIdpLoginSuccess(uriDecode))
        {
            OrgDomainEnforcement.LogUrlCheckSkippedForIdpCallback();
            return true;
        }

        // v3 invite without an `org` on the URL: defer the URL check.
        var inviteOrgPresent = !string.IsNullOrWhiteSpace(inviteOrgDomain);
        // Deferral applies only when enforcement is active, the invite has no org domain and it is
        // a v3 invite. For example, isEnforced with an org set, an empty inviteOrgDomain and v3
        // returns true here without comparing anything.
        if (OrgDomainEnforcement.IsActiveCore(isEnforced, rawEnforced, out _) && !inviteOrgPresent && inviteIsCredentialV3)
        {
            OrgDomainEnforcement.LogUrlCheckDeferredForIlinkV3();
            return true;
        }

        var result = OrgDomainEnforcement.CheckUrlOrgDomainCore(
            inviteOrgPresent ? inviteOrgDomain : null,
            isEnforced,
            rawEnforced);
        // Only Match or NotEnforced lets the import proceed. Any other result makes
        // PassesUrlOrgCheck reset the import context and show WrongOrganization.
        return result == OrgDomainEnforcement.Result.Match
            || result == OrgDomainEnforcement.Result.NotEnforced;
    }

    private static bool IsIdpLoginSuccess(string url)
    {
        // A plain prefix test on the decoded link. Query contents are not examined here.
        return url.StartsWith("identity-standard://identity-standard/idp");
    }

    /// <summary>
    /// Recognize a deep-link callback for the VPN sign-in handoff, either
    /// directly or nested behind a <c>url=</c> parameter.
    /// </summary>
    internal static bool IsVpnSessionCallback(string url)
    {
        return ExtractVpnSessionUrl(url) != null;
    }

    internal static string ExtractVpnSessionUrl(string url)
    {
        if (url == null)
            return null;

        if (url.StartsWith("identity-standard://identity-standard/vpn-session", StringComparison.Ordinal))
            return url;

        var index = url.IndexOf("url=", StringComparison.Ordinal);
        if (index == -1)
            return null;

        var inner = url.Substring(index + 4);
        if (!inner.StartsWith("identity-standard://identity-standard/vpn-session", StringComparison.Ordinal))
            return null;

        return inner;
    }

    /// <summary>
    /// Carries the parsed host, id and code whatever the gate outcome, so rejected callbacks can
    /// still be logged with their host.
    /// </summary>
    internal readonly struct VpnSessionCallbackDecision
    {
        public VpnSessionGate Gate { get; }
        public string Host { get; }
        public string Id { get; }
        public string Code { get; }

        public VpnSessionCallbackDecision(VpnSessionGate gate, string host, string id, string code)
        {
            Gate = gate;
            Host = host;
            Id = id;
            Code = code;
        }
    }

    internal enum VpnSessionGate
    {
        HostRejected,
        MissingId,
        MissingCode,
        Accepted,
    }

    /// <summary>
    /// Reached only after IsVpnSessionCallback succeeded, so ExtractVpnSessionUrl is non-null here
    /// and the ?? fallback is not expected to apply.
    /// </summary>
    private void HandleVpnSessionCallback(string uriDecode)
    {
        var decision = EvaluateVpnSessionCallback(
            ExtractVpnSessionUrl(uriDecode) ?? uriDecode,
            host => HostGuard.ShouldReject(HostGateLog.Gate.Replay, VpnSessionHostParam, host));

        // The host is desensitised for log lines only. The dispatcher below still receives
        // decision.Host unchanged.
        var host = Desensitizer.GetDesenValue(decision.Host, false);

        switch (decision.Gate)
        {
            case VpnSessionGate.HostRejected:
                Logger.Warn($"vpn-session deep-link host-rejected a={host}", "[VPN]");
                return;
            case VpnSessionGate.MissingId:
                Logger.Warn($"vpn-session deep-link missing-id a={host}", "[VPN]");
                return;
            case VpnSessionGate.MissingCode:
                Logger.Warn($"vpn-session deep-link missing-code a={host}", "[VPN]");
                return;
        }

        Logger.Info($"vpn-session deep-link accepted a={host}", "[VPN]");

        // Focus the main window before handing the callback to the dispatcher.
        FocusMainWindow(null);

        // If no VpnSessionDispatcher is registered, an accepted callback is logged and the window
        // is focused, but nothing else happens.
        PlatformServices.VpnSessionDispatcher?.HandleSsoCallback(decision.Host, decision.Id, decision.Code);
    }

    /// <summary>
    /// Checks run in the order host, id, code, and the first failure wins. Absent parameters become
    /// empty strings, so the host predicate never sees null. For example, "?a=h&amp;id=5" with h
    /// allowed gives MissingCode.
    /// </summary>
    internal static VpnSessionCallbackDecision EvaluateVpnSessionCallback(string uriDecode, Func<string, bool> shouldRejectHost)
    {
        var query = HttpUtility.ParseQueryString(new Uri(uriDecode).Query);
        var host = query.Get("a") ?? string.Empty;
        var id = query.Get("id") ?? string.Empty;
        var code = query.Get("code") ?? string.Empty;

        // Host gate before any other check.
        if (shouldRejectHost(host))
            return new VpnSessionCallbackDecision(VpnSessionGate.HostRejected, host, id, code);
        if (string.IsNullOrEmpty(id))
            return new VpnSessionCallbackDecision(VpnSessionGate.MissingId, host, id, code);
        if (string.IsNullOrEmpty(code))
            return new VpnSessionCallbackDecision(VpnSessionGate.MissingCode, host, id, code);
        return new VpnSessionCallbackDecision(VpnSessionGate.Accepted, host, id, code);
    }

    /// <summary>
    /// The query parameter the host value comes from, passed to HostGuard alongside that value.
    /// </summary>
    private const string VpnSessionHostParam = "a";

    /// <summary>
    /// Used as the cancel or dismiss callback for the credential and error windows. It discards the
    /// pending import, then returns to the main flow if a credential exists, or to the Welcome
    /// window otherwise.
    /// </summary>
    public void OnVerifyCancel()
    {
        PlatformServices.ImportContext?.Reset();
        if (PlatformServices.GlobalContext?.IsImported == true)
            Dispatcher.Invoke(() => WindowService.CloseCredentialWindow());
        else
            ShowWelcomeWindowWithOrgDomain();
    }

    public void OnImportSuccess()
    {
        Logger.Info("on import success...", "[CREDENTIAL]");
        // The main window is shown before the Welcome and credential windows close.
        Dispatcher.Invoke(() =>
        {
            WindowService.ShowMainWindow(true, false);
            WindowService.CloseWelcomeWindow();
            WindowService.CloseCredentialWindow();
        });
    }

    /// <summary>
    /// Subscribed to OnCredentialRemoved in the constructor.
    /// </summary>
    public void OnCredentialRemoved()
    {
        // Another context may still be active; keep the main window then.
        if (PlatformServices.GlobalContext?.IsImported == true)
            return;

        Dispatcher.Invoke(() =>
        {
            WindowService.HideMainWindow();
            ShowWelcomeWindowWithOrgDomain();
        });
    }

    /// <summary>
    /// Open the Welcome window, pre-fill the org field from Config.OrgDomain,
    /// and lock the field when Config.OrgDomain is enforced.
    /// </summary>
    /// <param name="skipShow">
    /// When <c>true</c>, the Welcome window is loaded but stays hidden.
    /// </param>
    public void ShowWelcomeWindowWithOrgDomain(bool skipShow = false)
    {
        // The configured org is trimmed, so a whitespace-only value counts as absent and never
        // locks the field.
        var operation = Config.Get(ConfigOptions.OrgDomain)?.Trim();
        var hasOrgDomain = !string.IsNullOrEmpty(operation);
        var locksOperation = hasOrgDomain
                             && Config.IsEnforced(ConfigOptions.OrgDomain);
        WindowService.ShowWelcomeWindow(
            skipShow,
            locksOperation,
            hasOrgDomain ? operation : null,
            locksOperation);
    }

    /// <summary>
    /// Acts as a toggle when signed in: a visible main window is hidden, otherwise the appropriate
    /// window is shown.
    /// </summary>
    public void ShowUp(bool autoLocation)
    {
        Dispatcher.Invoke(() =>
        {
            if (PlatformServices.GlobalContext?.IsImported == true && WindowService.IsMainWindowVisible)
            {
                WindowService.HideMainWindow();
                return;
            }

            ShowWindowCore(autoLocation);
        });
    }

    // Brings the main window forward and, when a site id is given, navigates to it.
    public void FocusMainWindow(string siteId = null)
    {
        // Unlike ShowUp this never hides, so a callback always ends with the window in front.
        Dispatcher.Invoke(() =>
        {
            ShowWindowCore(true);
            if (!string.IsNullOrEmpty(siteId))
            {
                WindowService.NavigateMainWindowToSite(siteId);
            }
        });
    }

    /// <summary>
    /// Connects immediately if the target site is already current. Otherwise it waits for the
    /// switch through a SiteSwitchAwaiter, which resolves to Completed, SwitchedAway or TimedOut.
    /// The 10-second timer feeds TimedOut, and both event handlers are removed once an outcome
    /// arrives, so they do not outlive one call.
    /// </summary>
    public void TriggerVpnAutoConnectAfterSignIn(string siteId)
    {
        if (string.IsNullOrEmpty(siteId)) return;
        var gctx = PlatformServices.GlobalContext;
        if (gctx == null)
        {
            Logger.Warn($"TriggerVpnAutoConnectAfterSignIn no-global-context site={Desensitizer.GetDesenValue(siteId, false)}", "[VPN]");
            return;
        }

        if (string.Equals(gctx.CurSiteId, siteId, StringComparison.Ordinal))
        {
            DispatchVpnConnect(siteId);
            return;
        }

        var awaiter = new SiteSwitchAwaiter(siteId);
        Action<string> refreshHandler = awaiter.HandleRefreshCompleted;
        // Reads CurSiteId when the event fires, not when the handler is created, so the awaiter
        // can tell whether the switch landed on another site.
        Action switchHandler = () => awaiter.HandleSwitched(gctx.CurSiteId);
        gctx.OnSiteSwitchCompleted += refreshHandler;
        gctx.OnSiteSwitched += switchHandler;

        _ = Task.Delay(TimeSpan.FromSeconds(10)).ContinueWith(_ => awaiter.HandleTimedOut(), TaskScheduler.Default);

        // Runs on the thread pool, which is why DispatchVpnConnect marshals to the UI thread
        // itself.
        awaiter.OutcomeTask.ContinueWith(task =>
        {
            gctx.OnSiteSwitchCompleted -= refreshHandler;
            gctx.OnSiteSwitched -= switchHandler;
            switch (task.Result)
            {
                case SiteSwitchAwaiter.Outcome.Completed:
                    DispatchVpnConnect(siteId);
                    break;
                case SiteSwitchAwaiter.Outcome.SwitchedAway:
                    Logger.Info($"TriggerVpnAutoConnectAfterSignIn site={Desensitizer.GetDesenValue(siteId, false)} aborted-user-switched-away current={Desensitizer.GetDesenValue(gctx.CurSiteId, false)}", "[VPN]");
                    break;
                case SiteSwitchAwaiter.Outcome.TimedOut:
                    Logger.Warn($"TriggerVpnAutoConnectAfterSignIn site={Desensitizer.GetDesenValue(siteId, false)} site-switch-timeout-aborting current={Desensitizer.GetDesenValue(gctx.CurSiteId, false)}", "[VPN]");
                    break;
            }
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Exceptions from the UI-thread call are logged rather than rethrown, because callers include
    /// a thread-pool continuation with nobody to observe them.
    /// </summary>
    private void DispatchVpnConnect(string siteId)
    {
        try
        {
            Dispatcher.Invoke(() =>
            {
                if (!WindowService.TryAutoConnectVpnFromToast(siteId))
                {
                    Logger.Warn($"TriggerVpnAutoConnectAfterSignIn site={Desensitizer.GetDesenValue(siteId, false)} no-vpn-model", "[VPN]");
                }
            });
        }
        catch (Exception ex)
        {
            Logger.Error($"TriggerVpnAutoConnectAfterSignIn site={Desensitizer.GetDesenValue(siteId, false)} threw", ex, "[VPN]");
        }
    }

    /// <summary>
    /// When not signed in, an existing credential window is reactivated in preference to opening
    /// Welcome, so an in-progress verification is not lost.
    /// </summary>
    private void ShowWindowCore(bool autoLocation)
    {
        if (PlatformServices.GlobalContext?.IsImported == true)
        {
            WindowService.ShowMainWindow(autoLocation, false);
        }
        else if (!WindowService.TryReactivateCredentialWindow())
        {
            ShowWelcomeWindowWithOrgDomain();
        }
    }

    public void ShowCredentialWindow(bool needCode)
    {
        WindowService.ShowCredentialWindow(needCode, OnVerifyCancel);
    }

    /// <summary>
    /// Closes both sign-in windows before showing the error, and passes OnVerifyCancel so
    /// dismissing the error resets the import context.
    /// </summary>
    public void ShowCredentialError(CredentialErrorType errorType)
    {
        Dispatcher?.Invoke(() =>
        {
            WindowService.CloseWelcomeWindow();
            WindowService.CloseCredentialWindow();
            WindowService.ShowCredentialErrorWindow((int)errorType, OnVerifyCancel);
        });
    }

    public void HideStdWindow()
    {
        WindowService.HideMainWindow();
    }

    /// <summary>
    /// Runs on the caller's thread without Dispatcher.Invoke, unlike OnImportSuccess.
    /// </summary>
    public void ImportIdpLoginedContext()
    {
        CredentialManager.GetInstance().AddNewCredential();
        WindowService.ShowMainWindow(true, false);
        WindowService.CloseWelcomeWindow();
        WindowService.CloseCredentialWindow();
    }

    #endregion Public Methods

    #region Commands

    /// <summary>
    /// Each read of the property builds a new RelayCommand, gated by the base class CanExecute.
    /// </summary>
    public ICommand CmdShowUp => new RelayCommand(() =>
    {
        ShowUp(false);
    }, CanExecute);
    #endregion Commands
}
