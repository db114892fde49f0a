using Identity.Net;
using Identity.Net.Mvvm;
using Identity.Net.Security;
using Identity.Net.Time;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using MELRAVAN.Common;
using MELRAVAN.Common.ConsoleConnection;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Credential;
using MELRAVAN.Common.Error;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Json;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Network;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.Profile;
using MELRAVAN.Common.Utils;
using MELRAVAN.Feature.IdpLogin;
using MELRAVAN.Feature.Mdm;
using MELRAVAN.Feature.Unas;
using MELRAVAN.Feature.SSLInspection;
using MELRAVAN.Feature.WiredAuth;
using MELRAVAN.Feature.Websocket;
using MELRAVAN.ViewModel.ReportIssue;

namespace MELRAVAN.ViewModel
{
    /// <summary>
    /// Uses BaseCommand's static Dispatcher to move work onto the UI thread and its SetProperty
    /// overloads to raise change notifications. The explicit IResourceRefreshActions members
    /// further down are the callbacks that ResourceRefreshPlan.Run drives when RefreshResourceInfo
    /// hands it this instance.
    /// </summary>
    internal class StdModel : BaseCommand, IRefreshCoordinator, IResourceRefreshActions
    {
        /// <summary>
        /// Shared unas service from PlatformServices. The constructor and Init attach several
        /// handlers to its events, and Teardown removes them again, because the service outlives
        /// this view model.
        /// </summary>
        private IUnasService _unasMgr;
        /// <summary>
        /// The credential, idp and user-token managers are process-wide instances. The MDM,
        /// websocket and wired-auth managers further down are created per view model in the
        /// constructor.
        /// </summary>
        private CredentialManager _credMgr;
        private IdpLoginManager _idpMgr;
        private IUserTokenManager _userTokenMgr;
        private MdmManager _mdmMgr;
        private InspectionManager _inspectionMgr;
        private INetworkListener _networkListener;
        private WebsocketManager _wsMgr;
        private WiredAuthManager _wiredMgr;
        /// <summary>
        /// Throttles RefreshCredentialInfo. RecordCredentialRotateReachability feeds it hit or miss
        /// outcomes, so its interval can grow up to REFRESH_CREDENTIAL_BACKOFF_MAX_SEC while the
        /// server is unreachable.
        /// </summary>
        private RefreshIntervalTimer _credRefreshTimer;
        /// <summary>
        /// Throttles RefershMdmInfo. It is built without a backoff limit, unlike the credential
        /// timer.
        /// </summary>
        private RefreshIntervalTimer _mdmRefreshTimer;

        /// <summary>
        /// Created in Init to call Refresh on a thread-pool thread every
        /// BACKGROUND_CREDENTIAL_POLL_INTERVAL_SEC seconds. Teardown disposes it and sets it to
        /// null.
        /// </summary>
        private Timer? _credentialPollTimer;
        // Volatile: Refresh() overwrites _refreshTask from several threads (timer, site change,
        // network events), and WaitForInFlightRefreshAsync reads it from another thread.
        private volatile System.Threading.Tasks.Task _refreshTask;

        /// <summary>
        /// Spinner flag for CmdConnectSelectedUnas. It is cleared by the click that still owns
        /// _connectCts, by CmdCancelConnectSelectedUnas, or by a forced Refresh.
        /// </summary>
        public bool PropIsConnectingSelectedUnas
        {
            get { return _isConnectingSelectedUnas; }
            set { SetProperty(ref _isConnectingSelectedUnas, value); }
        }

        private bool _isConnectingSelectedUnas;
        /// <summary>
        /// Cancellation source of the latest CmdConnectSelectedUnas click, or null when no connect
        /// is running. Only the click whose local source is still stored here resets it to null.
        /// </summary>
        private System.Threading.CancellationTokenSource? _connectCts;

        /// <summary>
        /// The child box models are built once in the constructor and never replaced.
        /// RefreshUIStatus, UpdateData, the network handlers and ForceDisconnectAll fan out to
        /// them, and VpnModel receives this instance when it is constructed.
        /// </summary>
        public WiFiBoxModel WiFiModel { get; }
        public VpnBoxModel VpnModel { get; }
        public ReportIssueModel ReportIssueModel { get; }
        public ScreenShareBoxModel ScreenShareModel { get; }
        public ControlRequestBoxModel ControlRequestModel { get; }

        private DefaultAvatar _curUserAvatar;
        /// <summary>
        /// Rebuilt as a new DefaultAvatar whenever the user's name or avatar URL changes.
        /// OnIconDownloaded re-raises this property when the avatar URL finishes downloading, so
        /// bindings read the image again.
        /// </summary>
        public DefaultAvatar PropCurUserAvatar
        {
            get { return _curUserAvatar; }
            set { SetProperty(ref _curUserAvatar, value); }
        }

        /// <summary>
        /// Has no field of its own. The PropCurSiteIconStr setter raises a change for this name
        /// too, and so does OnIconDownloaded.
        /// </summary>
        public string PropCurSiteIcon => PropCurSiteIconStr;

        private string? _curOrgIcon;
        public string? PropCurOrgIcon
        {
            get { return _curOrgIcon; }
            set { SetProperty(ref _curOrgIcon, value); }
        }

        private string _curUserBitAvatarStr;
        // Customized InCircle Base64 Avatar
        public string PropCurUserBitAvatarStr
        {
            get { return _curUserBitAvatarStr; }
            // SetProperty returns true only on a real change, so the derived PropCurUserBitAvatar
            // notification is raised only when the string actually differs.
            set { if (SetProperty(ref _curUserBitAvatarStr, value)) { SetProperty(nameof(PropCurUserBitAvatar)); } }
        }

        public string PropCurUserBitAvatar => PropCurUserBitAvatarStr;

        private string _curSiteIconStr;
        public string PropCurSiteIconStr
        {
            get { return _curSiteIconStr; }
            // The same pattern as the avatar string: a real change also notifies the derived
            // PropCurSiteIcon.
            set { if (SetProperty(ref _curSiteIconStr, value)) { SetProperty(nameof(PropCurSiteIcon)); } }
        }

        private string _curUserName;
        public string PropCurUserName
        {
            get { return _curUserName; }
            set { SetProperty(ref _curUserName, value); }
        }

        private string _curSiteName;
        public string PropCurSiteName
        {
            get { return _curSiteName; }
            set { SetProperty(ref _curSiteName, value); }
        }

        private List<SiteInfo> _sites;
        /// <summary>
        /// Replaced as a whole by InitSitesInfo, RefreshSitesInfo and ClearSignedOutState.
        /// SortMultiSites and ShowLoadingCredential change the same list in place without assigning
        /// it again.
        /// </summary>
        public List<SiteInfo> PropSites
        {
            get { return _sites; }
            set { SetProperty(ref _sites, value); }
        }

        private bool _hasOrganization;
        /// <summary>
        /// Recomputed together with PropHasSite and PropHasMultipleSites from the site list. It is
        /// true when any row IsCredentialV3, PropHasSite is true when any row is not, and
        /// PropHasMultipleSites is true for more than one row.
        /// </summary>
        public bool PropHasOrganization
        {
            get { return _hasOrganization; }
            set { SetProperty(ref _hasOrganization, value); }
        }

        private bool _hasSite;
        public bool PropHasSite
        {
            get { return _hasSite; }
            set { SetProperty(ref _hasSite, value); }
        }

        private bool _hasMultipleSites;
        public bool PropHasMultipleSites
        {
            get { return _hasMultipleSites; }
            set { SetProperty(ref _hasMultipleSites, value); }
        }

        private bool _isCurSiteOrg;
        public bool PropIsCurSiteOrg
        {
            get { return _isCurSiteOrg; }
            set { SetProperty(ref _isCurSiteOrg, value); }
        }

        private DirectoryType _curSiteIdpProvider;
        /// <summary>
        /// Set from FetchCurSiteIdpProvider when the loading animation or a credential load starts,
        /// and reset to None by NavigateToSite. BackfillCurSiteIdpProviderIfNeeded updates it once
        /// a lookup resolves a provider.
        /// </summary>
        public DirectoryType PropCurSiteIdpProvider
        {
            get { return _curSiteIdpProvider; }
            set { SetProperty(ref _curSiteIdpProvider, value); }
        }

        private bool _canShowResource;
        /// <summary>
        /// Cleared by ShowCredentialError, NavigateToSite, LoadCredential and the signed-out reset.
        /// RefreshUIStatus recomputes it only while no credential error is shown.
        /// </summary>
        public bool PropCanShowResource
        {
            get
            {
                return _canShowResource;
            }
            set
            {
                SetProperty(ref _canShowResource, value);
            }
        }

        private bool _canShowCredentialError;
        /// <summary>
        /// Mirrors CredUnavailable of the current context. Whenever RefreshUIStatus sets it true,
        /// ShowCredentialError fills in the title, message and action text for the current error
        /// type.
        /// </summary>
        public bool PropCanShowCredentialError
        {
            get
            {
                return _canShowCredentialError;
            }
            set
            {
                SetProperty(ref _canShowCredentialError, value);
            }
        }

        private bool _canShowCredentialErrorUsable;
        /// <summary>
        /// True only for the Expired_Usable error type. ShowCredentialError forces it back to
        /// false.
        /// </summary>
        public bool PropCanShowCredentialErrorUsable
        {
            get { return _canShowCredentialErrorUsable; }
            set { SetProperty(ref _canShowCredentialErrorUsable, value); }
        }

        private bool _canShowErrorAddNewCred;
        /// <summary>
        /// Chosen per error type in ShowCredentialError. It is always true for non-org workspaces,
        /// and for org workspaces only on revoked or deactivated credentials.
        /// </summary>
        public bool PropCanShowErrorAddNewCred
        {
            get { return _canShowErrorAddNewCred; }
            set { SetProperty(ref _canShowErrorAddNewCred, value); }
        }

        private bool _hasNoResource;
        /// <summary>
        /// True when neither the VPN nor the Wi-Fi box can show. RefreshUIStatus may still show
        /// resources in that case through the unas or drive tiles.
        /// </summary>
        public bool PropHasNoResource
        {
            get { return _hasNoResource; }
            set { SetProperty(ref _hasNoResource, value); }
        }

        private bool _canShowReportIssue;
        public bool PropCanShowReportIssue
        {
            get { return _canShowReportIssue; }
            set { SetProperty(ref _canShowReportIssue, value); }
        }

        private string _credentialErrorMsg;
        /// <summary>
        /// The constructor starts the title and action with the non-org texts and the message
        /// empty. ShowCredentialError overwrites all three for each error it shows.
        /// </summary>
        public string PropCredentialErrorMsg
        {
            get { return _credentialErrorMsg; }
            set { SetProperty(ref _credentialErrorMsg, value); }
        }

        private string _credentialErrorTitle;
        public string PropCredentialErrorTitle
        {
            get { return _credentialErrorTitle; }
            set { SetProperty(ref _credentialErrorTitle, value); }
        }

        private string _credentialErrorAction;
        public string PropCredentialErrorAction
        {
            get { return _credentialErrorAction; }
            set { SetProperty(ref _credentialErrorAction, value); }
        }

        private bool _canShowUpdate;
        /// <summary>
        /// True only when the current error type is Update. ShowCredentialError turns it off again.
        /// </summary>
        public bool PropCanShowUpdate
        {
            get { return _canShowUpdate; }
            set { SetProperty(ref _canShowUpdate, value); }
        }

        private bool _isUnasDevice;
        /// <summary>
        /// PropIsUnasDevice, PropCanShowUnas, PropUnasName, PropIsUnasConfigProperly and
        /// PropIsRemoteAccessEnabled are all re-read in RefreshUIStatus from the global credential,
        /// the unas service and the user-token manager.
        /// </summary>
        public bool PropIsUnasDevice
        {
            get { return _isUnasDevice; }
            set { SetProperty(ref _isUnasDevice, value); }
        }

        private bool _canShowUnas;
        public bool PropCanShowUnas
        {
            get { return _canShowUnas; }
            set { SetProperty(ref _canShowUnas, value); }
        }

        private bool _isUnasConnecting;
        public bool PropIsUnasConnecting
        {
            get { return _isUnasConnecting; }
            set { SetProperty(ref _isUnasConnecting, value); }
        }

        private string? _unasName;
        public string? PropUnasName
        {
            get { return _unasName; }
            set { SetProperty(ref _unasName, value); }
        }

        private bool _isUnasConfigProperly;
        public bool PropIsUnasConfigProperly
        {
            get { return _isUnasConfigProperly; }
            set { SetProperty(ref _isUnasConfigProperly, value); }
        }

        private bool _isRemoteAccessEnabled;
        public bool PropIsRemoteAccessEnabled
        {
            get { return _isRemoteAccessEnabled; }
            set { SetProperty(ref _isRemoteAccessEnabled, value); }
        }

        private bool _canShowUnasSmb;
        /// <summary>
        /// Follows HasSmbResource of the unas service and is re-read on each RefreshUIStatus.
        /// </summary>
        public bool PropCanShowUnasSmb
        {
            get { return _canShowUnasSmb; }
            set { SetProperty(ref _canShowUnasSmb, value); }
        }

        private bool _canShowSmbGuide;
        /// <summary>
        /// Computed by RefreshSmbUI. HandleUnasSmb and CmdUnasSmbMount also turn it off directly.
        /// </summary>
        public bool PropCanShowSmbGuide
        {
            get { return _canShowSmbGuide; }
            set { SetProperty(ref _canShowSmbGuide, value); }
        }

        private bool _isUnasUnderLan;
        /// <summary>
        /// Written from a background task in RefreshSmbInfo once the LAN probe finishes, and reset
        /// to false by ResetSmbVisable at a site switch. CmdUnasSmbMount reads it to decide whether
        /// to mount or only hide the guide.
        /// </summary>
        public bool PropIsUnasUnderLan
        {
            get { return _isUnasUnderLan; }
            set { SetProperty(ref _isUnasUnderLan, value); }
        }

        private bool _isSmbDrivesLimited;
        /// <summary>
        /// Set by RefreshSmbInfo. While it is true, no automatic MountDrives is scheduled.
        /// </summary>
        public bool PropIsSmbDrivesLimited
        {
            get { return _isSmbDrivesLimited; }
            set { SetProperty(ref _isSmbDrivesLimited, value); }
        }

        private bool _isUnasSmbMounting;
        /// <summary>
        /// True only while HandleUnasSmb awaits MountDrives. RefreshSmbUI keeps the guide visible
        /// during that time.
        /// </summary>
        public bool PropIsUnasSmbMounting
        {
            get { return _isUnasSmbMounting; }
            set { SetProperty(ref _isUnasSmbMounting, value); }
        }

