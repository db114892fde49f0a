/*
 * Drives the welcome window's organization sign-in. A domain typed by the user, a domain stored in
 * the registry, or an invite with OA is resolved through IdpLoginManager, checked against the org
 * enforcement service, and then routed by the first provider's protocol: delegated providers
 * switch to a password page whose CmdSignIn calls AdLogin, and SAML providers open the provider
 * URL and hide the window. An invite without OA is resolved by host and imported as a logged-in
 * context instead. Bindable Prop properties hold input, error and button-color state. Failures end
 * in ShowIdpError unless a path reports itself handled or user-cancelled.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using MELRAVAN.Common;
using MELRAVAN.Common.Error;
using MELRAVAN.Common.Json;
using MELRAVAN.Common.Platform;
using MELRAVAN.Feature.IdpLogin;
using Identity.Net;
using Identity.Net.Json;
using Identity.Net.Mvvm;
using Identity.Net.Utils;

namespace MELRAVAN.ViewModel
{
    internal class WelcomeWindowModel : BaseCommand
    {
        /// <summary>
        /// Accepts one label of 1 to 63 letters, digits or inner hyphens, optionally followed by
        /// the .ui.com suffix. For example, acme and acme.ui.com match, while -acme, acme- and
        /// acme.example.com do not.
        /// </summary>
        internal const string DomainPattern = @"^(?:[a-zA-Z0-9](?:[a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])?(?:\.ui\.com)?)$";

        private IdpLoginManager _idpMgr = IdpLoginManager.Instance;

        /// <summary>
        /// Replaced by ResetProperties. HandleRequestOrgInfo checks it before choosing a login
        /// method, and the SAML path passes it on, so a cancellation surfaces as
        /// OperationCanceledException.
        /// </summary>
        public CancellationTokenSource CancelToken { get; set; } = new CancellationTokenSource();

        public Action OnHideWindow { get; set; }
        public Action OnSwitchAdLoginPage { get; set; }
        public Action OnSwitchCodeLoginPage { get; set; }
        public Action OnFocusDomainInput { get; set; }
        public string RegistryOrgDomain { get; set; }
        public bool IsRegistryOrgDomainEnforced { get; set; }
        public bool HasPendingError { get; set; }

        private bool _showOrganization = false;
        public bool PropShowOrganization
        {
            get => _showOrganization;
            set => SetProperty(ref _showOrganization, value);
        }

        public bool PropHasImported => PlatformServices.GlobalContext?.IsImported ?? false;

        private bool _domainError = false;
        public bool PropDomainError
        {
            get => _domainError;
            set => SetProperty(ref _domainError, value);
        }

        private CredentialErrorType _errorType = CredentialErrorType.InvalidDomain;
        public CredentialErrorType PropIdpErrorType
        {
            get => _errorType;
            set => SetProperty(ref _errorType, value);
        }

        private string _idpLoginErrorMsg = Resource.GetString("error.idp.domain_error");
        public string PropIdpLoginErrorMsg
        {
            get => _idpLoginErrorMsg;
            set => SetProperty(ref _idpLoginErrorMsg, value);
        }

        private bool _domainReuqesting = false;
        public bool PropDomainRequesting
        {
            get => _domainReuqesting;
            set
            {
                SetProperty(ref _domainReuqesting, value);
                // PropDomainReadOnly is computed from this flag, so it is announced by name right
                // after the change.
                SetProperty(nameof(PropDomainReadOnly));

                PropDomainButtonColor = value ? "#99C5FF" : "#006FFF";
            }
        }

        /// <summary>
        /// True while a request runs or when a registry domain is enforced, so an enforced domain
        /// cannot be edited.
        /// </summary>
        public bool PropDomainReadOnly => PropDomainRequesting || IsRegistryOrgDomainEnforced;

        private string _domain;
        public string PropDomain
        {
            get => _domain;
            set => SetProperty(ref _domain, value);
        }

        private bool _domainEmpty = true;
        public bool PropDomainEmpty
        {
            get => _domainEmpty;
            set
            {
                SetProperty(ref _domainEmpty, value);

                PropDomainButtonColor = value ? "#99C5FF" : "#006FFF";
            }
        }

        private string _bgColor = "#99C5FF";
        public string PropDomainButtonColor
        {
            get => _bgColor;
            set => SetProperty(ref _bgColor, value);
        }

        private bool _signing = false;
        public bool PropSigning
        {
            get => _signing;
            set
            {
                SetProperty(ref _signing, value);
                PropSignInButtonColor = value ? "#99C5FF" : "#006FFF";
            }
        }

        private bool _usernameEmpty = true;
        public bool PropUsernameEmpty
        {
            get => _usernameEmpty;
            set
            {
                SetProperty(ref _usernameEmpty, value);
                // The Sign In color is #006FFF only when username and password are both non-empty;
                // the PropPasswordEmpty setter mirrors this rule.
                PropSignInButtonColor = value || PropPasswordEmpty ? "#99C5FF" : "#006FFF";
            }
        }

        private bool _passwordEmpty = true;
        public bool PropPasswordEmpty
        {
            get => _passwordEmpty;
            set
            {
                SetProperty(ref _passwordEmpty, value);
                PropSignInButtonColor = value || PropUsernameEmpty ? "#99C5FF" : "#006FFF";
            }
        }

        private bool _accountError = false;
        public bool PropAccountError
        {
            get => _accountError;
            set => SetProperty(ref _accountError, value);
        }

        private CredentialErrorType _loginErrorType = CredentialErrorType.UcsAccountNotExist;
        public CredentialErrorType PropLoginErrorType
        {
            get => _loginErrorType;
            set => SetProperty(ref _loginErrorType, value);
        }

        private string _username;
        public string PropUsername
        {
            get => _username;
            set
            {
                PropUsernameEmpty = value.IsEmpty();
                SetProperty(ref _username, value);
            }
        }

        private string _password;
        public string PropPassword
        {
            get => _password;
            set
            {
                PropPasswordEmpty = value.IsEmpty();
                SetProperty(ref _password, value);
            }
        }


        private string _buttonSignInColor = "#99C5FF";
        public string PropSignInButtonColor
        {
            get => _buttonSignInColor;
            set => SetProperty(ref _buttonSignInColor, value);
        }

        private OrgInfoData _orgInfo;
        public OrgInfoData PropOrgInfo
        {
            get => _orgInfo;
            set => SetProperty(ref _orgInfo, value);
        }

        private bool _orgInfoFetched = false;
        public bool PropOrgInfoFetched
        {
            get => _orgInfoFetched;
            set => SetProperty(ref _orgInfoFetched, value);
        }

        /// <summary>
        /// True when the downloaded icon url is non-empty and equals the icon url of the given org.
        /// </summary>
        internal static bool IsOrgIconUrlMatch(OrgInfoData orgInfo, string downloadedUrl)
        {
            // Ordinal comparison, so URLs that differ only in case do not match; a null org never
            // matches a non-empty URL.
            return !string.IsNullOrEmpty(downloadedUrl)
                && string.Equals(orgInfo?.OrgIcon, downloadedUrl, StringComparison.Ordinal);
        }

        /// <summary>
        /// Re-raises <see cref="PropOrgInfo"/> on the UI thread once a downloaded icon is in place,
        /// but only when the icon belongs to the org currently shown; icons of other orgs are ignored.
        /// </summary>
        internal void OnOrgIconDownloaded(string url)
        {
            if (!IsOrgIconUrlMatch(PropOrgInfo, url))
            {
                return;
            }

            Dispatcher?.Invoke(() =>
            {
                SetProperty(nameof(PropOrgInfo));
            });
        }

        /// <summary>
        /// Returns the form to its start state. A registry domain, when set, is prefilled and marks
        /// the domain box as non-empty.
        /// </summary>
        public void ResetProperties()
        {
            if (!RegistryOrgDomain.IsEmpty())
            {
                PropDomain = RegistryOrgDomain;
                PropDomainEmpty = false;
            }
            else
            {
                PropDomain = null;
                PropDomainEmpty = true;
            }
            PropDomainError = false;

            PropUsernameEmpty = true;
            PropPasswordEmpty = true;
            PropAccountError = false;
            PropOrgInfoFetched = false;
            // A fresh source keeps a cancellation requested on the previous one from carrying into
            // the next attempt.
            CancelToken = new CancellationTokenSource();
        }

        private bool IsValidDomain(ref string domain)
        {
            // A blank or mismatching domain sets the domain error and its message here, without
            // calling the login manager.
            if (domain.IsBlank() || !Regex.IsMatch(domain, DomainPattern))
            {
                PropDomainError = true;
                PropIdpErrorType = CredentialErrorType.InvalidDomain;
                PropIdpLoginErrorMsg = ErrorHandler.GetErrorTipMessage(PropIdpErrorType).Item2;

                return false;
            }
            return true;
        }

        /// <summary>
        /// Each getter builds a new RelayCommand. These hover and press handlers only recolor the
        /// Continue button, and leaving keeps the current color while a request runs.
        /// </summary>
        public ICommand CmdContinueMouseEnter => new RelayCommand(() => PropDomainButtonColor = "#338CFF", CanExecute);
        public ICommand CmdContinueMouseLeave => new RelayCommand(() => { if (!PropDomainRequesting) PropDomainButtonColor = "#006FFF"; }, CanExecute);
        public ICommand CmdContinuePreviewMouseLeftButtonDown => new RelayCommand(() => PropDomainButtonColor = "#0059CC", CanExecute);

        /// <summary>
        /// The Sign In handlers do nothing while signing, so the color set by PropSigning stays.
        /// </summary>
        public ICommand CmdSignInMouseEnter => new RelayCommand(() => { if (!PropSigning) PropSignInButtonColor = "#338CFF"; }, CanExecute);
        public ICommand CmdSignInMouseLeave => new RelayCommand(() => { if (!PropSigning) PropSignInButtonColor = "#006FFF"; }, CanExecute);
        public ICommand CmdSignInPreviewMouseLeftButtonDown => new RelayCommand(() => { if (!PropSigning) PropSignInButtonColor = "#0059CC"; }, CanExecute);

        public ICommand CmdSignIn => new RelayCommand(async () =>
        {
            // Trimming goes through the setter, which refreshes PropUsernameEmpty before the check
            // below.
            PropUsername = PropUsername?.Trim();

            if (PropUsernameEmpty || PropPasswordEmpty)
            {
                return;
            }

            PropAccountError = false;
            PropSigning = true;
            // PropSigning brackets the await, so the Sign In button keeps its signing color for
            // the whole request.
            bool result = await _idpMgr.AdLogin(PropUsername, PropPassword);
            PropSigning = false;

            PropAccountError = !result;
            // The error type is read from the import context after every attempt. It falls back to
            // IdpLoginUnknownError when no context exists.
            PropLoginErrorType = PlatformServices.ImportContext?.CredErrorType ?? CredentialErrorType.IdpLoginUnknownError;
        }, CanExecute);

        /// <summary>
        /// Copies the login manager's last error into the domain error state and its tip message.
        /// </summary>
        private void ShowIdpError()
        {
            PropDomainError = true;
            PropIdpErrorType = _idpMgr.IdpError;
            PropIdpLoginErrorMsg = ErrorHandler.GetErrorTipMessage(PropIdpErrorType).Item2;

            Logger.Warn($"idp login error type: {PropIdpErrorType}", "[IDP]");
        }

        public Action OnFallbackToWelcomePage { get; set; }

        private async Task<(bool handled, bool userCancelled)> RequestDomainAsync(string domain)
        {
            // An empty domain returns quietly. An invalid one has already been flagged by
            // IsValidDomain, so neither reaches ShowIdpError.
            if (domain.IsEmpty() || !IsValidDomain(ref domain))
            {
                return (false, false);
            }

            // Earlier org data is cleared so the new lookup starts from an empty import context.
            PlatformServices.ImportContext?.Reset();
            var result = await HandleRequestOrgInfo(null, domain);
            // A rejected organization comes back as user-cancelled, so it gets no second error
            // here.
            if (!result.handled && !result.userCancelled)
            {
                ShowIdpError();
            }
            return result;
        }

        /// <summary>
        /// Runs the registry domain without user input. Any outcome other than handled or cancelled
        /// marks a pending error and falls back to the welcome page.
        /// </summary>
        public async Task HandleRegistryOrgDomain()
        {
            var outcome = (handled: false, userCancelled: false);
            bool userCancelled = false;

            try
            {
                outcome = await RequestDomainAsync(RegistryOrgDomain);

            }
            catch (OperationCanceledException)
            {
                // Cancellation counts as a user decision and suppresses the fallback.
                userCancelled = true;
            }
            catch (Exception ex)
            {
                Logger.Error("registry org domain request error: ", ex, "[IDP]");
                ShowIdpError();
            }
            finally
            {
                // An exception leaves outcome at its initial (false, false), so the fallback also
                // runs after ShowIdpError.
                if (!outcome.handled && !outcome.userCancelled && !userCancelled)
                {
                    HasPendingError = true;
                    OnFallbackToWelcomePage?.Invoke();
                }
            }
        }

        /// <summary>
        /// Starts the IDP flow from invite data in the import context. An invite with OA goes
        /// through the full org lookup; otherwise the org is resolved from the invite host alone.
        /// </summary>
        public async Task HandleEmailSignIn()
        {
            bool handled = false;
            bool userCancelled = false;
            try
            {
                IImportContext context = PlatformServices.ImportContext;

                if (context?.InviteData != null && !(context.InviteData.OA.IsEmpty()))
                {
                    var result = await HandleRequestOrgInfo(context.InviteData.OA, context.InviteData.OrgDomain);
                    handled = result.handled;
                    userCancelled = result.userCancelled;
                }
                else
                {
                    handled = await _idpMgr.RequestOrgIdp(context?.InviteData?.Host);
                    if (handled)
                    {
                        if (context?.InviteData != null)
                        {
                            if (!PassesResolvedOrgCheck())
                            {
                                // A rejected org has already shown its own error window, so
                                // handled is forced true to skip ShowIdpError in the finally
                                // block.
                                handled = true;
                                return;
                            }

                            // The invite stores a deep copy of the resolved IDP info before the
                            // logged-in context is imported.
                            context.InviteData.IdpInfo = context.IdpInfo.DeepCopy<OrgInfoData>();
                            ImportIdpLoginedContext();
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                userCancelled = true;
            }
            catch (Exception ex)
            {
                Logger.Error("handle email sign in exception: ", ex, "[IDP]");
            }
            finally
            {
                // Reaching here unhandled, including after a logged exception, shows the manager's
                // last error.
                if (!handled && !userCancelled)
                {
                    ShowIdpError();
                }
            }
        }

        private static void ImportIdpLoginedContext()
        {
            AppModel.GetInstance().ImportIdpLoginedContext();
        }

        /// <summary>
        /// Shared lookup for the domain and OA invite paths. It fetches the org IDP info, passes
        /// the enforcement check, publishes PropOrgInfo, then dispatches on the first provider's
        /// protocol.
        /// </summary>
        private async Task<(bool handled, bool userCancelled)> HandleRequestOrgInfo(string entCloudHost, string domain)
        {
            var successful = await _idpMgr.RequestOrgIdp(entCloudHost, domain);
            if (!successful)
            {
                return (false, false);
            }

            if (!PassesResolvedOrgCheck())
            {
                // Reported as user-cancelled so callers skip ShowIdpError; the check has already
                // shown the wrong-organization window.
                return (false, true);
            }

            // Set before the method is chosen because the SAML branch reads its provider domain
            // from PropOrgInfo.
            PropOrgInfo = PlatformServices.ImportContext?.IdpInfo;

            var idps = PlatformServices.ImportContext?.IdpInfo?.Idps;
            // Only the first provider's protocol is used. It must parse as an IdpLoginMethod name
            // such as saml or delegated; otherwise the lookup counts as unhandled.
            if (idps == null || !Enum.TryParse<IdpLoginMethod>(idps.First().Protocol, out var method))
            {
                return (false, false);
            }
            Logger.Info($"login method: {method}", "[IDP]");

            // A cancellation requested on CancelToken stops the flow here, before any login step
            // runs.
            CancelToken.Token.ThrowIfCancellationRequested();

            var loginSuccess = await HandleLoginMethod(method);

            return (loginSuccess, false);
        }

        /// <summary>
        /// Checks the resolved organization domain against the org enforcement service.
        /// Fails closed: a missing enforcement service or a rejected domain resets the import
        /// context, shows the credential error window and returns false.
        /// </summary>
        private bool PassesResolvedOrgCheck()
        {
            var enforcement = PlatformServices.OrgEnforcement;
            var context = PlatformServices.ImportContext;

            if (enforcement == null)
            {
                Logger.Error("OrgEnforcement service unavailable - rejecting resolved-domain check (fail-closed)", "[IDP]");

                context?.Reset();
                ServiceLocator.TryResolve<IWindowService>()?.ShowCredentialErrorWindow((int)CredentialErrorType.WrongOrganization);

                return false;
            }

            if (enforcement.PassesResolvedCheck(context?.IdpInfo?.OrgDomain))
            {
                return true;
            }

            context?.Reset();
            ServiceLocator.TryResolve<IWindowService>()?.ShowCredentialErrorWindow((int)CredentialErrorType.WrongOrganization);

            return false;
        }

        private async Task<bool> HandleLoginMethod(IdpLoginMethod method)
        {
            // Non-IDP invites use code login whatever protocol the org reports.
            if (PlatformServices.ImportContext?.InviteData?.IsNonIdpImport == true)
            {
                return await _idpMgr.CodeLogin();
            }

            if (method == IdpLoginMethod.delegated)
            {
                // Delegated login only switches pages and reports success; the credentials are
                // submitted later by CmdSignIn.
                OnSwitchAdLoginPage?.Invoke();
                return true;
            }
            else if (method == IdpLoginMethod.saml)
            {
                var result = await _idpMgr.JumpIdpSamlUrl(PropOrgInfo.Idps.First().Domain, CancelToken);
                if (!result)
                {
                    return false;
                }

                // Marks the org info as fetched and hides the window once JumpIdpSamlUrl
                // succeeded.
                PropOrgInfoFetched = true;
                OnHideWindow?.Invoke();

                return true;
            }

            return false;
        }

        public ICommand CmdRequestDomain => new RelayCommand(async () =>
        {
            string domain = PropDomain;
            if (domain.IsEmpty())
            {
                return;
            }

            domain = domain.Trim().Replace("https://", "");
            PropDomainError = false;
            // Clearing the old error and marking the request in progress makes the domain box
            // read-only and recolors Continue.
            PropDomainRequesting = true;

            try
            {
                await RequestDomainAsync(domain);
            }
            catch (Exception ex)
            {
                Logger.Error("request org domain error: ", ex, "[IDP]");
                ShowIdpError();
            }
            finally
            {
                // Runs on every path, so the domain box becomes editable again (unless a registry
                // domain is enforced) and regains focus.
                PropDomainRequesting = false;
                OnFocusDomainInput?.Invoke();
            }
        }, CanExecute);
    }
}