        private bool _canShowSmbResult;
        /// <summary>
        /// Turned on by ShowSmbResult when the unas service raises OnSmbResult.
        /// </summary>
        public bool PropCanShowSmbResult
        {
            get { return _canShowSmbResult; }
            set { SetProperty(ref _canShowSmbResult, value); }
        }

        // Status card shown while this device has no notification access. See RefreshUIStatus.
        private bool _showNotificationsUnavailable;
        public bool PropShowNotificationsUnavailable
        {
            get { return _showNotificationsUnavailable; }
            set { SetProperty(ref _showNotificationsUnavailable, value); }
        }

        private bool _smbResultSuccess;
        public bool PropSmbResultSuccess
        {
            get { return _smbResultSuccess; }
            set { SetProperty(ref _smbResultSuccess, value); }
        }
        
        private string _smbResultDrives;
        public string PropSmbResultDrives
        {
            get { return _smbResultDrives; }
            set { SetProperty(ref _smbResultDrives, value); }
        }

        private ObservableCollection<DriveSiteVm> _braririaDriveSites = new();
        /// <summary>
        /// Replaced with a new collection by RefreshBraririaDriveSites on every rebuild. The
        /// notifiers read it through an accessor lambda at event time, so they look up tiles in
        /// whichever collection is current.
        /// </summary>
        public ObservableCollection<DriveSiteVm> PropBraririaDriveSites
        {
            get { return _braririaDriveSites; }
            set { SetProperty(ref _braririaDriveSites, value); }
        }

        private DriveSiteVm? _selectedDriveSite;
        /// <summary>
        /// The getter and setter keep one highlighted tile, persist the choice in the current
        /// context and recompute the body kind.
        /// </summary>
        public DriveSiteVm? PropSelectedDriveSite
        {
            get => _selectedDriveSite;
            set
            {
                // Compared by reference. RefreshBraririaDriveSites creates fresh view models on
                // every rebuild, so each rebuild gets past this check, re-persists the id and
                // recomputes the body kind.
                if (ReferenceEquals(_selectedDriveSite, value)) return;

                // Mutually-exclusive highlight: clear the previously-selected tile's flag,
                // set the new one.
                if (_selectedDriveSite != null)
                {
                    _selectedDriveSite.IsSelected = false;
                }
                _selectedDriveSite = value;
                if (_selectedDriveSite != null)
                {
                    _selectedDriveSite.IsSelected = true;
                }
                // Raised by hand because the field was already assigned above, where SetProperty
                // would have compared against the new value.
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(PropSelectedDriveSite)));

                // Persist the user's site choice so the same site is selected after a restart.
                // Null (no site available) persists as null too.
                var ctx = MELRAVAN.Common.Platform.PlatformServices.GlobalContext?.CurrentContext;
                // Without a global context the selection is kept in memory only and is not
                // restored by RefreshBraririaDriveSites later.
                if (ctx != null)
                {
                    ctx.SelectedDriveSiteId = value?.SiteId;
                }

                // Also runs when value is null, in which case the resolver receives a null site.
                RecomputeSelectedDriveSiteBodyKind();
            }
        }

        // Only RecomputeSelectedDriveSiteBodyKind changes this; the setter is private.
        private DriveSiteBodyKind _selectedDriveSiteBodyKind = DriveSiteBodyKind.Empty;
        public DriveSiteBodyKind PropSelectedDriveSiteBodyKind
        {
            get => _selectedDriveSiteBodyKind;
            private set => SetProperty(ref _selectedDriveSiteBodyKind, value);
        }

        private bool _canShowBraririaDrive;
        /// <summary>
        /// Set in RefreshBraririaDriveSites when any unas site has a mountable rule.
        /// RefreshUIStatus counts it toward PropCanShowResource.
        /// </summary>
        public bool PropCanShowBraririaDrive
        {
            get { return _canShowBraririaDrive; }
            set { SetProperty(ref _canShowBraririaDrive, value); }
        }

        private bool _hasMultipleDriveSites;
        /// <summary>
        /// True for more than one drive site view model in the latest rebuild.
        /// </summary>
        public bool PropHasMultipleDriveSites
        {
            get { return _hasMultipleDriveSites; }
            set { SetProperty(ref _hasMultipleDriveSites, value); }
        }

        // Set while the drive site list is being rebuilt after a site change; cleared once
        // the SMB info refresh in UpdateData has finished.
        private bool _driveSiteRefreshPending = false;
        public bool PropDriveSiteRefreshPending
        {
            get { return _driveSiteRefreshPending; }
            set { SetProperty(ref _driveSiteRefreshPending, value); }
        }

        private bool _canShowSslInstalled;
        /// <summary>
        /// Written by RefreshInspectionInfo, partly from a thread-pool task. It is false whenever
        /// the inspection manager reports no SSL resource.
        /// </summary>
        public bool PropCanShowSslInstalled
        {
            get
            {
                return _canShowSslInstalled;
            }
            set { SetProperty(ref _canShowSslInstalled, value); }
        }

        private bool _canShowEthernet;
        /// <summary>
        /// PropCanShowEthernet comes from the wired manager's HasResource in RefreshUIStatus.
        /// PropIsEthernetAuthed follows AuthSuccess after RefreshWiredAuthInfo and on each
        /// OnEthernetChanged callback.
        /// </summary>
        public bool PropCanShowEthernet
        {
            get
            {
                return _canShowEthernet;
            }
            set { SetProperty(ref _canShowEthernet, value); }
        }

        private bool _isEthernetAuthed;
        public bool PropIsEthernetAuthed
        {
            get
            {
                return _isEthernetAuthed;
            }
            set { SetProperty(ref _isEthernetAuthed, value); }
        }

        private bool _canShowNotice;
        /// <summary>
        /// RefreshUIStatus copies the MDM enroll flag into this one, so the notice shows exactly
        /// when enrollment is offered.
        /// </summary>
        public bool PropCanShowNotice
        {
            get
            {
                return _canShowNotice;
            }
            set
            {
                SetProperty(ref _canShowNotice, value);
            }
        }

        private bool _canShowMdmEnroll;
        public bool PropCanShowMdmEnroll
        {
            get
            {
                // MDM is not available on every platform.
                if (!FileHelper.IsMdmEnable()) return false;

                // The stored value is kept even while MDM is disabled; only the getter hides it,
                // so the card appears if IsMdmEnable later returns true.
                return _canShowMdmEnroll;
            }
            set { SetProperty(ref _canShowMdmEnroll, value); }
        }

        private bool _adminAccessVisible;
        /// <summary>
        /// Computed by ComputeAdminAccessVisible on each RefreshUIStatus and forced false while a
        /// credential error is shown.
        /// </summary>
        public bool PropAdminAccessVisible
        {
            get { return _adminAccessVisible; }
            set { SetProperty(ref _adminAccessVisible, value); }
        }

        private bool _credentialPending;
        /// <summary>
        /// Set true by CheckIfCredentialPending, ShowIdpAnimation and NavigateToSite. It is cleared
        /// after the animation reveals content or after a successful credential load.
        /// </summary>
        public bool PropCredentialPending
        {
            get { return _credentialPending; }
            set { SetProperty(ref _credentialPending, value); }
        }

        private bool _credentialLoading;
        /// <summary>
        /// RefreshForCredentialRemoved reads this flag: while it is true, a removal event is
        /// treated as part of a running load and skipped.
        /// </summary>
        public bool PropCredentialLoading
        {
            get
            {
                return _credentialLoading;
            }
            set
            {
                SetProperty(ref _credentialLoading, value);
            }
        }

        private bool _credLoginError;
        /// <summary>
        /// Shows the login-failure panel. LoadCredentialBody and TryRetireStalePendingImport set
        /// it, and LoadCredential clears it when a new attempt starts.
        /// </summary>
        public bool PropCredLoginError
        {
            get { return _credLoginError; }
            set { SetProperty(ref _credLoginError, value); }
        }

        /// <summary>
        /// Starts as UcsResign, so RetrySignIn restarts the sign-in flow if it runs before any load
        /// failure has set another type.
        /// </summary>
        private CredentialErrorType _credLoginErrorType = CredentialErrorType.UcsResign;
        public CredentialErrorType PropCredLoginErrorType
        {
            get { return _credLoginErrorType; }
            set { SetProperty(ref _credLoginErrorType, value); }
        }

        private bool _showLoadingToast;
        /// <summary>
        /// The loading toast. ShowIdpAnimation and LoadCredential turn it on, and it is dismissed
        /// after the connected dwell or on failure.
        /// </summary>
        public bool PropShowLoadingToast
        {
            get { return _showLoadingToast; }
            set { SetProperty(ref _showLoadingToast, value); }
        }

        private bool _sessionExpiryWarningVisible;
        /// <summary>
        /// Shown for both warning and urgent expiry. PropSessionExpiryCanClose is true only for the
        /// plain warning, so the urgent banner cannot be dismissed.
        /// </summary>
        public bool PropSessionExpiryWarningVisible
        {
            get { return _sessionExpiryWarningVisible; }
            set { SetProperty(ref _sessionExpiryWarningVisible, value); }
        }

        private bool _sessionExpiryCanClose;
        public bool PropSessionExpiryCanClose
        {
            get { return _sessionExpiryCanClose; }
            set { SetProperty(ref _sessionExpiryCanClose, value); }
        }

        private bool _consoleCertErrorVisible;
        /// <summary>
        /// Set by the console pin-mismatch handler and cleared only by CmdDismissConsoleCertError.
        /// </summary>
        public bool PropConsoleCertErrorVisible
        {
            get { return _consoleCertErrorVisible; }
            set { SetProperty(ref _consoleCertErrorVisible, value); }
        }

        private string? _sessionExpiryTimeText;
        /// <summary>
        /// A leading space plus the local short time from the "t" format, which depends on culture;
        /// for 14:30 under en-US it reads " 2:30 PM". Null when no expiry is pending.
        /// </summary>
        public string? PropSessionExpiryTimeText
        {
            get { return _sessionExpiryTimeText; }
            set { SetProperty(ref _sessionExpiryTimeText, value); }
        }

        private bool _reauthErrorVisible;
        /// <summary>
        /// Set by the two reauthentication commands when ReauthenticateViaIdp returns false, with
        /// the message taken from the idp error. Expiry resets, dismissals and new attempts clear
        /// it.
        /// </summary>
        public bool PropReauthErrorVisible
        {
            get { return _reauthErrorVisible; }
            set { SetProperty(ref _reauthErrorVisible, value); }
        }

        private string _reauthErrorMessage = "";
        public string PropReauthErrorMessage
        {
            get { return _reauthErrorMessage; }
            set { SetProperty(ref _reauthErrorMessage, value); }
        }


        private bool _sessionTimeoutVisible;
        /// <summary>
        /// The session-timed-out banner. ApplySessionExpiredState turns it on; a successful
        /// credential load, a non-expired RefreshExpiryBannerForCurrentSite or ShowCredentialError
        /// turn it off.
        /// </summary>
        public bool PropSessionTimeoutVisible
        {
            get { return _sessionTimeoutVisible; }
            set { SetProperty(ref _sessionTimeoutVisible, value); }
        }

        /// <summary>
        /// Static, so listeners can subscribe without holding this instance. It is raised from the
        /// urgent-expiry handler on the UI thread.
        /// </summary>
        public static event Action<DateTimeOffset>? OnSessionExpiryUrgent;

        // Forwards a site's auto-integrate change to the matching drive site tile on the UI thread.
        private DriveSiteAutoIntegrateNotifier? _autoIntegrateNotifier;

        // Forwards a site's LAN reachability change to the matching drive site tile on the UI thread.
        private DriveSiteLanReachabilityNotifier? _lanReachabilityNotifier;

        // Forwards a site's mounting state change to the matching drive site tile on the UI thread.
        private DriveSiteMountingNotifier? _mountingNotifier;

        // Recomputes PropSelectedDriveSiteBodyKind when an event arrives for the currently-selected site.
        private SelectedDriveSiteBodyKindNotifier? _bodyKindNotifier;

        // Re-runs MountDrives when a site's LAN reachability changes.
        private DriveSiteAutoMountTrigger? _autoMountTrigger;

        /// <summary>
        /// The session, timeout and pin-mismatch handlers are kept in fields because they are
        /// lambdas; Teardown needs the same delegate instances to unsubscribe them.
        /// </summary>
        private Action<string>? _onConsolePinMismatch;
        private Action<DateTimeOffset>? _onSessionExpiring;
        private Action<DateTimeOffset>? _onSessionExpiryUrgent;
        private Action? _onSessionExpiryReset;
        private Action? _onAppSessionTimeout;
        private Action? _onSessionExpired;
        private Action<string>? _onSessionExpiredAny;

        // Re-entrancy guard: the periodic credential-poll timer can fire while a previous
        // credential rotate pass is still running.
        private int _credRefreshInFlight = 0;

        // Sites whose idp provider backfill was already attempted in this session, so that
        // each refresh does not fire the lookup again.
        private readonly System.Collections.Generic.HashSet<string> _idpProviderHealAttempted = new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// Number of LoadCredential calls currently running, changed with Interlocked.
        /// LoadCredentialBody reads it to decide whether a superseded pass may clear the loading
        /// state.
        /// </summary>
        private int _loadCredentialInFlight;

        /// <summary>
        /// Builds the managers and child models, seeds the bindable fields from the global context,
        /// wires the drive-site notifiers to unas events, and then calls Init.
        /// </summary>
        public StdModel()
        {
            _unasMgr = PlatformServices.Unas;
            _credMgr = CredentialManager.GetInstance();
            _idpMgr = IdpLoginManager.Instance;
            _userTokenMgr = UserTokenManager.Instance;
            _mdmMgr = new MdmManager();
            _inspectionMgr = InspectionManager.GetInstance();
            _networkListener = NetworkListener.GetInstance();
            _wsMgr = new WebsocketManager();
            _wiredMgr = new WiredAuthManager();
            // Starting from a completed task lets WaitForInFlightRefreshAsync return at once
            // before the first Refresh call.
            _refreshTask = Task.CompletedTask;

            string? userName = PlatformServices.GlobalContext?.UserCred?.Name;
            string? avatarUrl = PlatformServices.GlobalContext?.UserCred?.UserAvatarUrl;
            _curUserAvatar = new DefaultAvatar(userName, in avatarUrl, true);
            _curOrgIcon = PlatformServices.GlobalContext?.GlobalCred?.WorkspaceIcon;
            _curUserBitAvatarStr = PlatformServices.GlobalContext?.UserCred?.UserAvatar;
            _curSiteIconStr = PlatformServices.GlobalContext?.GlobalCred?.WorkspaceIcon;
            // User and site names start empty and are filled in by RefreshUIStatus once the
            // dashboard is revealed.
            _curUserName = string.Empty;
            _curSiteName = "";
            _sites = new List<SiteInfo>();
            _curSiteIdpProvider = DirectoryType.None;

            _credentialErrorMsg = "";
            // Defaults match the non-org branch of ShowCredentialError, so the card has text
            // before any error has been classified.
            _credentialErrorTitle = Resource.GetString("error.credential.unavailable");
            _credentialErrorAction = Resource.GetString("error.credential.add_new_credential");

            WiFiModel = new WiFiBoxModel();
            VpnModel = new VpnBoxModel(this);

            ReportIssueModel = new ReportIssueModel();
            ScreenShareModel = new ScreenShareBoxModel();
            ControlRequestModel = new ControlRequestBoxModel();

            // The credential timer gets both an interval limit and a backoff ceiling; the MDM
            // timer gets only an interval limit.
            _credRefreshTimer = new RefreshIntervalTimer(Constants.REFRESH_CREDENTIAL_INTERVAL_LIMIT, Constants.REFRESH_CREDENTIAL_BACKOFF_MAX_SEC);
            _mdmRefreshTimer = new RefreshIntervalTimer(Constants.REFRESH_MDM_INTERVAL_LIMIT);

            // The sitesAccessor lambda reads PropBraririaDriveSites at event time rather than
            // capturing today's collection. Dispatcher?.Post drops the notification if no
            // dispatcher exists.
            _autoIntegrateNotifier = new DriveSiteAutoIntegrateNotifier(
                sitesAccessor: () => PropBraririaDriveSites,
                notifyAction: vm => Dispatcher?.Post(vm.NotifyAutoIntegrateChanged));
            _unasMgr.OnSiteAutoIntegrateChanged += _autoIntegrateNotifier.OnSiteAutoIntegrateChanged;

            _lanReachabilityNotifier = new DriveSiteLanReachabilityNotifier(
                sitesAccessor: () => PropBraririaDriveSites,
                notifyAction: vm => Dispatcher?.Post(vm.NotifyLanReachabilityChanged));
            _unasMgr.OnSiteLanReachabilityChanged += _lanReachabilityNotifier.OnSiteLanReachabilityChanged;

            // On a reachability change, resolve the site by id and re-run MountDrives.
            _autoMountTrigger = new DriveSiteAutoMountTrigger(
                siteAccessor: siteId => _unasMgr.Sites.FirstOrDefault(s => string.Equals(s.SiteId, siteId, StringComparison.Ordinal)),
                scheduleMountDrives: () => { _ = System.Threading.Tasks.Task.Run(_unasMgr.MountDrives); });
            _unasMgr.OnSiteLanReachabilityChanged += _autoMountTrigger.OnSiteLanReachabilityChanged;

            _mountingNotifier = new DriveSiteMountingNotifier(
                sitesAccessor: () => PropBraririaDriveSites,
                notifyAction: vm => Dispatcher?.Post(vm.NotifyMountingChanged));
            _unasMgr.OnSiteMountingChanged += _mountingNotifier.OnSiteMountingChanged;

            _bodyKindNotifier = new SelectedDriveSiteBodyKindNotifier(
                selectedSiteIdAccessor: () => PropSelectedDriveSite?.SiteId,
                onSelectedSiteEvent: () => Dispatcher?.Post(RecomputeSelectedDriveSiteBodyKind));
            // OnSiteLanReachabilityChanged now carries three handlers, which run in subscription
            // order: the tile notifier, the auto-mount trigger, then the body-kind notifier.
            _unasMgr.OnSiteLanReachabilityChanged += _bodyKindNotifier.OnSiteEvent;
            // The mounting event passes a site id and a bool while OnSiteEvent takes only the id,
            // so a named adapter method is used; being a method, Teardown can remove it.
            _unasMgr.OnSiteMountingChanged += OnSiteMountingChangedForBodyKind;
            _unasMgr.OnSiteAutoIntegrateChanged += _bodyKindNotifier.OnSiteEvent;

            // Runs last, so the notifiers and child models exist before Init subscribes to events
            // and starts the first refresh.
            Init();
        }

        /// <summary>
        /// Removes event subscriptions on shared singletons and stops the credential poll timer.
        /// Idempotent — safe to call when no subscriptions exist.
        /// </summary>
        public void Teardown()
        {
            // Every removal below is harmless when the handler was never attached, because
            // removing an unattached delegate leaves the event unchanged; this is what makes
            // repeated calls possible.
            ImageDownloader.OnIconDownloaded -= OnIconDownloaded;
            if (_onConsolePinMismatch != null)
            {
                ConsoleTrustManager.GetInstance().OnPinMismatch -= _onConsolePinMismatch;
                _onConsolePinMismatch = null;
            }

            // Teardown of the Wi-Fi box is delegated; the other child models are not torn down
            // here.
            WiFiModel?.Teardown();

            _networkListener.OnNetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            _networkListener.OnNetworkChanged -= OnNetworkChanged;

            var globalContext = PlatformServices.GlobalContext;
            if (globalContext != null)
            {
                // The global context may be null at shutdown, so its three handlers are removed
                // only when it exists.
                globalContext.OnCredentialChanged -= RefreshForChangeSite;
                globalContext.OnCredentialRemoved -= RefreshForCredentialRemoved;
                globalContext.OnCredentialRotated -= OnCredentialRotationCompleted;
            }
            // The stored handler fields are not cleared, so a second Teardown removes them again
            // with no effect.
            UcsCredentialManager.OnSessionExpiring -= _onSessionExpiring;
            UcsCredentialManager.OnSessionExpiryUrgent -= _onSessionExpiryUrgent;
            UcsCredentialManager.OnSessionExpiryReset -= _onSessionExpiryReset;
            UcsCredentialManager.OnSessionExpired -= _onSessionExpired;
            UcsCredentialManager.OnSessionExpiredAny -= _onSessionExpiredAny;
            // The UidApi, Vpn and Wifi services are checked for null before unsubscribing.
            if (PlatformServices.UidApi != null) PlatformServices.UidApi.OnAppSessionTimeout -= _onAppSessionTimeout;
            if (PlatformServices.Vpn != null) PlatformServices.Vpn.VpnStateChanged -= OnVpnStateChanged;
            if (PlatformServices.Wifi != null) PlatformServices.Wifi.NotifyWifiAdapterChanged -= OnWifiAdapterChanged;
            SettingBoxModel.OnSmbAutoEnableChanged -= RefreshSmbUI;

            _unasMgr.OnSmbResult -= ShowSmbResult;
            // The notifier fields are only null if construction stopped early, so each removal is
            // guarded.
            if (_autoIntegrateNotifier != null) _unasMgr.OnSiteAutoIntegrateChanged -= _autoIntegrateNotifier.OnSiteAutoIntegrateChanged;
            if (_lanReachabilityNotifier != null) _unasMgr.OnSiteLanReachabilityChanged -= _lanReachabilityNotifier.OnSiteLanReachabilityChanged;
            if (_autoMountTrigger != null) _unasMgr.OnSiteLanReachabilityChanged -= _autoMountTrigger.OnSiteLanReachabilityChanged;
            if (_mountingNotifier != null) _unasMgr.OnSiteMountingChanged -= _mountingNotifier.OnSiteMountingChanged;
            if (_bodyKindNotifier != null)
            {
                _unasMgr.OnSiteLanReachabilityChanged -= _bodyKindNotifier.OnSiteEvent;
                _unasMgr.OnSiteAutoIntegrateChanged -= _bodyKindNotifier.OnSiteEvent;
            }
            _unasMgr.OnSiteMountingChanged -= OnSiteMountingChangedForBodyKind;

            // Disposing stops future ticks, but a Refresh already started by the timer keeps
            // running.
            _credentialPollTimer?.Dispose();
            _credentialPollTimer = null;
        }

        /// <summary>
        /// Ignores the mounting flag and forwards only the site id to the body-kind notifier.
        /// </summary>
        private void OnSiteMountingChangedForBodyKind(string siteId, bool _) => _bodyKindNotifier?.OnSiteEvent(siteId);

        private void OnWifiAdapterChanged(bool v)
        {
            // Adapter changes arrive off the UI thread, so the full status refresh is posted to
            // the dispatcher.
            Dispatcher?.Post(() =>
            {
                RefreshUIStatus();
            });
        }

        private void Init()
        {
            // Event Handlers
            PlatformServices.GlobalContext.OnCredentialChanged += RefreshForChangeSite;
            // Removal leads to RefreshForCredentialRemoved, a finished rotation to
            // OnCredentialRotationCompleted, and any other credential change is handled like a
            // site switch.
            PlatformServices.GlobalContext.OnCredentialRemoved += RefreshForCredentialRemoved;
            PlatformServices.GlobalContext.OnCredentialRotated += OnCredentialRotationCompleted;
            ImageDownloader.OnIconDownloaded += OnIconDownloaded;
            // Websocket credential updates call Refresh without force, so they are subject to the
            // credential timer's throttle.
            _wsMgr.OnCredUpdate = Refresh;
            // The assignment inside the += stores the lambda in _onSessionExpiring and subscribes
            // it in one expression.
            UcsCredentialManager.OnSessionExpiring += _onSessionExpiring = (expireAt) =>
            {
                Dispatcher.Invoke(() =>
                {
                    // Skipped while the credential is unavailable so the expiry warning does not
                    // cover the credential error card.
                    if (PlatformServices.GlobalContext?.CurrentContext?.CredUnavailable == true) return;
                    StdModelSessionState.IsSessionExpiring = true;
                    StdModelSessionState.CurrentSessionExpiryTime = expireAt;
                    PropSessionExpiryTimeText = " " + expireAt.ToLocalTime().ToString("t");
                    // The warning can be closed; the urgent variant below sets this to false and
                    // raises the static OnSessionExpiryUrgent instead of the StdModelSessionState
                    // warning callback.
                    PropSessionExpiryCanClose = true;
                    PropSessionExpiryWarningVisible = true;
                    StdModelSessionState.OnSessionExpiryWarning?.Invoke(expireAt);
                });
            };
            UcsCredentialManager.OnSessionExpiryUrgent += _onSessionExpiryUrgent = (expireAt) =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (PlatformServices.GlobalContext?.CurrentContext?.CredUnavailable == true) return;
                    StdModelSessionState.IsSessionExpiring = true;
                    StdModelSessionState.CurrentSessionExpiryTime = expireAt;
                    PropSessionExpiryTimeText = " " + expireAt.ToLocalTime().ToString("t");
                    PropSessionExpiryCanClose = false;
                    PropSessionExpiryWarningVisible = true;
                    OnSessionExpiryUrgent?.Invoke(expireAt);
                });
            };
            // A reset also clears the timed-out flag and any reauthentication error, so both
            // banners disappear together.
            UcsCredentialManager.OnSessionExpiryReset += _onSessionExpiryReset = () =>
            {
                Dispatcher.Invoke(() =>
                {
                    StdModelSessionState.IsSessionTimedOut = false;
                    StdModelSessionState.IsSessionExpiring = false;
                    StdModelSessionState.CurrentSessionExpiryTime = null;
                    PropSessionExpiryWarningVisible = false;
                    PropSessionExpiryCanClose = false;
                    PropReauthErrorVisible = false;
                    StdModelSessionState.OnSessionExpiryReset?.Invoke();
                });
            };
            // The app-session timeout is raised by UidApi and is not marshalled here. The
            // notification appears only on the first timeout, because HandleSessionExpired sets
            // IsSessionTimedOut.
            PlatformServices.UidApi.OnAppSessionTimeout += _onAppSessionTimeout = () =>
            {
                if (PlatformServices.GlobalContext?.CurrentContext?.CredUnavailable == true) return;
                if (!StdModelSessionState.IsSessionTimedOut)
                    PlatformServices.Notifications?.ShowSessionExpired(PlatformServices.GlobalContext?.CurSiteId);
                HandleSessionExpired(fireTimeoutGuard: false); // SDK listener already set its own guard before invoking us
            };
            // The gateway-path expiry shows no notification here; OnSessionExpiredAny below
            // handles notifications for any site.
            UcsCredentialManager.OnSessionExpired += _onSessionExpired = () =>
            {
                HandleSessionExpired(fireTimeoutGuard: true); // need to arm the SDK guard
            };
            // Notification only: expiry of any site, including non-current ones, leaves the
            // dashboard state unchanged.
            UcsCredentialManager.OnSessionExpiredAny += _onSessionExpiredAny = (siteId) =>
            {
                PlatformServices.Notifications?.ShowSessionExpired(siteId);
            };

            // The host argument is not used; the handler only raises the certificate-changed
            // banner on the UI thread.
            _onConsolePinMismatch = (host) =>
            {
                Identity.Net.Mvvm.BaseCommand.Dispatcher?.Invoke(() =>
                {
                    PropConsoleCertErrorVisible = true;
                });
            };
            MELRAVAN.Common.ConsoleConnection.ConsoleTrustManager.GetInstance().OnPinMismatch += _onConsolePinMismatch;

            // Assigned rather than added, so this instance replaces any earlier ethernet callback
            // on its own wired manager.
            _wiredMgr.OnEthernetChanged = OnEthernetChanged;
            _networkListener.OnNetworkChanged += OnNetworkChanged;
            _networkListener.OnNetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            PlatformServices.Vpn.VpnStateChanged += OnVpnStateChanged;
            SettingBoxModel.OnSmbAutoEnableChanged += RefreshSmbUI;
 
            PlatformServices.Wifi.NotifyWifiAdapterChanged += OnWifiAdapterChanged;

            _unasMgr.OnSmbResult += ShowSmbResult;

            // The first tick comes one interval after start, then it repeats at the same interval.
            // Refresh is throttled and guarded, so overlapping ticks do not stack rotations.
            _credentialPollTimer = new Timer(_ => Refresh(), null, TimeSpan.FromSeconds(Constants.BACKGROUND_CREDENTIAL_POLL_INTERVAL_SEC), TimeSpan.FromSeconds(Constants.BACKGROUND_CREDENTIAL_POLL_INTERVAL_SEC));

            // Notification-access card visibility at startup; RefreshUIStatus updates it later.
            PropShowNotificationsUnavailable = PlatformServices.Notifications?.HasNoticeAccess() == false;

            // The site list must exist before the badge and expiry refreshes, which both iterate
            // PropSites.
            InitSitesInfo();
            RefreshAllRowConnectionBadges();
            RefreshExpiryBannerForCurrentSite();
            Logger.Debug($"init...");
            
            // A pending V3 invite without a global credential goes straight to LoadCredential. The
            // return also skips the reveal animation and the background probes below, including
            // StartListen on the websocket.
            if (CheckIfCredentialPending())
            {
                LoadCredential();
                return;
            }
            
            // The refresh steps run inside the animation callback, so content appears only after
            // the connecting and connected dwells.
            ShowIdpAnimation(() =>
            {
                UpdateData(); // VpnModel.UpdateData and WiFiModel.UpdateData
                RefreshResourceInfo();
                RefreshUIStatus();
                RefreshIcon();
                VpnModel.HandleAutoConnectVpn();
            });

            // Runs on the thread pool and nothing awaits it: wired info, connected checks and
            // Wi-Fi auto-connect come first, and the websocket starts listening last.
            Task.Run(async() =>
            {
                _wiredMgr.RefreshInfo();
                WiFiModel.CheckIfConnected();
                VpnModel.CheckIfConnected();
                await WiFiModel.HandleAutoConnectWifi(false);
                _wsMgr.StartListen();
            });
        }
        

        private void RefreshResourceInfo()
        {
            // ResourceRefreshPlan decides the step order and calls back into the actions below.
            ResourceRefreshPlan.Run(this);
        }

        // IResourceRefreshActions implementations — each delegates to the method below.
        void IResourceRefreshActions.CheckDisconnect() => CheckIfDisconnect();
        void IResourceRefreshActions.RefreshUserToken() => _userTokenMgr.CheckIfUpdateToken();
        void IResourceRefreshActions.RefreshVpn() => VpnModel.RefreshResourceInfo();
        void IResourceRefreshActions.RefreshSmb() => RefreshSmbInfo();
        void IResourceRefreshActions.RefreshLanReachability() => RefreshAllDriveSitesLanReachability();
        void IResourceRefreshActions.RefreshMdm() => RefershMdmInfo();
        void IResourceRefreshActions.RefreshInspection() => RefreshInspectionInfo();
        void IResourceRefreshActions.RefreshWiredAuth() => RefreshWiredAuthInfo();

        public void Refresh(bool force = false)
        {
            Logger.Debug($"refresh {PropCredentialPending}...");
            // While a credential is pending this call has no effect; LoadCredential handles that
            // state.
            if (CheckIfCredentialPending())
                return;

            // A forced refresh cancels any in-flight connect to the selected site first.
            if (force)
            {
                // Cancel on a source that the connecting click has already disposed throws
                // ObjectDisposedException, which is swallowed here.
                try { _connectCts?.Cancel(); } catch { /* already disposed - attempt unwound */ }
                PropIsConnectingSelectedUnas = false;
            }

            // Each call replaces _refreshTask without waiting for the previous one, so
            // WaitForInFlightRefreshAsync reflects only the latest call. The steps run in order,
            // and a failure in any of them is logged, so the task does not fault.
            _refreshTask = Task.Run(async () =>
            {
                try
                {
                    // Can return at once when the timer throttles the rotation or another rotation
                    // is already running; the resource and UI refresh still follow.
                    await RefreshCredentialInfo(force);
                    RefreshResourceInfo();
                    Dispatcher.Invoke(RefreshUIStatus);
                }
                catch (Exception e)
                {
                    Logger.Error($"refresh task faulted", e, Logger.Tag.CRED);
                }
            });
        }

        /// <summary>Returns the refresh task started by the last Refresh call.</summary>
        public Task WaitForInFlightRefreshAsync() => _refreshTask;

        /// <summary>
        /// Runs the same three steps as Refresh without force, awaited by the caller instead of on
        /// a new task. It is not stored in _refreshTask, and exceptions reach the caller.
        /// </summary>
        public async Task RefreshAsync()
        {
            Logger.Debug($"refresh async {PropCredentialPending}...");
            if (CheckIfCredentialPending())
                return;

            await RefreshCredentialInfo();
            RefreshResourceInfo();
            Dispatcher.Invoke(RefreshUIStatus);
        }

        public void RefreshSitesInfo()
        {
            // Returns only when a global context exists and reports IsImported false; a null
            // context makes the comparison false and the method continues.
            if (PlatformServices.GlobalContext?.IsImported == false) return;
            Logger.Debug($"refresh site info {PropCredentialPending}...");
            Logger.Info($"refresh sites info", Logger.Tag.SITE);
            // Keeps the existing rows and their state, dropping rows whose console id is no longer
            // a context key. For example rows {A, B} with contexts {B, C} become {B}, and C is
            // appended in the loop below.
            PropSites = [.. PropSites.Where(site => PlatformServices.GlobalContext?.ContextDict?.ContainsKey(site.ConsoleId) ?? false)];
            // Contexts that have no row yet.
            var sites = PlatformServices.GlobalContext?.ContextDict?
                .Where(context => !PropSites.Any(site => site.ConsoleId.Equals(context.Key)))
                .ToDictionary(context => context.Key, context => context.Value);
            List<SiteInfo> siteInfoList = [.. PropSites];
            foreach (var dataContext in sites)
            {
                var consoleId = dataContext.Key.ToString();
                var expiryStatus = UcsCredentialManager.GetSiteExpiryStatus(consoleId);
                // New rows take the workspace name, falling back to the invite's org name.
                // CredAvailable is not set here; RefreshCurSiteMenuInfo sets it for the current
                // site.
                siteInfoList.Add(new SiteInfo()
                {
                    ConsoleId = consoleId,
                    SiteName = dataContext.Value.GlobalCred?.WorkspaceName ?? dataContext.Value.InviteData?.IdpInfo?.OrgName,
                    SiteIconStr = dataContext.Value.GlobalCred?.WorkspaceIcon,
                    IsCredentialV3 = dataContext.Value.InviteData.IsCredentialV3,
                    ExpiryStatus = expiryStatus
                });
            }

            // Assigned before sorting, so the notification is raised for the new list and
            // SortMultiSites then reorders that same list in place.
            PropSites = siteInfoList;
            SortMultiSites();

            PropIsCurSiteOrg = PlatformServices.GlobalContext?.IsOrg ?? false;
            PropHasOrganization = siteInfoList.Any(site => site.IsCredentialV3);
            PropHasSite = siteInfoList.Any(site => !site.IsCredentialV3);
            PropHasMultipleSites = siteInfoList.Count > 1;
            PropCurUserBitAvatarStr = PlatformServices.GlobalContext?.UserCred?.UserAvatar;
            PropCurOrgIcon = PlatformServices.GlobalContext?.GlobalCred?.WorkspaceIcon;
            PropCurSiteIconStr = PlatformServices.GlobalContext?.GlobalCred?.WorkspaceIcon;
            var name = PlatformServices.GlobalContext?.UserCred?.Name;

            var avatarUrl = PlatformServices.GlobalContext?.UserCred?.UserAvatarUrl;
            // The avatar is rebuilt on every call, unlike RefreshIcon, which first compares name
            // and URL.
            PropCurUserAvatar = new DefaultAvatar(name, in avatarUrl);
        }

        public void RefreshCurSiteMenuInfo()
        {
            try
            {
                // If the current site has no row, FindIndex returns -1 and the indexer throws; the
                // catch logs it and the expiry and badge refreshes below still run.
                int index = PropSites.FindIndex(site => site.ConsoleId.Equals(PlatformServices.GlobalContext?.CurSiteId));
                PropSites[index].SiteName = PlatformServices.GlobalContext?.CurrentContext?.IsImportPending == true ? 
                    PlatformServices.GlobalContext?.CurrentContext?.InviteData?.IdpInfo?.OrgName : 
                    PlatformServices.GlobalContext?.GlobalCred?.WorkspaceName;
                PropSites[index].SiteIconStr = PlatformServices.GlobalContext?.CurrentContext?.IsImportPending == true ? 
                    PlatformServices.GlobalContext?.CurrentContext?.InviteData?.IdpInfo?.OrgIcon :
                    PlatformServices.GlobalContext?.GlobalCred?.WorkspaceIcon;
                // Reads the credential error flag, so RefreshUIStatus must run first;
                // RefreshForChangeSite keeps that order.
                PropSites[index].CredAvailable = !PropCanShowCredentialError;
               
            }
            catch (Exception e)
            {
                Logger.Error($"refresh current site info error", e, Logger.Tag.CRED);
            }

            RefreshAllSiteExpiryStatus();
            RefreshAllRowConnectionBadges();
        }

        // Decides how a CredentialRemoved event moves the dashboard.
        internal enum CredentialRemovedAction { Clear, Refresh, Skip }

        /// <summary>Decides how a CredentialRemoved event moves the dashboard. Last credential
        /// gone -> clear it (clean sign-out, no error); other credentials remain -> rebuild the
        /// remaining list; in-flight credential load -> leave UI alone.</summary>
        internal static CredentialRemovedAction ClassifyCredentialRemoved(
            bool isImported, bool credentialLoading)
        {
            // The isImported check comes first, so (false, true) still gives Clear.
            if (!isImported)
                return CredentialRemovedAction.Clear;
            if (credentialLoading)
                return CredentialRemovedAction.Skip;
            return CredentialRemovedAction.Refresh;
        }

        public void RefreshForCredentialRemoved()
        {
            // A null global context counts as not imported, which gives a clean sign-out.
            switch (ClassifyCredentialRemoved(
                PlatformServices.GlobalContext?.IsImported ?? false,
                PropCredentialLoading))
            {
                case CredentialRemovedAction.Clear:
                    // Last credential removed -> clean sign-out.
                    ClearSignedOutState();
                    break;
                case CredentialRemovedAction.Skip:
                    // A credential load is in flight - not a real removal.
                    return;
                case CredentialRemovedAction.Refresh:
                    Logger.Debug("credential removed refresh....");
                    RefreshForChangeSite();
                    break;
            }
        }

        /// <summary>
        /// Resets identity, site and resource fields to empty on the UI thread. Credential-error
        /// and session flags are left as they are.
        /// </summary>
        private void ClearSignedOutState()
        {
            Logger.Info("all credentials removed - clearing dashboard state", Logger.Tag.SITE);
            Dispatcher.Invoke(() =>
            {
                PropSites = new List<SiteInfo>();
                PropHasOrganization = false;
                PropHasSite = false;
                PropHasMultipleSites = false;
                PropIsCurSiteOrg = false;
                PropCurUserName = null;
                PropCurSiteName = null;
                PropCurUserAvatar = null;
                PropCurUserBitAvatarStr = null;
                PropCurSiteIconStr = null;
                PropCurOrgIcon = null;
                PropCanShowResource = false;
                PropShowLoadingToast = false;
            });
        }

        public void RefreshForChangeSite()
        {
            // Same null handling as RefreshSitesInfo: only an existing context that reports not
            // imported stops the switch.
            if (PlatformServices.GlobalContext?.IsImported == false) return;
            Logger.Debug($"refresh for change site {PropCredentialPending}...");

            if (CheckIfCredentialPending())
            {
                LoadCredential();
                return;
            }

            // When the current V3 credential's org id is still a pending context key, that context
            // is removed and the switch restarts through DoSwitchSite, which calls this method
            // again; this pass stops here.
            if (CheckIfRemovePendingContext())
                return;

            // The websocket stays stopped for the rest of the switch and is restarted below.
            _wsMgr.StopListen();

            Logger.Info($"refresh for sites changed {PlatformServices.GlobalContext?.CurSiteId}", Logger.Tag.SITE);

            // ResetSmbVisable and the animation start on the UI thread. The lambda passed to
            // ShowIdpAnimation runs later, after the dwells or the Linux fast-switch delay.
            Dispatcher.Invoke(() =>
            {
                ResetSmbVisable();
                ShowIdpAnimation(() =>
                {
                    // Data and connection checks come before the site list and UI status, and
                    // RefreshCurSiteMenuInfo comes after RefreshUIStatus because it reads the
                    // credential error flag.
                    UpdateData(); // VpnModel.UpdateData and WiFiModel.UpdateData
                    WiFiModel.CheckIfConnected();
                    VpnModel.CheckIfConnected();
                    RefreshSitesInfo();

                    RefreshResourceInfo();
                    RefreshUIStatus();
                    RefreshIcon();
                    RefreshExpiryBannerForCurrentSite();
                    RefreshCurSiteMenuInfo();

                }, fastSwitch: true);
            });

            // The forced rotation starts without being awaited and runs alongside the animation.
            // Force bypasses the timer throttle but not the in-flight guard.
            _ = RefreshCredentialInfo(forceRefresh: true);
            _wsMgr.StartListen();
            // Marked complete right after scheduling, before the delayed reveal callback has run.
            PlatformServices.GlobalContext?.MarkSiteSwitchCompleted(PlatformServices.GlobalContext.CurSiteId);
        }

        private bool CheckIfCredUnavailable(string siteId)
        {
            var context = PlatformServices.GlobalContext;
            // Only the imported, known and current site is checked; any other site id returns
            // false without asking the credential manager.
            if (context == null || !context.IsImported ||
                context.ContextDict?.ContainsKey(siteId) != true ||
                context.CurSiteId?.Equals(siteId) != true)
                return false;

            if (!_credMgr.CheckIfCredUnavailable(siteId)) return false;

            // Uses the context's error type, falling back to UcsCredNotFound when none is set.
            ShowCredentialError(PlatformServices.GlobalContext?.CredErrorType ?? CredentialErrorType.UcsCredNotFound);
            return true;
        }

        private void ShowCredentialError(CredentialErrorType errorType)
        {
            // Hides resources, admin access, the usable and update cards and every session banner,
            // and clears the shared session state, so the error card is the only status shown.
            PropCanShowResource = false;
            PropCanShowCredentialError = true;
            PropAdminAccessVisible = false;
            PropCanShowCredentialErrorUsable = false;
            PropCanShowUpdate = false;
            PropSessionTimeoutVisible = false;
            PropSessionExpiryWarningVisible = false;
            PropSessionExpiryCanClose = false;
            PropSessionExpiryTimeText = null;
            StdModelSessionState.IsSessionTimedOut = false;
            StdModelSessionState.IsSessionExpiring = false;
            StdModelSessionState.CurrentSessionExpiryTime = null;
            Logger.Warn($"credential not avilable: {errorType}", Logger.Tag.CRED);
            (string titleTip, string tip) = ErrorHandler.GetErrorTipMessage(errorType);
            // Org workspaces always get the sign-in action. For example, a revoked org credential
            // shows the error's own title and text plus the add-new button, while an unlisted org
            // error falls to the generic sign-in failure texts.
            if (PlatformServices.GlobalContext?.IsOrg == true)
            {
                PropCanShowErrorAddNewCred = false;
                PropCredentialErrorAction = Resource.GetString("error.ucs.credential.sign_in");
                switch (errorType)
                {
                    case CredentialErrorType.UcsCredNotFound:
                    case CredentialErrorType.organization_not_found:
                    case CredentialErrorType.identity_hub_not_found:
                    case CredentialErrorType.CODE_CREDENTIAL_USER_HAS_DELETED:
                        PropCredentialErrorTitle = titleTip;
                        PropCredentialErrorMsg = tip;
                        break;
                    case CredentialErrorType.CODE_CREDENTIAL_HAS_REVOKED:
                    case CredentialErrorType.CODE_CREDENTIAL_USER_HAS_DEACTIVATED:
                        PropCredentialErrorTitle = titleTip;
                        PropCredentialErrorMsg = tip;
                        PropCanShowErrorAddNewCred = true;
                        break;
                    default:
                        PropCredentialErrorTitle = Resource.GetString("dashboard.sign_in.fail.title");
                        PropCredentialErrorMsg = Resource.GetString("error.ucs.re_sign");
                        break;
                }
            }
            else
            {
                // Non-org workspaces keep the fixed title and add-new action; only the listed
                // types show the error's own message, and any other type asks for a new
                // credential.
                PropCanShowErrorAddNewCred = true;
                PropCredentialErrorTitle = Resource.GetString("error.credential.unavailable");
                PropCredentialErrorAction = Resource.GetString("error.credential.add_new_credential");
                switch (errorType)
                {
                    case CredentialErrorType.Upgraded:
                    case CredentialErrorType.Deactivated:
                    case CredentialErrorType.ServiceDeactivated:
                    case CredentialErrorType.Deactivated_Revoked:
                    case CredentialErrorType.Revoked:
                    case CredentialErrorType.E_U_STANDARD_CREDENTIAL_INVALID_REVERTED:
                        PropCredentialErrorMsg = tip;
                        break;
                    default:
                        PropCredentialErrorMsg = Resource.GetString("error.credential.ask_new_credential");
                        break;
                }
            }
        }

        private async Task RefreshCredentialInfo(bool forceRefresh = false)
        {
            // Returns before the in-flight guard when the timer says not to refresh; forceRefresh
            // is passed through. This return does not reach MarkCompleted below.
            if (_credRefreshTimer.CheckIfNotRefresh(forceRefresh)) return;
            // Sets the flag to 1 only if it was 0, so a second concurrent caller sees 1 and skips
            // this pass.
            if (Interlocked.CompareExchange(ref _credRefreshInFlight, 1, 0) != 0)
            {
                Logger.Info($"credential rotate already in flight - skipping this pass", Logger.Tag.CRED);
                return;
            }
            try
            {
                // Capture the site id before the rotate round-trip so a site switch during the
                // fetch discards the result instead of applying it to the wrong site.
                string? siteIdAtStart = PlatformServices.GlobalContext?.CurSiteId?.Clone() as string;
                // Pending imports are not rotated. The early return still passes through finally,
                // which marks the timer and clears the guard.
                if (PlatformServices.GlobalContext?.GetContext(siteIdAtStart)?.IsImportPending == true)
                    return;
                Logger.Info($"try rotate credential data", Logger.Tag.CRED);
                // siteIdAtStart may be null; the ! operator only silences the nullability warning.
                var rotateResult = await _credMgr.CheckIfCredentialRotate(siteIdAtStart!);
                RecordCredentialRotateReachability(rotateResult);
                // Only a Changed result goes on to the availability check and icon refresh.
                // Unreachable and unchanged results stop after being scored.
                if (rotateResult != CredentialManager.CredentialRotateResult.Changed) return;
                if (!string.Equals(siteIdAtStart, PlatformServices.GlobalContext?.CurSiteId))
                    return;
                if (CheckIfCredUnavailable(siteIdAtStart!)) return;
                // The icon refresh goes to the thread pool and is not awaited; RefreshIcon
                // marshals its own property changes.
                _ = Task.Run(RefreshIcon);
            }
            catch (Exception e)
            {
                Logger.Error($"refresh credential error", e, Logger.Tag.CRED);
            }
            finally
            {
                // Runs on every path after the guard was taken, so the next poll is never blocked
                // by a returned or failed pass.
                _credRefreshTimer.MarkCompleted();
                Interlocked.Exchange(ref _credRefreshInFlight, 0);
            }
        }

        // Maps a rotate result to the poll-backoff signal: transport failure is a miss, anything else
        // the server answered with or intentionally skipped is a hit. NotAttempted is no signal at all.
        internal static bool? ScoreCredentialRotate(CredentialManager.CredentialRotateResult result) => result switch
        {
            CredentialManager.CredentialRotateResult.NotAttempted => null,
            CredentialManager.CredentialRotateResult.Unreachable => false,
            _ => true
        };

        private void RecordCredentialRotateReachability(CredentialManager.CredentialRotateResult result)
        {
            // NotAttempted scores null, so the timer is left untouched. Unreachable records a miss
            // and any other result records a hit.
            var hit = ScoreCredentialRotate(result);
            if (!hit.HasValue) return;
            var before = _credRefreshTimer.CurrentIntervalSec;
            _credRefreshTimer.RecordOutcome(hit.Value);
            var after = _credRefreshTimer.CurrentIntervalSec;
            // Logs only when the outcome moved the interval, for example "credential rotate poll
            // interval 60s -> 120s" if the timer had gone from 60 to 120.
            if (before != after)
                Logger.Info($"credential rotate poll interval {before}s -> {after}s (last result {result})", Logger.Tag.CRED);
        }
        private void RefreshIcon()
        {
            // Can run on a thread-pool thread. The comparisons are made here, and the avatar and
            // icon changes are marshalled to the UI thread.
            var userCred = PlatformServices.GlobalContext?.UserCred;
            if (!string.Equals(PropCurUserAvatar?.AvatarUrl, userCred?.UserAvatarUrl, StringComparison.Ordinal)
                || !string.Equals(PropCurUserAvatar?.Name, userCred?.Name, StringComparison.Ordinal))
            {
                Dispatcher.Invoke(() =>
                {
                    var name = userCred?.Name;
                    var avatarUrl = userCred?.UserAvatarUrl;
                    PropCurUserAvatar = new DefaultAvatar(name, in avatarUrl);
                });
            }

            // The bit avatar is set directly without the dispatcher; its setter also notifies
            // PropCurUserBitAvatar.
            if (!string.Equals(PropCurUserBitAvatarStr
                , PlatformServices.GlobalContext?.UserCred?.UserAvatar))
            {
                PropCurUserBitAvatarStr = PlatformServices.GlobalContext?.UserCred?.UserAvatar;
            }

            // A null or differing site icon updates both the org icon and the site icon from the
            // same workspace icon.
            if (PropCurSiteIconStr == null
                || !PropCurSiteIconStr.Equals(PlatformServices.GlobalContext?.GlobalCred?.WorkspaceIcon))
            {
                Dispatcher.Invoke(() =>
                {
                    PropCurOrgIcon = PlatformServices.GlobalContext?.GlobalCred?.WorkspaceIcon;
                    PropCurSiteIconStr = PlatformServices.GlobalContext?.GlobalCred?.WorkspaceIcon;
                });
            }
        }

        private void RefreshUIStatus()
        {
            // Writes many bound properties directly, so callers run it through the dispatcher.
            // Pending imports take the site name from the invite's org name.
            PropCurUserName = PlatformServices.GlobalContext?.UserCred?.Name;
            PropCurSiteName = PlatformServices.GlobalContext?.CurrentContext?.IsImportPending == true ?
                PlatformServices.GlobalContext?.InviteData?.IdpInfo?.OrgName :
                PlatformServices.GlobalContext?.GlobalCred?.WorkspaceName;

            PropCanShowCredentialError = PlatformServices.GlobalContext?.CurrentContext?.CredUnavailable == true;
            PropCanShowCredentialErrorUsable = PlatformServices.GlobalContext?.CredErrorType == CredentialErrorType.Expired_Usable;
            PropCanShowUpdate = PlatformServices.GlobalContext?.CredErrorType == CredentialErrorType.Update;

            // CredentialError
            if (PropCanShowCredentialError)
                ShowCredentialError(PlatformServices.GlobalContext?.CredErrorType ?? CredentialErrorType.UcsCredNotFound);

            WiFiModel.RefreshUIStatus();
            VpnModel.RefreshUIStatus();
            ScreenShareModel.RefreshUIStatus();

            PropShowNotificationsUnavailable = PlatformServices.Notifications?.HasNoticeAccess() == false;
            PropCanShowUnas = _unasMgr.HasUnasResource();
            PropCanShowUnasSmb = _unasMgr.HasSmbResource();
            PropCanShowEthernet = _wiredMgr.HasResource();
            PropUnasName = PlatformServices.GlobalContext?.GlobalCred?.ConsoleName;
            PropIsUnasDevice = PlatformServices.GlobalContext?.GlobalCred?.IsUnasDevice == true;

            PropIsUnasConfigProperly = _unasMgr.IsUnasConfigProperly();
            PropIsRemoteAccessEnabled = _userTokenMgr.RemoteAccessEnable;
            // The drive tiles are rebuilt before PropCanShowResource is computed below, because
            // that computation reads PropCanShowBraririaDrive.
            RefreshBraririaDriveSites();
            RefreshSmbUI();
            ReportIssueModel.RefreshUIStatus();

            PropCanShowReportIssue = ReportIssueModel.CanShowReportIssue();

            // With no VPN and no Wi-Fi the no-resource state is set, but the next block can still
            // show resources; for example, no VPN or Wi-Fi but a unas resource gives
            // PropHasNoResource true and PropCanShowResource true.
            if (!VpnModel.PropCanShowVpn && !WiFiModel.PropCanShowWifi)
            {
                PropHasNoResource = true;
                PropCanShowResource = false;
            }
            else
                PropHasNoResource = false;
            if (!PropCanShowCredentialError)
                PropCanShowResource = WiFiModel.PropCanShowWifi || VpnModel.PropCanShowVpn || PropCanShowUnas || PropCanShowBraririaDrive;

            // MDM enroll visibility comes from the manager's last status check, which
            // RefershMdmInfo refreshes.
            PropCanShowMdmEnroll = _mdmMgr.CanEnrollMdm;
            PropCanShowNotice = PropCanShowMdmEnroll;
            PropAdminAccessVisible = ComputeAdminAccessVisible();
        }

        /// <summary>
        /// True when the admin-console entry should be visible — an org workspace, an org admin,
        /// with a live credential and a resolvable org id and login hint.
        /// </summary>
        private bool ComputeAdminAccessVisible()
        {
            bool isOrg  = PlatformServices.GlobalContext?.IsOrg == true;
            bool isAdmin = PlatformServices.GlobalContext?.UserCred?.IsOrganizationAdmin == true;
            string? orgId = GetAdminOrgId();
            string? loginHint = GetAdminLoginHint();
            bool credUnavailable = PlatformServices.GlobalContext?.CurrentContext?.CredUnavailable == true;
            return ShouldShowAdminAccess(isOrg, isAdmin, orgId, loginHint, credUnavailable);
        }

        internal static bool ShouldShowAdminAccess(bool isOrg, bool isAdmin, string? orgId, string? loginHint, bool credUnavailable)
        {
            // Every check must pass; for example an admin in an org workspace whose org id is only
            // whitespace is hidden.
            if (credUnavailable) return false;
            if (!isOrg)          return false;
            if (!isAdmin)        return false;
            if (string.IsNullOrWhiteSpace(orgId))   return false;
            if (string.IsNullOrWhiteSpace(loginHint)) return false;
            return true;
        }

        private static string? GetAdminOrgId()
            => (PlatformServices.GlobalContext?.GlobalCred as GlobalCredentialV3)?.Org?.Id?.Trim();

        // Prefer Email over Username; both on UserCred.
        private static string? GetAdminLoginHint()
        {
            var email = PlatformServices.GlobalContext?.UserCred?.Email;
            // An empty or null Email falls back to Username; the result is trimmed and can still
            // be null.
            var hint = string.IsNullOrEmpty(email)
                ? PlatformServices.GlobalContext?.UserCred?.Username
                : email;
            return hint?.Trim();
        }

        /// <summary>
        /// Builds the list from scratch. Unlike RefreshSitesInfo it sets CredAvailable and uses the
        /// invite data for pending imports.
        /// </summary>
        private void InitSitesInfo()
        {
            List<SiteInfo> siteInfoList = [];
            foreach (var dataContext in PlatformServices.GlobalContext?.ContextDict)
            {
                var consoleId = dataContext.Key.ToString();
                siteInfoList.Add(new SiteInfo()
                {
                    ConsoleId = consoleId,
                    SiteName = dataContext.Value.IsImportPending ? dataContext.Value.InviteData?.IdpInfo?.OrgName : dataContext.Value.GlobalCred?.WorkspaceName,
                    SiteIconStr = dataContext.Value.IsImportPending ? dataContext.Value.InviteData?.IdpInfo?.OrgIcon : dataContext.Value.GlobalCred?.WorkspaceIcon,
                    CredAvailable = !dataContext.Value.CredUnavailable,
                    IsCredentialV3 = dataContext.Value.InviteData.IsCredentialV3,
                    ExpiryStatus = UcsCredentialManager.GetSiteExpiryStatus(consoleId)
                }); 
            }

            PropSites = siteInfoList;
            SortMultiSites();

            PropIsCurSiteOrg = PlatformServices.GlobalContext?.IsOrg ?? false;
            PropHasOrganization = siteInfoList.Any(site => site.IsCredentialV3);
            PropHasSite = siteInfoList.Any(site => !site.IsCredentialV3);
            PropHasMultipleSites = siteInfoList.Count > 1;
        }

        private void SortMultiSites()
        {
            PropSites.Sort((x, y) =>
            {
                // The comparison is negated, so rows with an available credential sort first. For
                // example, an available row named "beta" comes before an unavailable row named
                // "alpha"; ties sort by name, ignoring case.
                int comparison = x.CredAvailable.CompareTo(y.CredAvailable);
                return comparison != 0 ? -comparison : string.Compare(x.SiteName, y.SiteName, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Returns to ResourceRefreshPlan at the first await, so the MDM flag is updated after the
        /// plan has moved on.
        /// </summary>
        private async void RefershMdmInfo()
        {
            if (!FileHelper.IsMdmEnable()) return;
            // False means a normal, non-forced check against the MDM interval.
            if (_mdmRefreshTimer.CheckIfNotRefresh(false)) return;
            await _mdmMgr.CheckEnrollStatus();
            PropCanShowMdmEnroll = _mdmMgr.CanEnrollMdm;
        }

        private void RefreshInspectionInfo()
        {
        // Inspection off means no SSL result card and no certificate checks.
        if (!_inspectionMgr.HasSslResource())
        {
            PropCanShowSslInstalled = false;
            return;
        }

        // Runs on the thread pool: it publishes the current install state first, then checks it
        // again after CheckCertInstallState finishes.
        _ = Task.Run(async () =>
        {
            PropCanShowSslInstalled = _inspectionMgr.IsCertInstalled();
            await _inspectionMgr.CheckCertInstallState();
            PropCanShowSslInstalled = _inspectionMgr.IsCertInstalled();
        });
        }

        /// <summary>
        /// At a site switch, the LAN flag drops to false until RefreshSmbInfo probes again, and
        /// PropDriveSiteRefreshPending stays set until UpdateData's continuation clears it.
        /// </summary>
        private void ResetSmbVisable()
        {
            PropIsUnasUnderLan = false;
            PropDriveSiteRefreshPending = true;
        }

        // SMB mounting is scheduled only when there is an SMB resource, the drive limit is not
        // reached, and at least one site has auto-integrate enabled.
        private void RefreshSmbInfo()
        {
            if (!_unasMgr.HasSmbResource())
            {
                Logger.Info($"RefreshSmbInfo: HasSmbResource=false - no MountDrives scheduled", Logger.Tag.UNAS);
                return;
            }

            // The LAN probe is not awaited; the limit and auto-integrate checks below run without
            // its result.
            _ = Task.Run(async () =>
            {
                PropIsUnasUnderLan = await _unasMgr.IsUnderUnasLan();
            });
            PropIsSmbDrivesLimited = _unasMgr.HasSmbReachedLimit();

            if (PropIsSmbDrivesLimited)
            {
                Logger.Info($"RefreshSmbInfo: HasSmbReachedLimit=true - no MountDrives scheduled", Logger.Tag.UNAS);
                return;
            }

            if (!_unasMgr.Sites.Any(s => s.AutoIntegrateEnabled))
            {
                Logger.Info($"RefreshSmbInfo: no site has AutoIntegrateEnabled - no MountDrives scheduled", Logger.Tag.UNAS);
                return;
            }

            Logger.Info($"RefreshSmbInfo: scheduling MountDrives", Logger.Tag.UNAS);
            _ = Task.Run(_unasMgr.MountDrives);
        }

        // Rebuild the per-site drive tiles from UnasManager.Sites, sorted by site name.
        private void RefreshBraririaDriveSites()
        {
            // New view models are created from the current unas sites on every call and ordered by
            // site name, ignoring case.
            var vms = _unasMgr.Sites
                .Select(s => new DriveSiteVm(s))
                .OrderBy(vm => vm.SiteName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // A fresh collection on every rebuild.
			PropBraririaDriveSites = new ObservableCollection<DriveSiteVm>(vms);

            // Any mountable rule on any site turns the tile on.
            PropCanShowBraririaDrive = _unasMgr.Sites.Any(s => s.HasAnyMountable());
            PropHasMultipleDriveSites = vms.Count > 1;

            // Restore the user's persisted site choice if it resolves to a current VM.
            var persistedId = PlatformServices.GlobalContext?.CurrentContext?.SelectedDriveSiteId;
            // Assigning through the setter persists the resolved id and recomputes the body kind.
            PropSelectedDriveSite = DriveSiteSelection.ResolveSelected(vms, persistedId);
            Logger.Info($"RefreshBraririaDriveSites: vmCount={vms.Count} canShowTile={PropCanShowBraririaDrive} hasMultiple={PropHasMultipleDriveSites} persistedId={persistedId} selectedSiteId={PropSelectedDriveSite?.SiteId}", Logger.Tag.UNAS);
        }

        // Recompute which body the drive tile renders for the currently-selected site.
        // This method is the single mutation path of PropSelectedDriveSiteBodyKind.
        private void RecomputeSelectedDriveSiteBodyKind()
        {
            var siteId = PropSelectedDriveSite?.SiteId;
            UnasSite? site = null;
            if (!string.IsNullOrEmpty(siteId))
            {
                // A linear ordinal search. site stays null when nothing is selected or the
                // selected id is no longer present.
                for (var i = 0; i < _unasMgr.Sites.Count; i++)
                {
                    if (string.Equals(_unasMgr.Sites[i]?.SiteId, siteId, StringComparison.Ordinal))
                    {
                        site = _unasMgr.Sites[i];
                        break;
                    }
                }
            }

            // Mount-service state: whether it reports an unavailable reason and whether a volume is mounted.
            var mount = PlatformServices.MountService;
            var hasUnavailableReason = mount != null && mount.TryGetUnavailableReason(out _);
            // HasActiveMount is asked only when an unavailable reason exists; otherwise it counts
            // as false.
            var hasActiveMount = hasUnavailableReason && mount!.HasActiveMount();
            var mountMechanismUnavailable = DriveSiteBodyKindResolver.IsMountMechanismUnavailable(hasUnavailableReason, hasActiveMount);

            PropSelectedDriveSiteBodyKind = DriveSiteBodyKindResolver.Compute(site, mountMechanismUnavailable);
        }

        private void RefreshAllDriveSitesLanReachability()
        {
            // The probe runs on the thread pool and is not awaited.
            _ = Task.Run(() => _unasMgr.RefreshAllLanReachability());
        }

        private void RefreshSmbUI()
        {
            // The guide shows while mounting or while auto-mount is not enabled. For example
            // IsAutoSmbMount true and no mount running hides it, and a null context shows it.
            PropCanShowSmbGuide = PropIsUnasSmbMounting || PlatformServices.GlobalContext?.CurrentContext?.IsAutoSmbMount != true;
        }

        private void RefreshWiredAuthInfo()
        {
            // avoid touching wired environment unless this org requires 802.1X wired authentication
            if (!_wiredMgr.HasResource()) return;

            _ = Task.Run(() =>
            {
                _wiredMgr.RefreshInfo();
                // Written from the thread pool after the wired refresh completes.
                PropIsEthernetAuthed = _wiredMgr.AuthSuccess;
            });
        }

        private void OnEthernetChanged()
        {
            PropIsEthernetAuthed = _wiredMgr.AuthSuccess;
        }

        private void OnNetworkChanged()
        {
            // The backoff is reset first, so the SMB and reachability refreshes below start after
            // it.
            MELRAVAN.Common.ConsoleConnection.LocalConnector.ResetBackoff();
            RefreshSmbInfo();
            RefreshAllDriveSitesLanReachability();
        }

        private void OnNetworkAvailabilityChanged(bool isAvailable)
        {
            VpnModel.HandleNetworkAvailabilityChanged(isAvailable);
            WiFiModel.HandleNetworkAvailabilityChanged(isAvailable);
            // Network loss changes every row badge, since RefreshAllRowConnectionBadges treats an
            // unavailable network as no connected site.
            Dispatcher?.Invoke(RefreshAllRowConnectionBadges);
        }

        private void OnVpnStateChanged()
        {
            // This callback fires from background handlers; marshal to the UI thread.
            Dispatcher?.Invoke(() => VpnModel.SyncConnectedStateOnExternalChange());
            MELRAVAN.Common.ConsoleConnection.LocalConnector.ResetBackoff();
            RefreshSmbInfo();
            RefreshAllDriveSitesLanReachability();

            // Tunnel routes may settle only after this event; probe again a little later.
            SchedulePostVpnReachabilityRetries();
        }

        // Three delayed probes at 1.5 / 2.5 / 4 s give the route table time to settle after a
        // VPN state change. A newer state change cancels the pending retries.
        private CancellationTokenSource? _postVpnRetryCts;
        private void SchedulePostVpnReachabilityRetries()
        {
            // The new source is stored before the old one is cancelled, so the old loop stops at
            // its next delay while this one keeps going.
            var previous = _postVpnRetryCts;
            var cts = new CancellationTokenSource();
            _postVpnRetryCts = cts;
            previous?.Cancel();
            var token = cts.Token;
            _ = Task.Run(async () =>
            {
                // The delays run one after another, so probes happen about 1.5, 4 and 8 seconds
                // after the event. Cancellation is checked only during a delay; a probe already
                // running finishes.
                foreach (var delayMs in new[] { 1500, 2500, 4000 })
                {
                    try { await Task.Delay(delayMs, token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }

                    // A failed probe is logged and the loop moves on to the next delay.
                    try
                    {
                        MELRAVAN.Common.ConsoleConnection.LocalConnector.ResetBackoff();
                        await _unasMgr.RefreshAllLanReachability().ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        Logger.Error(Logger.UnasLogger, "post-VPN reachability retry failed: ", e, Logger.Tag.UNAS);
                    }
                }
            });
        }

        private void ShowSmbResult(bool success, List<string> driveList)
        {
            // The drive list is formatted into one string for the result card.
            PropSmbResultDrives = CopyHelper.GetListString(driveList);
            PropSmbResultSuccess = success;
            PropCanShowSmbResult = true;
        }

        private void UpdateData()
        {
            // The Wi-Fi and VPN data update synchronously; the SMB info update goes to the thread
            // pool.
            WiFiModel.UpdateData();
            VpnModel.UpdateData();

            _ = Task.Run(() => _unasMgr.UpdateSmbInfo())
                .ContinueWith(t =>
                {
                    // On failure only the pending flag is cleared and the tiles are not rebuilt;
                    // otherwise both happen on the UI thread.
                    if (t.IsFaulted)
                    {
                        Logger.Error("UpdateData: UpdateSmbInfo offload faulted", t.Exception, Logger.Tag.UNAS);
                        Dispatcher?.Post(() => PropDriveSiteRefreshPending = false);
                        return;
                    }
                    Dispatcher?.Post(() =>
                    {
                        PropDriveSiteRefreshPending = false;
                        RefreshBraririaDriveSites();
                    });
                });
        }

        private void OnCredentialRotationCompleted()
        {
            // Runs on the raising thread; only the status refresh is marshalled.
            UpdateData();
            Dispatcher.Invoke(RefreshUIStatus);
        }

        private void OnIconDownloaded(string url)
        {
            if (string.IsNullOrEmpty(url)) return;

            // Binding notifications are raised on the UI thread.
            Identity.Net.Mvvm.BaseCommand.Dispatcher?.Invoke(() =>
            {
                // Re-raises the properties whose current URL equals the downloaded one so bindings
                // load the image again. Comparison is ordinal and case-sensitive.
                if (String.Equals(_curOrgIcon, url, StringComparison.Ordinal))
                    SetProperty(nameof(PropCurOrgIcon));

                if (String.Equals(_curUserAvatar?.AvatarUrl, url, StringComparison.Ordinal))
                    SetProperty(nameof(PropCurUserAvatar));

                if (String.Equals(_curSiteIconStr, url, StringComparison.Ordinal))
                    SetProperty(nameof(PropCurSiteIcon));

                // Takes a snapshot reference, so a list replaced during the loop does not affect
                // it.
                var snapshot = PropSites;
                if (snapshot is not null)
                    foreach (var site in snapshot)
                        if (String.Equals(site?.SiteIconStr, url, StringComparison.Ordinal))
                            site.RaiseOrgIconUrlChanged();
            });
        }

        public void HandleSwitchSite(SiteInfo site)
        {
            // Switches on the calling thread without first showing the loading state, unlike
            // NavigateToSite.
            if (!(PlatformServices.GlobalContext?.IsSiteIdValidToSwitch(site.ConsoleId) ?? false)) return;

            DoSwitchSite(site.ConsoleId);
        }

        /// <summary>
        /// Navigate to a site from outside the dashboard site list. Shows the loading state,
        /// then runs the underlying switch. No-op when the siteId isn't a valid switch target.
        /// </summary>
        public void NavigateToSite(string siteId)
        {
            // Invalid ids and a missing global context both return before any UI change.
            if (!(PlatformServices.GlobalContext?.IsSiteIdValidToSwitch(siteId) ?? false)) return;

            Dispatcher?.Invoke(() =>
            {
                PropCurSiteIdpProvider = DirectoryType.None;
                PropCredentialPending = true;
                PropCredentialLoading = true;
                PropCanShowResource = false;
                PropShowLoadingToast = true;
            });

            // The switch runs on the thread pool after the loading state is shown.
            _ = Task.Run(() => DoSwitchSite(siteId));
        }

        /// <summary>
        /// Runs the actual site switch. Used by <see cref="HandleSwitchSite"/> and
        /// <see cref="NavigateToSite"/>.
        /// </summary>
        private void DoSwitchSite(string siteId)
        {
            // Wi-Fi is told before the global switch and VPN after it; then the dashboard is
            // rebuilt for the new site.
            WiFiModel.HandleSwitchSite();
            PlatformServices.GlobalContext?.SwitchSite(siteId);
            VpnModel.HandleWorkspaceSwitched();
            RefreshForChangeSite();
        }

        public void RefreshAllSiteExpiryStatus()
        {
            if (PropSites == null) return;
            foreach (var site in PropSites)
            {
                // For example, a Warning status on the current site while IsSessionTimedOut is set
                // becomes Expired; other sites keep their own status.
                var status = UcsCredentialManager.GetSiteExpiryStatus(site.ConsoleId);
                // A timed-out session forces the current site's row into the Expired state.
                if (status != SiteExpiryStatus.Expired
                    && StdModelSessionState.IsSessionTimedOut
                    && site.ConsoleId == PlatformServices.GlobalContext?.CurSiteId)
                    status = SiteExpiryStatus.Expired;
                site.ExpiryStatus = status;
            }
        }

        // Each site row derives its connection badge from the VPN and Wi-Fi connected site ids.
        internal void RefreshAllRowConnectionBadges()
        {
            if (PropSites == null) return;
            // When the network is down, no site is the connected one.
            var networkAvailable = _networkListener?.IsNetworkAvailable ?? true;
            var vpnSid = PlatformServices.Vpn?.ConnectedSiteId;
            var wifiSid = PlatformServices.Wifi?.ConnectedSiteId;
            foreach (var site in PropSites)
            {
                // A site is marked only when the network is up and the connected id matches its
                // console id exactly.
                var vpnHere = networkAvailable && vpnSid != null
                    && string.Equals(vpnSid, site.ConsoleId, StringComparison.Ordinal);
                var wifiHere = networkAvailable && wifiSid != null
                    && string.Equals(wifiSid, site.ConsoleId, StringComparison.Ordinal);
                site.BadgeState = RowConnectionStateReducer.Reduce(
                    site.IsSessionExpired, vpnHere, wifiHere);
            }
        }

        private void ApplySessionExpiredState(bool fireTimeoutGuard = false)
        {
            // No session-expired banner when the credential is already unavailable; the
            // credential error card covers that case.
            if (PlatformServices.GlobalContext?.CurrentContext?.CredUnavailable == true)
            {
                Logger.Info($"session expiry suppressed - credential already unavailable", Logger.Tag.CRED);
                return;
            }

            StdModelSessionState.IsSessionExpiring = false;
            StdModelSessionState.IsSessionTimedOut = true;
            // The current site's context also records the timeout.
            var ctx = PlatformServices.GlobalContext?.GetContext(PlatformServices.GlobalContext?.CurSiteId);
            if (ctx != null) ctx.IsSessionTimedOut = true;
            // Arms the UidApi guard only for the gateway path; the SDK path has armed it already.
            if (fireTimeoutGuard) PlatformServices.UidApi.SetSessionTimeoutFired();
            PropSessionExpiryWarningVisible = false;
            PropSessionExpiryCanClose = false;
            PropSessionExpiryTimeText = null;
            PropReauthErrorVisible = false;
            StdModelSessionState.CurrentSessionExpiryTime = null;
            PropSessionTimeoutVisible = true;
            // Expiry rows are re-read so the current site's row shows Expired.
            RefreshAllSiteExpiryStatus();
            StdModelSessionState.OnSessionExpired?.Invoke();
        }

        /// Shared body for the two session-expiry triggers: gateway-path expiry (guard not yet armed,
        /// pass true) vs SDK-path OnAppSessionTimeout (guard already armed, pass false).
        private void HandleSessionExpired(bool fireTimeoutGuard)
        {
            // The early check also skips the forced disconnect below, not just the banner.
            if (PlatformServices.GlobalContext?.CurrentContext?.CredUnavailable == true) return;

            // Apply the UI state on the UI thread.
            Dispatcher.Invoke(() => ApplySessionExpiredState(fireTimeoutGuard));

            // Disconnect all resources without blocking the caller.
            _ = Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    await ForceDisconnectAll();
                }
                catch (Exception e)
                {
                    Logger.Error("ForceDisconnectAll failed on session expiry: " + e.Message, Logger.Tag.CRED);
                }
            });
        }

        private void RefreshExpiryBannerForCurrentSite()
        {
            var consoleId = PlatformServices.GlobalContext?.CurSiteId;
            var status = UcsCredentialManager.GetSiteExpiryStatus(consoleId);

            // An expired current site shows the timeout banner without arming the UidApi guard.
            if (status == SiteExpiryStatus.Expired)
            {
                // Route through ApplySessionExpiredState so the session-expired banner appears.
                ApplySessionExpiredState();
                return;
            }

            // Any status other than Expired clears the timed-out state for the current site.
            StdModelSessionState.IsSessionTimedOut = false;
            PropSessionTimeoutVisible = false;

            bool isWarning = status == SiteExpiryStatus.Warning;
            bool isUrgent = status == SiteExpiryStatus.Urgent;
            PropSessionExpiryWarningVisible = isWarning || isUrgent;
            PropSessionExpiryCanClose = isWarning;
            PropReauthErrorVisible = false;

            if (isWarning || isUrgent)
            {
                var ctx = PlatformServices.GlobalContext?.GetContext(consoleId);
                // UserCredsExpireAt holds Unix milliseconds; a missing value becomes 0, the Unix
                // epoch.
                var expireAt = DateTimeOffset.FromUnixTimeMilliseconds(ctx?.UserCredsExpireAt ?? 0);
                PropSessionExpiryTimeText = " " + expireAt.ToLocalTime().ToString("t");
                StdModelSessionState.IsSessionExpiring = true;
                StdModelSessionState.CurrentSessionExpiryTime = expireAt;
                StdModelSessionState.OnSessionExpiryWarning?.Invoke(expireAt);
            }
            else
            {
                PropSessionExpiryTimeText = null;
                StdModelSessionState.IsSessionExpiring = false;
                StdModelSessionState.CurrentSessionExpiryTime = null;
                StdModelSessionState.OnSessionExpiryReset?.Invoke();
            }
        }

        public void CheckIfDisconnect()
        {
            WiFiModel.CheckIfDisconnect();
            VpnModel.CheckIfDisconnect();
        }

        private async Task ForceDisconnectAll()
        {
            // The disconnects run in order. An exception in one stops the later ones and reaches
            // HandleSessionExpired's catch.
            await WiFiModel.ForceDisconnect();
            await VpnModel.ForceDisconnect();
            await Task.Run(() => _unasMgr.ForceDisconnect());
            await Task.Run(() => _wiredMgr.ForceDisconnect());
        }

        /// <summary>
        /// Brackets MountDrives with the mounting flag and the StdModelSessionState callback, then
        /// hides the guide and returns the mount result.
        /// </summary>
        private async Task<bool> HandleUnasSmb()
        {
            Logger.Info($"handle unas smb mount all drives", Logger.Tag.UNAS);
            StdModelSessionState.OnUnasSmbMounting?.Invoke(true);
            PropIsUnasSmbMounting = true;

            var result = await Task.Run(_unasMgr.MountDrives);

            Logger.Info($"mount all drives result: {result}", Logger.Tag.UNAS);
            PropCanShowSmbGuide = false;
            PropIsUnasSmbMounting = false;
            StdModelSessionState.OnUnasSmbMounting?.Invoke(false);

            return result;
        }

        private DirectoryType FetchCurSiteIdpProvider()
        {
            var info = PlatformServices.GlobalContext?.CurrentContext?.InviteData?.IdpInfo;
            // The invite's provider wins; otherwise the provider persisted for the invite's org id
            // is used, or None.
            var idp = info?.IdpProvider ?? DirectoryType.None;
            if (idp != DirectoryType.None) return idp;
            return PlatformServices.GlobalContext?.GetPersistedIdpProvider(info?.OrgId) ?? DirectoryType.None;
        }

        // Idp-provider backfill for the current site, at most once per site and session.
        // The label only updates when the site is still the current one after the lookup.
        private async Task BackfillCurSiteIdpProviderIfNeeded()
        {
            var siteId = PlatformServices.GlobalContext?.CurSiteId;
            var orgDomain = PlatformServices.GlobalContext?.CurrentContext?.InviteData?.IdpInfo?.OrgDomain;
            var isOrgWorkspace = PlatformServices.GlobalContext?.CurrentContext?.IsOrg == true;
            var current = FetchCurSiteIdpProvider();
            // A null site id counts as already attempted, so no lookup starts.
            var alreadyAttempted = siteId == null || _idpProviderHealAttempted.Contains(siteId);
            if (!IdpProviderResolver.ShouldBackfill(isOrgWorkspace, current, !string.IsNullOrEmpty(orgDomain), alreadyAttempted))
                return;
            // Mark attempted before the network call so concurrent renders don't start duplicate lookups.
            _idpProviderHealAttempted.Add(siteId!);
            var resolved = await IdpLoginManager.Instance.FetchOrgProviderByEntCloud(orgDomain!);
            // A None result is not persisted, and because the site is already marked, it is not
            // retried this session.
            if (resolved == DirectoryType.None)
                return;
            PlatformServices.GlobalContext?.SetIdpProvider(siteId!, resolved);
            Logger.Info($"idp provider backfill site={siteId.GetDesenValue()} resolved={resolved}", Logger.Tag.CRED);
            // The label changes only if the site is still current after the await.
            if (string.Equals(PlatformServices.GlobalContext?.CurSiteId, siteId, StringComparison.Ordinal))
            {
                Dispatcher?.Invoke(() => PropCurSiteIdpProvider = FetchCurSiteIdpProvider());
            }
        }

        private const int RevealAfterDismissMs = 200; // reveal after the toast's dismissal fade
        private const int LinuxSwitchConnectingMinMs = 450; // Linux fast-switch: keep the connecting splash this long
        private const int ConnectingDwellMs = 600;   // connecting state minimum dwell — ensures the "Connecting…" feedback registers
        private const int ConnectedDwellMs = 700;   // connected state dwell before toast dismisses
        private void ShowIdpAnimation(Action? applyOnConnected = null, bool fastSwitch = false)
        {
            // The label starts from what is already known; the backfill below may update it later.
            PropCurSiteIdpProvider = FetchCurSiteIdpProvider();
            // Fire-and-forget. Faults are logged with only the exception type name.
            _ = BackfillCurSiteIdpProviderIfNeeded().ContinueWith(t =>
                    Logger.Warn("idp provider backfill faulted: " + t.Exception?.GetBaseException().GetType().Name, Logger.Tag.CRED),
                TaskContinuationOptions.OnlyOnFaulted);

            // Connecting state — ensures the user always sees feedback during async credential fetch.
            PropCredentialLoading = true;
            PropShowLoadingToast = true;
            PropCredentialPending = true;

            // Linux site switch: skip the connecting->connected dwell.
            if (fastSwitch && applyOnConnected != null && OperatingSystem.IsLinux())
            {
                ShowIdpAnimationFastSwitch(applyOnConnected);
                return;
            }

            // Transition to "Connected" after a minimum dwell, then dismiss.
            Task.Delay(ConnectingDwellMs).ContinueWith(_ =>
            {
                Dispatcher?.Invoke(() =>
                {
                    PropCredentialLoading = false;
                    if (applyOnConnected == null) PropCredentialPending = false;
                });
                Task.Delay(ConnectedDwellMs).ContinueWith(_ =>
                {
                    Dispatcher?.Invoke(() => PropShowLoadingToast = false);
                    if (applyOnConnected == null) return;
                    // Reveal only once the loading toast has faded out.
                    _ = Task.Delay(RevealAfterDismissMs).ContinueWith(_ =>
                        Dispatcher?.Invoke(() =>
                        {
                            try { applyOnConnected(); }
                            catch (Exception e) { Logger.Error("site-switch reveal refresh faulted", e, Logger.Tag.SITE); }
                            PropCredentialPending = false;
                        }));
                });
            });
        }

        // Linux site-switch fast path: apply the content after a short splash, then dismiss
        // the toast and release the pending state after the connected dwell.
        private void ShowIdpAnimationFastSwitch(Action applyOnConnected)
        {
            // Fast timeline: at 450 ms the callback runs and loading ends, and at about 1150 ms
            // the toast hides and pending clears.
            Task.Delay(LinuxSwitchConnectingMinMs).ContinueWith(_ =>
            {
                Dispatcher?.Invoke(() =>
                {
                    try { applyOnConnected(); }
                    catch (Exception e) { Logger.Error("site-switch reveal refresh faulted", e, Logger.Tag.SITE); }
                    PropCredentialLoading = false;
                });
                _ = Task.Delay(ConnectedDwellMs).ContinueWith(_ =>
                    Dispatcher?.Invoke(() =>
                    {
                        PropShowLoadingToast = false;
                        PropCredentialPending = false;
                    }));
            });
        }

        private bool CheckIfCredentialPending()
        {
            Logger.Debug($"check if credential pending...");
            // Pending only when the invite is V3 and no global credential exists yet. For example,
            // a V3 invite with a credential already present returns false and leaves the flag
            // untouched.
            if (PlatformServices.GlobalContext?.InviteData?.IsCredentialV3 != true || PlatformServices.GlobalContext?.GlobalCred != null)
                return false;

            PropCredentialPending = true;
            return true;
        }

        private bool CheckIfRemovePendingContext()
        {
            // Matches a V3 credential whose org id is still a context key, which
            // RefreshForChangeSite treats as a leftover pending import.
            if (PlatformServices.GlobalContext?.GlobalCred is GlobalCredentialV3 credential &&
                PlatformServices.GlobalContext?.ContextDict?.ContainsKey(credential?.Org?.Id) == true)
            {
                Logger.Info($"remove identity hub pending import context...");
                PlatformServices.GlobalContext?.RemoveCredential(credential?.Org?.Id, isReplace: false);
                // Switches to the credential's StandardId, which re-enters RefreshForChangeSite.
                DoSwitchSite(credential?.StandardId);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Pre-login: show the org's icon/name in the card title from invite data.
        /// After login completes, RefreshSitesInfo replaces it with the real site data.
        /// </summary>
        private void ShowLoadingCredential()
        {
            Logger.Info($"loading identity hub credential...", Logger.Tag.CRED);
            // The placeholder row uses the org id as its console id and is marked V3.
            var site = new SiteInfo()
            {
                ConsoleId = PlatformServices.GlobalContext?.CurrentContext.InviteData?.IdpInfo?.OrgId,
                SiteName = PlatformServices.GlobalContext?.CurrentContext.InviteData?.IdpInfo?.OrgName,
                SiteIconStr = PlatformServices.GlobalContext?.CurrentContext.InviteData?.IdpInfo?.OrgIcon,
                IsCredentialV3 = true
            };

            // Added only when Contains reports no equal row; the list is changed in place, so no
            // change notification is raised for it.
            if (!PropSites.Contains(site)) PropSites.Add(site);

            PropCurUserName = null;
            PropCurSiteName = site.SiteName;
            PropCurOrgIcon = site.SiteIconStr;
        }

        /// <summary>
        /// True when the import failed but the import state generation moved while it ran,
        /// i.e. a newer import superseded this one.
        /// </summary>
        internal static bool IsImportSuperseded(bool success, int generationAtStart, int generationNow)
        {
            // For example (false, 3, 4) is superseded, while (true, 3, 4) and (false, 3, 3) are
            // not.
            return !success && generationAtStart != generationNow;
        }

        private async Task<(bool success, bool superseded)> LoadCredentialCore()
        {
            var ictx = PlatformServices.ImportContext;
            try
            {
                // The import context is bound to the current site's context before the generation
                // is read.
                ictx.DataContext = PlatformServices.GlobalContext?.CurrentContext;

                // Capture the import state generation to detect a newer import superseding this one.
                var generation = ictx.StateGeneration;
                ictx.StartImportCredStats();
                ictx.DataContext.ResetErrorType();
                var success = await _credMgr.ImportCredV2();
                // The generation is compared after the import returns; only a failed import can be
                // superseded.
                return (success, IsImportSuperseded(success, generation, ictx.StateGeneration));
            }
            catch (Exception e)
            {
                Logger.Error($"loading credential in dashboard error: ", e);
                // An exception counts as an ordinary failure, not a superseded one.
                return (false, false);
            }
            finally
            {
                // The stats always end, whether the import succeeds, fails or throws.
                ictx?.EndImportCredStats();
            }
        }

        /// <summary>
        /// Removes a context that is still tagged IsImportPending=true, so a failed import does
        /// not leave a pending row behind.
        /// </summary>
        private static void RemovePendingImportRow(string? orgId, string reason)
        {
            // Only contexts still marked IsImportPending are removed; a missing id or missing
            // context does nothing.
            if (string.IsNullOrEmpty(orgId)
                || PlatformServices.GlobalContext?.ContextDict?.TryGetValue(orgId, out var ctx) != true
                || ctx?.IsImportPending != true)
                return;
            Logger.Info($"removing pending import context after {reason} (orgId={orgId.GetDesenValue()})", Logger.Tag.CRED);
            PlatformServices.GlobalContext!.RemoveCredential(orgId, false);
        }

        /// <summary>
        /// True when the pending import is too old to replay. The row is retired and the
        /// re-sign panel is shown instead of replaying a likely-spent sign-in code.
        /// </summary>
        private bool TryRetireStalePendingImport()
        {
            var ctx = PlatformServices.GlobalContext?.CurrentContext;
            // A replayable pending import returns false and loading continues. The pending flag,
            // last sync time and current time in seconds decide it.
            if (CredentialManager.IsPendingImportReplayable(
                ctx?.IsImportPending == true,
                ctx?.LastSyncTime ?? 0,
                TimeHelper.GetTimestampSec()))
                return false;

            Logger.Info(
                $"pending import older than the 300s replay " +
                $"window - retiring it instead of replaying a likely-spent sign-in code", Logger.Tag.CRED);
            RemovePendingImportRow(ctx?.InviteData?.IdpInfo?.OrgId, "stale pending import");

            PropCredLoginError = true;
            // UcsResign also makes RetrySignIn restart the sign-in flow instead of reloading.
            PropCredLoginErrorType = CredentialErrorType.UcsResign; // re-sign panel, no retry loop
            PropShowLoadingToast = false;
            PropCredentialLoading = false;
            return true;
        }

        /// <summary>Maps the import error onto the login-failure panel's presentation type:
        /// UcsResign and ServiceUnavailable keep their own text, anything else shows the
        /// network timeout text.</summary>
        internal static CredentialErrorType ClassifyLoginFailure(CredentialErrorType importError) =>
            importError switch
            {
                CredentialErrorType.UcsResign => CredentialErrorType.UcsResign,
                CredentialErrorType.ServiceUnavailable => CredentialErrorType.ServiceUnavailable,
                _ => CredentialErrorType.NetworkTimeout,
            };

        /// <summary>
        /// Decides what the login view's Retry button does: UcsResign restarts the sign-in flow,
        /// anything else reloads the credential.
        /// </summary>
        internal static SignInRetryAction ClassifySignInRetry(CredentialErrorType errorType) =>
            errorType == CredentialErrorType.UcsResign
                ? SignInRetryAction.RestartSignIn
                : SignInRetryAction.ReloadCredential;

        internal enum SignInRetryAction { ReloadCredential, RestartSignIn }

        public async Task RetrySignIn()
        {
            // Classifies the type the failure panel currently shows.
            if (ClassifySignInRetry(PropCredLoginErrorType) == SignInRetryAction.RestartSignIn)
            {
                // Restart the sign-in flow so a fresh code is issued.
                Logger.Info(
                    $"sign-in retry after UcsResign - restarting the sign-in flow for a fresh code",
                    Logger.Tag.CRED);
                // A fresh sign-in goes through the welcome window; no credential load is
                // attempted.
                AppModel.GetInstance().ShowWelcomeWindowWithOrgDomain();
                return;
            }
            await LoadCredential();
        }

        public async Task LoadCredential()
        {
            Logger.Info($"loading credential in dashboard...");

            PropCurSiteIdpProvider = FetchCurSiteIdpProvider();

            // A stale import is retired before any loading state is shown.
            if (TryRetireStalePendingImport())
                return;

            PropCredentialLoading = true;
            PropShowLoadingToast = true;
            PropCredLoginError = false;
            PropCanShowResource = false;
            // Shows the invite's org name and icon while loading.
            ShowLoadingCredential();

            // Count concurrent loads so a superseded pass only clears the loading state
            // when no other load is still running.
            Interlocked.Increment(ref _loadCredentialInFlight);
            try
            {
                // The counter stays raised for the whole body, including the delayed success
                // handling, and drops even if the body throws.
                await LoadCredentialBody();
            }
            finally
            {
                Interlocked.Decrement(ref _loadCredentialInFlight);
            }
        }

        private async Task LoadCredentialBody()
        {
            var (success, superseded) = await LoadCredentialCore();
            Logger.Info($"load credential result: {success}");

            // A newer import superseded this one: leave the dashboard state to it.
            if (superseded)
            {
                Logger.Info($"load credential superseded by a newer import - leaving the dashboard state to it", Logger.Tag.CRED);
                // Clear the loading state only when no other load is still running.
                if (Volatile.Read(ref _loadCredentialInFlight) <= 1)
                {
                    PropShowLoadingToast = false;
                    PropCredentialLoading = false;
                }
                return;
            }

            if (success)
            {
                // Credential is back — reset the session timeout banner state.
                MELRAVAN.Common.Platform.PlatformServices.UidApi?.ResetSessionTimeoutGuard();
                PropSessionTimeoutVisible = false;
                // The credential is added on the thread pool; pending clears only after it
                // finishes.
                await Task.Run(_credMgr.AddNewCredential);
                PropCredentialPending = false;

                // Dismiss loading toast after a brief success display
                Task.Delay(ConnectedDwellMs).ContinueWith(_ =>
                    Identity.Net.Mvvm.BaseCommand.Dispatcher?.Invoke(() => PropShowLoadingToast = false));
            }
            else
            {
                // Drop the pending row of a failed import that needs a new sign-in.
                if (PlatformServices.ImportContext?.CredErrorType == CredentialErrorType.UcsResign)
                    RemovePendingImportRow(PlatformServices.ImportContext?.InviteData?.IdpInfo?.OrgId, "UcsResign");
                PropCredLoginError = true;
                // Reads ImportContext without a null check, unlike the line above.
                PropCredLoginErrorType = ClassifyLoginFailure(PlatformServices.ImportContext.CredErrorType);
                PropShowLoadingToast = false;
            }

            Logger.Debug($"loading completed...");
            // Reached on both success and failure, but not on a superseded load.
            PropCredentialLoading = false;
        }

        public System.Windows.Input.ICommand CmdOpenAdminConsole
        {
            get
            {
                // The org id and login hint are read when the command executes, not when the
                // property is read.
                return new RelayCommand(() =>
                {
                    string? orgId     = GetAdminOrgId();
                    string? loginHint = GetAdminLoginHint();
                    LaunchAdminConsole(AdminConsoleUrlBuilder.BuildForCurrentEnv(loginHint, orgId),
                                       orgId, loginHint, Processor.StartWebUrl);
                }, CanExecute);
            }
        }

        internal static void LaunchAdminConsole(string? url, string? orgId, string? loginHint, Action<string> launch)
        {
            // A missing URL is logged with presence flags only and opens nothing.
            if (string.IsNullOrEmpty(url))
            {
                Logger.Error($"admin console deeplink not built: orgIdPresent={!string.IsNullOrEmpty(orgId)} loginHintPresent={!string.IsNullOrEmpty(loginHint)}",
                             Logger.Tag.CRED);
                return;
            }
            Logger.Info($"open admin console in browser: orgId={orgId} loginHintPresent=true",
                        Logger.Tag.CRED);
            // The launch action is passed in; CmdOpenAdminConsole passes Processor.StartWebUrl.
            launch(url);
        }
        public System.Windows.Input.ICommand CmdConnectUnas
        {
            get
            {
                return new RelayCommand(async () =>
                {
                    Logger.Info($"connecting unas", Logger.Tag.UNAS);

                    // A direct jump takes the user token id and skips the connecting spinner.
                    if (_unasMgr.CanDirectJump())
                    {
                        var userTokenId = await MELRAVAN.Common.ConsoleConnection.UserTokenManager.Instance.GetUserTokenId();
                        _unasMgr.JumpUnas(userTokenId);
                        return;
                    }

                    // The spinner covers the Connect call on the thread pool.
                    PropIsUnasConnecting = true;
                    await Task.Run(_unasMgr.Connect);
                    PropIsUnasConnecting = false;
                }, CanExecute);
            }
        }

        public System.Windows.Input.ICommand CmdCancelConnectUnas
        {
            get
            {
                return new RelayCommand(async () =>
                {
                    Logger.Info($"cancel connecting unas", Logger.Tag.UNAS);
                    // The spinner is cleared at once, without waiting for the Connect call to
                    // return.
                    _unasMgr.CancelConnect();
                    PropIsUnasConnecting = false;

                }, CanExecute);
            }
        }

        /// <summary>
        /// Connects to the selected drive site. Each click owns its own cancellation source;
        /// a newer click or a cancel supersedes the previous one.
        /// </summary>
        public System.Windows.Input.ICommand CmdConnectSelectedUnas
        {
            get
            {
                return new RelayCommand(async () =>
                {
                    // The selection is read once, so a change during the await does not affect
                    // this click.
                    var selected = PropSelectedDriveSite;
                    if (selected?.Site == null) return;
                    Logger.Info($"jump to selected unas site={selected.SiteId}", Logger.Tag.UNAS);

                    // Each click owns a local token stored in _connectCts, so cancel-then-retry
                    // never uses an already disposed source.
                    var localCts = new System.Threading.CancellationTokenSource();
                    // The previous click's source is cancelled and disposed before this one is
                    // stored. For example, clicking site A then site B cancels A; A's finally then
                    // sees B's source stored and leaves the spinner to B.
                    _connectCts?.Cancel();
                    _connectCts?.Dispose();
                    _connectCts = localCts;
                    PropIsConnectingSelectedUnas = true;
                    try
                    {
                        await _unasMgr.JumpUnas(selected.Site, localCts.Token);
                    }
                    finally
                    {
                        // A newer click may have superseded this one; then it owns the spinner.
                        if (ReferenceEquals(_connectCts, localCts))
                        {
                            PropIsConnectingSelectedUnas = false;
                            _connectCts = null;
                        }
                        localCts.Dispose();
                    }
                }, CanExecute);
            }
        }

        /// <summary>
        /// Cancels the in-flight connect to the selected drive site and clears the spinner.
        /// </summary>
        public System.Windows.Input.ICommand CmdCancelConnectSelectedUnas
        {
            get
            {
                return new RelayCommand(() =>
                {
                    Logger.Info($"cancel jump to selected unas", Logger.Tag.UNAS);
                    // Cancels without disposing or clearing the field; the connecting click's
                    // finally does both.
                    try { _connectCts?.Cancel(); } catch { /* already disposed - jump unwound */ }
                    PropIsConnectingSelectedUnas = false;
                }, CanExecute);
            }
        }

        /// <summary>
        /// Enables auto-integration on the currently-selected drive site.
        /// </summary>
        public System.Windows.Input.ICommand CmdEnableSelectedSiteAutoIntegrate
        {
            get
            {
                return new RelayCommand(async () =>
                {
                    var selected = PropSelectedDriveSite;
                    if (selected == null)
                    {
                        Logger.Warn($"CmdEnableSelectedSiteAutoIntegrate: PropSelectedDriveSite is null - click ignored. PropBraririaDriveSites.Count={PropBraririaDriveSites?.Count ?? -1}", Logger.Tag.UNAS);
                        return;
                    }
                    // Unhealthy sites are refused and logged, not enabled.
                    if (!selected.CanEnableAutoIntegrate)
                    {
                        Logger.Warn($"CmdEnableSelectedSiteAutoIntegrate: site={selected.SiteId} is unhealthy (HasError or Health.Available=false) - enable refused", Logger.Tag.UNAS);
                        return;
                    }

                    Logger.Info($"CmdEnableSelectedSiteAutoIntegrate: click enable auto-integrate site={selected.SiteId} name={selected.SiteName}", Logger.Tag.UNAS);
                    await _unasMgr.SetSiteAutoIntegrateEnabled(selected.SiteId, true);
                }, CanExecute);
            }
        }

        public System.Windows.Input.ICommand CmdAddNewCredential
        {
            get
            {
                return new RelayCommand(() =>
                {
                    Logger.Warn($"add new credential", Logger.Tag.CRED);
                    // Opens the welcome window whether or not a credential error is showing.
                    AppModel.GetInstance().ShowWelcomeWindowWithOrgDomain();
                }, CanExecute);
            }
        }

        public System.Windows.Input.ICommand CmdReauthenticate
        {
            get
            {
                return new RelayCommand(async () =>
                {
                    Logger.Info($"reauthenticate from session expiry warning", Logger.Tag.CRED);
                    // Clear any prior reauth failure before retrying.
                    PropReauthErrorVisible = false;
                    // Failure shows the second item of the idp error tip, the message rather than
                    // the title.
                    var authed = await ReauthenticateViaIdp();
                    if (!authed)
                    {
                        PropReauthErrorMessage = ErrorHandler.GetErrorTipMessage(_idpMgr.IdpError).Item2;
                        PropReauthErrorVisible = true;
                    }
                }, CanExecute);
            }
        }

        public System.Windows.Input.ICommand CmdDismissExpiryWarning
        {
            get
            {
                return new RelayCommand(() =>
                {
                    Logger.Info($"user dismissed session expiry warning", Logger.Tag.CRED);
                    // Only the banner hides; StdModelSessionState is unchanged, so the next expiry
                    // event shows it again.
                    PropSessionExpiryWarningVisible = false;
                    PropReauthErrorVisible = false;
                }, CanExecute);
            }
        }

        /// <summary>
        /// Dismisses the console certificate-changed banner. The OS cert store is not
        /// modified by this command.
        /// </summary>
        public System.Windows.Input.ICommand CmdDismissConsoleCertError
        {
            get
            {
                return new RelayCommand(() =>
                {
                    Logger.Info($"user dismissed console certificate-changed banner", Logger.Tag.SSL);
                    PropConsoleCertErrorVisible = false;
                }, CanExecute);
            }
        }

        public System.Windows.Input.ICommand CmdSessionTimeoutSignIn
        {
            get
            {
                return new RelayCommand(async () =>
                {
                    Logger.Info($"sign in from session timeout banner", Logger.Tag.CRED);
                    // Reset the guard so later timeouts for the new sign-in raise the banner again.
                    MELRAVAN.Common.Platform.PlatformServices.UidApi?.ResetSessionTimeoutGuard();
                    PropReauthErrorVisible = false;
                    var authed = await ReauthenticateViaIdp();
                    if (!authed)
                    {
                        PropReauthErrorMessage = ErrorHandler.GetErrorTipMessage(_idpMgr.IdpError).Item2;
                        PropReauthErrorVisible = true;
                    }
                }, CanExecute);
            }
        }

        private Task<bool> ReauthenticateViaIdp()
        {
            // Delegates to the idp login manager.
            return _idpMgr.ReauthenticateViaIdp();
        }

        public System.Windows.Input.ICommand CmdMdmEnroll
        {
            get
            {
                return new RelayCommand(() =>
                {
                    Logger.Info($"click to mdm enroll", Logger.Tag.MDM);
                    // Enrollment runs synchronously in the command.
                    _mdmMgr.Enroll();
                }, CanExecute);
            }
        }

        public System.Windows.Input.ICommand CmdUnasSmbMount
        {
            get
            {
                return new RelayCommand(async() =>
                {
                    var context = PlatformServices.GlobalContext;
                    // Auto-mount is turned on first, so a later RefreshSmbUI keeps the guide
                    // hidden once the mount finishes.
                    if (context != null) context.CurrentContext.IsAutoSmbMount = true;

                    // Off the LAN no mount runs; only the guide is hidden.
                    if (PropIsUnasUnderLan)
                    {
                        await HandleUnasSmb();
                    }
                    else PropCanShowSmbGuide = false;
                    
                }, CanExecute);
            }
        }
    }
}
