/*
 * Runs the Linux VPN tunnel for the current credential context. It builds the list of VPN sites
 * the user can reach and picks the selected site from the global and user credentials. It answers
 * availability and mode queries, and it connects or disconnects through an IVpnClient made by the
 * platform factory. Connect, Disconnect and the background endpoint-change reconnect all hold one
 * semaphore while they run, and they share _cts, _vpnClient and the connected-site ids. Every
 * connect first tears down any earlier tunnel through DisconnectCore, and only a successful
 * connect records the connected ids. Resource-check events compare the previous and current
 * contexts of the connected credential and then ask for a shutdown, a reload or a reconnect.
 */
using Identity.Net;
using Identity.Net.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MELRAVAN.Common;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Json;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Network;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.Vpn;
using MELRAVAN.Common.Vpn.Wireguard;
using MELRAVAN.Feature;
using MELRAVAN.Feature.VpnSession;

namespace MELRAVAN.Platform.Linux
{
    /// <summary>
    /// The selected-site fields are written by UpdateVpnData, SwitchCurrentVpn, GetConnectedVpnInfo
    /// and RefreshConnectedVpnInfo, and ConnectCore reads _curVpnGlobalInfo to find the server
    /// endpoint it checks before connecting.
    /// </summary>
    internal sealed class LinuxVpnService : IVpnService
    {
        /// <summary>
        /// In org mode FetchOrgVpnList fills this list and _vpnUserInfoList together, so entry i of
        /// each list refers to the same site; in personal mode each list comes straight from its
        /// own credential.
        /// </summary>
        private List<VpnGlobalInfo> _vpnGlobalInfoList;
        private List<VpnUserInfo> _vpnUserInfoList;
        private VpnGlobalInfo _curVpnGlobalInfo;
        private VpnUserInfo _curVpnUserInfo;
        /// <summary>
        /// Single-slot gate held by Connect, Disconnect and ReconnectForEndpointChange for their
        /// whole run; DisconnectCore does not take it, and it is only called while one of those
        /// holders already owns it.
        /// </summary>
        private readonly SemaphoreSlim _sem = new(initialCount: 1, maxCount: 1);
        /// <summary>
        /// Cancellation source for the connect in progress, created for each attempt; CancelConnect
        /// signals it and CheckIfCanceled reads it after each await.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// The client from the last connect attempt stays here after a disconnect, so the next
        /// DisconnectCore and OnResourceCheck can still ask it about split mode and connection
        /// state.
        /// </summary>
        private IVpnClient _vpnClient;

        internal const int TeardownPollWindowMs = 70000;
        internal const int TeardownMaxAttempts = 2;

        /// <summary>
        /// Fixed locations checked first; if none of them exists, LinuxProcessUtil.LocateBinary is
        /// asked for the binary by name.
        /// </summary>
        private static readonly string[] WgQuickPaths = { "/usr/bin/wg-quick", "/bin/wg-quick" };

        /// <summary>
        /// Takes a snapshot of interface presence before any handler is attached, so the first
        /// network change raises VpnStateChanged only if presence really flipped.
        /// </summary>
        public LinuxVpnService()
        {
            ResourceContext.OnResourceCheck += OnResourceCheck;
            _lastKnownVpnConnected = IsAnyVpnInterfacePresent;
            // Whenever this service raises VpnStateChanged itself, the snapshot is refreshed, so a
            // later network event does not announce the same transition a second time.
            VpnStateChanged += SyncLastKnownVpnConnected;
            NetworkListener.GetInstance().OnNetworkChanged += RaiseVpnStateChangedIfChanged;
        }

        private void SyncLastKnownVpnConnected()
        {
            _lastKnownVpnConnected = IsAnyVpnInterfacePresent;
        }

        /// <summary>
        /// Example: the snapshot is false and a VPN interface appears, so this logs, stores true
        /// and raises the event; a later network change with the interface still present returns
        /// early.
        /// </summary>
        private void RaiseVpnStateChangedIfChanged()
        {
            var cur = IsAnyVpnInterfacePresent;
            if (cur == _lastKnownVpnConnected) return;
            Logger.Info($"LinuxVpnService: network changed, vpn-connected prev={_lastKnownVpnConnected} cur={cur}", "[VPN]");
            _lastKnownVpnConnected = cur;
            VpnStateChanged?.Invoke();
        }

        public List<VpnGlobalInfo> VpnGlobalInfoList => _vpnGlobalInfoList;
        public VpnGlobalInfo CurVpnGlobalInfo => _curVpnGlobalInfo;
        public VpnUserInfo CurVpnUserInfo => _curVpnUserInfo;
        public event System.Action OnCurVpnChanged;
        public event System.Action VpnStateChanged;

        /// <summary>
        /// True only for an org context whose global credential is GlobalCredentialV3 with
        /// Splitting.Enabled set to true; personal contexts and other credential types fall to the
        /// wg-quick path.
        /// </summary>
        public bool IsSplitEnabled =>
            PlatformServices.GlobalContext?.IsOrg == true &&
            PlatformServices.GlobalContext.GlobalCred is GlobalCredentialV3 cv3 && cv3?.Services?.Vpn?.Splitting?.Enabled == true;

        private static bool IsWgQuickPresent()
        {
            foreach (var p in WgQuickPaths)
            {
                if (File.Exists(p)) return true;
            }
            return LinuxProcessUtil.LocateBinary("wg-quick") != null;
        }

        /// <summary>
        /// Returns true when the VPN cannot run. In split mode it is unavailable only when an agent
        /// executable path is configured but the file is missing, and then reinstallApp is set; an
        /// empty path counts as available. Otherwise it is unavailable when wg-quick cannot be
        /// found, and reinstallApp stays false.
        /// </summary>
        public bool TryGetUnavailableReason(out bool reinstallApp)
        {
            reinstallApp = false;
            string peendPath = null;
            if (IsSplitEnabled)
            {
                peendPath = PlatformServices.SplitVpnAgentPaths?.AgentExecutable;
                if (!string.IsNullOrEmpty(peendPath) && !File.Exists(peendPath))
                {
                    reinstallApp = true;
                    return true;
                }
                return false;
            }
            var wgQuickPresent = IsWgQuickPresent();
            return !wgQuickPresent;
        }

        /// <summary>
        /// This is not the negation of IsSplitEnabled: both are false for personal or non-V3
        /// contexts, and this is true only for an org V3 credential whose Enabled flag is null or
        /// false.
        /// </summary>
        public bool IsOrgSplitDisabled =>
            PlatformServices.GlobalContext?.IsOrg == true &&
            PlatformServices.GlobalContext.GlobalCred is GlobalCredentialV3 cv3 && cv3?.Services?.Vpn?.Splitting?.Enabled != true;

        /// <summary>
        /// True when split mode is on and at least one tunnel or bypass rule exists; null rule
        /// lists count as empty.
        /// </summary>
        public bool HasSplitVpnRules
        {
            get
            {
                if (!IsSplitEnabled) return false;
                var cred = PlatformServices.GlobalContext?.GlobalCred as GlobalCredentialV3;
                if (cred?.Services?.Vpn?.Splitting?.Tunnel?.Count > 0) return true;
                if (cred?.Services?.Vpn?.Splitting?.Bypass?.Count > 0) return true;
                return false;
            }
        }

        public bool IsUidVpnConnected => IsAnyVpnInterfacePresent;

        /// <summary>
        /// False when no network monitor is registered, as well as when the monitor reports no
        /// connected VPN interface.
        /// </summary>
        private bool IsAnyVpnInterfacePresent =>
            PlatformServices.NetworkMonitor?.FetchConnectedVpnInterfaceInfo() != null;

        /// <summary>
        /// The checks run in this order: missing context, an MFA-hidden invite, an unavailable
        /// credential, and only then the group-based access test.
        /// </summary>
        public bool HasVpnResource()
        {
            var ctx = PlatformServices.GlobalContext?.CurrentContext;
            if (ctx == null) return false;
            if (IsHiddenByMfaWithoutIdp(ctx.InviteData, ctx.GlobalCred)) return false;
            if (ctx.CredUnavailable) return false;
            return HasVpnAccess(ctx.GlobalCred, ctx.UserCred, ctx.IsOrg);
        }

        /// <summary>
        /// Personal credentials check group membership against the single VPN entry. Org
        /// credentials grant access if any V3 site passes the group check. A site the user has no
        /// per-site info for is still checked, with IsByUser taken as false; FetchOrgVpnList
        /// instead skips such sites. A user credential that is not UserCredentialV3 gets no org
        /// access.
        /// </summary>
        internal static bool HasVpnAccess(GlobalCredential global, UserCredential user, bool isOrg)
        {
            if (global?.FetchVpnHasResource() != true) return false;
            if (user?.FetchVpnInfo() == null) return false;

            if (!isOrg)
            {
                return UserGroupManager.IsUserUnderResourceGroup(
                    user.FetchVpnInfo().IsByUser, user.Groups,
                    global.FetchVpnInfo()?.Groups, global.UserGroups);
            }

            var sites = global.FetchVpnList();
            if (sites == null || sites.Count == 0) return false;
            if (!(user is UserCredentialV3 userV3)) return false;

            foreach (var site in sites)
            {
                if (!(site is VpnGlobalInfoV3 v3)) continue;
                var userSite = userV3?.FetchVpnInfo(v3.SiteId);
                if (UserGroupManager.IsUserUnderResourceGroup(
                    userSite?.IsByUser ?? false, user.Groups,
                    v3.Groups, global.UserGroups))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Hides VPN only for an invite marked as a non-IdP import whose credential enforces MFA.
        /// V3 credentials read the service-level flag; other credentials read the flag on their VPN
        /// info.
        /// </summary>
        private static bool IsHiddenByMfaWithoutIdp(InvitationData invite, GlobalCredential cred)
        {
            if (invite == null) return false;
            if (!invite.IsNonIdpImport) return false;
            if (cred is GlobalCredentialV3 v3) return v3.Services?.Vpn?.MfaEnforced == true;
            return cred?.FetchVpnInfo()?.MfaEnforced == true;
        }

        public bool CanSetVpnProxy()
        {
            if (IsOrgSplitDisabled) return false;
            // A selected site without subnets leaves nothing to route selectively, so proxy mode
            // is not offered.
            return (_curVpnGlobalInfo?.Subnets?.Count ?? 0) > 0;
        }

        /// <summary>
        /// Precedence: org with split disabled means global, no subnets means global, then an
        /// explicit saved setting wins. Failing those, intranet sites default to non-global.
        /// Example: no saved setting and IsIntranet true gives false.
        /// </summary>
        public bool IsGlobal()
        {
            if (IsOrgSplitDisabled) return true;
            if (!CanSetVpnProxy()) return true;
            var vpnData = PlatformServices.GlobalContext?.CurrentContext?.VpnSetting;
            if (vpnData?.IsGlobal is bool global) return global;
            return _curVpnGlobalInfo?.IsIntranet != true;
        }

        public bool IsAllowLAN()
        {
            if (IsOrgSplitDisabled) return true;
            if (!CanSetVpnProxy()) return true;
            var vpnData = PlatformServices.GlobalContext?.CurrentContext?.VpnSetting;
            // A missing setting or a missing IsAllowLAN value both count as allowed; only an
            // explicit false blocks LAN.
            return vpnData?.IsAllowLAN != false;
        }

        public bool IsVpnConfigProperly()
        {
            var ctx = PlatformServices.GlobalContext?.CurrentContext;
            if (ctx == null) return false;
            // FetchVpnHasError must return exactly false, so a null credential or a null result
            // counts as an error.
            if (ctx.GlobalCred?.FetchVpnHasError() != false) return false;
            if (ctx.UserCred?.FetchVpnHasError() != false) return false;
            if (!(_curVpnGlobalInfo?.IsAvailable() ?? false)) return false;
            return !HasConfigException();
        }

        /// <summary>
        /// Reads the persisted last-connected flag for the current credential id rather than
        /// probing the live interface.
        /// </summary>
        public bool IsCurCredentialVpnConnected()
        {
            if (!HasVpnResource()) return false;
            var siteId = PlatformServices.GlobalContext?.CurSiteId;
            return !string.IsNullOrEmpty(siteId) && PreferenceContext.NormalData.IsLastVpnConnected(siteId);
        }

        /// <summary>
        /// Returns true whenever it cannot check: split mode, a non-gateway console, DoNotHttpPing,
        /// no gateway IP, or no API. Only the gateway case asks the API for the gateway's network
        /// info, and an empty answer means unreachable.
        /// </summary>
        public async Task<bool> IsVpnNetworkAvailable()
        {
            if (IsSplitEnabled)
            {
                return true;
            }

            var ctx = PlatformServices.GlobalContext;
            if (!BrariRiaDeviceHelper.IsGateway(ctx?.GlobalCred?.ConsoleType))
            {
                return true;
            }

            // In org mode the lookup uses _connectedSiteId, which is null until a connect has
            // succeeded.
            var info = ctx != null && ctx.IsOrg
                ? (ctx.GlobalCred as GlobalCredentialV3)?.FetchVpnInfo(_connectedSiteId)
                : ctx?.GlobalCred?.FetchVpnInfo();

            if (info?.DoNotHttpPing == true)
            {
                return true;
            }

            if (string.IsNullOrEmpty(info?.GatewayIp))
            {
                return true;
            }

            var api = PlatformServices.UidApi;
            if (api == null)
            {
                return true;
            }

            var mac = await api.GetVpnNetworkInfo(info.GatewayIp).ConfigureAwait(false);
            return !string.IsNullOrEmpty(mac);
        }

        /// <summary>
        /// Refreshes the selection through UpdateVpnData, then, for V3 data, moves the current
        /// selection to the connected site when both a global and a user entry exist for it;
        /// otherwise UpdateVpnData's choice is returned unchanged.
        /// </summary>
        public VpnGlobalInfo GetConnectedVpnInfo()
        {
            UpdateVpnData();
            if (_curVpnGlobalInfo is VpnGlobalInfoV2)
            {
                return _curVpnGlobalInfo;
            }

            if (string.IsNullOrEmpty(_connectedSiteId))
            {
                return _curVpnGlobalInfo;
            }

            var matchedGlobal = _vpnGlobalInfoList?.FirstOrDefault(info =>
                info is VpnGlobalInfoV3 v3 &&
                string.Equals(v3.SiteId, _connectedSiteId, StringComparison.Ordinal));

            var matchedUser = _vpnUserInfoList?.FirstOrDefault(info =>
                info is VpnUserInfoV3 v3 &&
                string.Equals(v3.SiteId, _connectedSiteId, StringComparison.Ordinal));

            if (matchedGlobal == null || matchedUser == null)
            {
                return _curVpnGlobalInfo;
            }

            _curVpnGlobalInfo = matchedGlobal;
            _curVpnUserInfo = matchedUser;
            return _curVpnGlobalInfo;
        }

        /// <summary>
        /// Matches either the org site id or the credential-level id recorded on connect.
        /// </summary>
        public bool IsConnectedForSite(string siteId)
        {
            if (string.IsNullOrEmpty(siteId)) return false;
            return string.Equals(_connectedSiteId, siteId, StringComparison.Ordinal)
                || string.Equals(_connectedStandardId, siteId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the credential-level id recorded on connect, not _connectedSiteId.
        /// </summary>
        public string ConnectedSiteId => _connectedStandardId;

        /// <summary>
        /// Zero sites clears the selection and one site selects it. With several sites, the
        /// persisted choice for CurSiteId wins, then the previous selection's SiteId, then the
        /// first site. Example: three sites, nothing persisted and site B selected before, so B
        /// stays; if B was filtered out, the first site is used. The user entry follows the same
        /// id, or else the first user entry.
        /// </summary>
        public void UpdateVpnData()
        {
            var ctx = PlatformServices.GlobalContext?.CurrentContext;
            if (ctx == null)
            {
                _vpnGlobalInfoList = null;
                _vpnUserInfoList = null;
                _curVpnGlobalInfo = null;
                _curVpnUserInfo = null;
                return;
            }
            if (ctx.IsOrg)
            {
                FetchOrgVpnList(ctx);
            }
            else
            {
                _vpnGlobalInfoList = ctx.GlobalCred?.FetchVpnList();
                _vpnUserInfoList = ctx.UserCred?.FetchVpnList();
            }
            if (_vpnGlobalInfoList == null || _vpnGlobalInfoList.Count == 0)
            {
                _curVpnGlobalInfo = null;
                _curVpnUserInfo = null;
                return;
            }
            if (_vpnGlobalInfoList.Count == 1)
            {
                _curVpnGlobalInfo = _vpnGlobalInfoList[0];
                _curVpnUserInfo = _vpnUserInfoList?.FirstOrDefault();
                return;
            }
            var persisted = MELRAVAN.Common.Context.VpnSiteSelection.ResolvePersisted(
                PreferenceContext.NormalData,
                PlatformServices.GlobalContext?.CurSiteId,
                _vpnGlobalInfoList);
            // The previous selection is read here before the lines below overwrite it, so this
            // order must be kept.
            var resolvedSiteId = persisted?.SiteId
                ?? (_curVpnGlobalInfo as VpnGlobalInfoV3)?.SiteId;
            _curVpnGlobalInfo = _vpnGlobalInfoList.FirstOrDefault(info =>
                info is VpnGlobalInfoV3 v3 &&
                string.Equals(v3.SiteId, resolvedSiteId, StringComparison.Ordinal))
                ?? _vpnGlobalInfoList[0];
            _curVpnUserInfo = _vpnUserInfoList?.FirstOrDefault(info =>
                info is VpnUserInfoV3 v3 &&
                string.Equals(v3.SiteId, resolvedSiteId, StringComparison.Ordinal))
                ?? _vpnUserInfoList?.FirstOrDefault();
        }

        /// <summary>
        /// Keeps only V3 sites the user has per-site info for and that pass the group check. Both
        /// lists are appended together to stay aligned. If every site is filtered out, the lists
        /// are non-null but empty, and UpdateVpnData treats that as having no site.
        /// </summary>
        private void FetchOrgVpnList(MELRAVAN.Common.Context.DataContext ctx)
        {
            var sites = ctx.GlobalCred?.FetchVpnList();
            if (sites == null || sites.Count == 0)
            {
                _vpnGlobalInfoList = null;
                _vpnUserInfoList = null;
                return;
            }

            var filteredGlobals = new List<VpnGlobalInfo>();
            var filteredUsers = new List<VpnUserInfo>();
            var userV3 = ctx.UserCred as UserCredentialV3;
            foreach (var site in sites)
            {
                if (!(site is VpnGlobalInfoV3 v3)) continue;
                var userSite = userV3?.FetchVpnInfo(v3.SiteId);
                if (userSite == null) continue;
                if (UserGroupManager.IsUserUnderResourceGroup(
                    userSite.IsByUser, ctx.UserCred?.Groups,
                    v3.Groups, ctx.GlobalCred?.UserGroups))
                {
                    filteredGlobals.Add(v3);
                    filteredUsers.Add(userSite);
                }
            }

            _vpnGlobalInfoList = filteredGlobals;
            _vpnUserInfoList = filteredUsers;
        }

        /// <summary>
        /// Does nothing when no list is loaded or the id is already selected. An unknown id sets
        /// both selections to null and still raises OnCurVpnChanged. The choice is not persisted
        /// here.
        /// </summary>
        public void SwitchCurrentVpn(string siteId)
        {
            if (_vpnGlobalInfoList == null) return;
            if (_curVpnGlobalInfo is VpnGlobalInfoV3 cur && string.Equals(cur.SiteId, siteId, StringComparison.Ordinal)) return;

            _curVpnGlobalInfo = _vpnGlobalInfoList.FirstOrDefault(info =>
                info is VpnGlobalInfoV3 v3 &&
                string.Equals(v3.SiteId, siteId, StringComparison.Ordinal));
            _curVpnUserInfo = _vpnUserInfoList?.FirstOrDefault(info =>
                info is VpnUserInfoV3 v3 &&
                string.Equals(v3.SiteId, siteId, StringComparison.Ordinal));

            OnCurVpnChanged?.Invoke();
        }

        /// <summary>
        /// Stores the callbacks that the settings switches and OnResourceCheck invoke; before Init
        /// they are null and those calls do nothing. The shutdown callback is also given to
        /// WgLogger and the split factory, so their failure paths request the same shutdown.
        /// </summary>
        public void Init(System.Action onVpnShutdown, System.Action onReconnectVpn)
        {
            _onVpnShutdown = onVpnShutdown;
            _onReconnectVpn = onReconnectVpn;

            WgLogger.OnShutDown = onVpnShutdown;
            PlatformServices.VpnClientFactory?.InitSplit(onVpnShutdown);
        }

        public void CheckSplitVpnWebsocketConnection()
        {
        }

        /// <summary>
        /// The new value is not stored here. It is only logged, and then the reconnect callback
        /// from Init is invoked; the same holds for the two mode switches below.
        /// </summary>
        public void SwitchSplitVpnDebugLog(bool enable)
        {
            Logger.Info($"LinuxVpnService.SwitchSplitVpnDebugLog: enable={enable}", "[VPN]");
            _onReconnectVpn?.Invoke();
        }

        public void SwitchVpnMode(bool isGlobal)
        {
            Logger.Info($"LinuxVpnService.SwitchVpnMode: isGlobal={isGlobal}", "[VPN]");
            _onReconnectVpn?.Invoke();
        }

        public void SwitchVpnAllowLAN(bool isAllow)
        {
            Logger.Info($"LinuxVpnService.SwitchVpnAllowLAN: isAllow={isAllow}", "[VPN]");
            _onReconnectVpn?.Invoke();
        }

        /// <summary>
        /// Applies a new user-selected WG MTU: persist then reconnect via the shared event.
        /// </summary>
        public void SetWgMtu(int mtu)
        {
            // Invalid values are rejected before persisting. A value equal to the stored MTU
            // returns without a reconnect, so only a real change restarts the tunnel.
            if (!VpnMtu.IsValid(mtu))
            {
                Logger.Warn($"LinuxVpnService.SetWgMtu: rejected invalid mtu={mtu}", "[VPN]");
                return;
            }
            var appConfig = PlatformServices.AppConfig;
            if (appConfig == null)
            {
                Logger.Warn($"LinuxVpnService.SetWgMtu: IAppConfig not registered; mtu={mtu} not persisted", "[VPN]");
                return;
            }
            if (appConfig.VpnMtu == mtu) return;
            appConfig.VpnMtu = mtu;
            Logger.Info($"LinuxVpnService.SetWgMtu: persisted mtu={mtu}", "[VPN]");
            _onReconnectVpn?.Invoke();
        }

        /// <summary>
        /// Null entries count as real faults, because their code never equals the BENIGN name.
        /// Example: [BENIGN] gives false; [BENIGN, X] gives true.
        /// </summary>
        public bool HasConfigException()
        {
            var exceptions = _curVpnGlobalInfo?.Exceptions;
            if (exceptions == null || !exceptions.Any()) return false;
            // BENIGN skip does not hide the others - keep the real fault actionable.
            var benign = VpnExceptionType.BENIGN.ToString();
            return exceptions.Any(e => !string.Equals(e?.Code, benign, StringComparison.Ordinal));
        }

        /// <summary>
        /// Credential-level id that owns the tunnel. Set only by RecordConnectedInfo on success,
        /// and cleared only when a teardown is verified.
        /// </summary>
        private string _connectedStandardId;
        /// <summary>
        /// Org site id of the connected tunnel, used to find the endpoint again on resource
        /// changes; null for personal credentials.
        /// </summary>
        private string _connectedSiteId;
        private bool _lastKnownVpnConnected;
        private System.Action _onVpnShutdown;
        private System.Action _onReconnectVpn;

        /// <summary>
        /// Tears down only when the removed credential owns the tunnel; any other id is ignored.
        /// </summary>
        public void DisconnectOnRemoveCred(string siteId)
        {
            if (string.IsNullOrEmpty(siteId)) return;
            if (string.Equals(siteId, _connectedStandardId, StringComparison.Ordinal))
            {
                Logger.Info($"LinuxVpnService.DisconnectOnRemoveCred: disconnecting tunnel for removed cred site={Desensitizer.GetDesenValue(siteId, false)}", "[VPN]");
                Disconnect();
            }
        }

        /// <summary>
        /// Connect never lets an exception escape: it returns a failure Result, and the finally
        /// block releases the semaphore on every path.
        /// </summary>
        public async Task<Result> Connect(string presharedKey = "")
        {
            await _sem.WaitAsync().ConfigureAwait(false);
            try
            {
                _cts = new CancellationTokenSource();
                var result = new Result(ResultCode.Failure);

                // Both ids are captured before the first await, so a selection change during
                // teardown or connect does not change what gets recorded.
                var connectingStandardId = PlatformServices.GlobalContext?.CurSiteId;
                var connectingSiteId = (_curVpnGlobalInfo as VpnGlobalInfoV3)?.SiteId;

                Logger.Info("LinuxVpnService: clearing any prior tunnel state before connect", "[VPN]");
                // Removes any earlier tunnel before a new client is created; a cancel requested
                // during this teardown stops here with a cancellation result.
                await DisconnectCore().ConfigureAwait(false);
                if (CheckIfCanceled(ref result)) return result;

                result = await ConnectCore(presharedKey ?? string.Empty).ConfigureAwait(false);

                RecordConnectedInfo(result.IsSuccess, connectingStandardId, connectingSiteId);

                return result;
            }
            catch (Exception ex)
            {
                Logger.Error("LinuxVpnService.Connect: error", ex, "[VPN]");
                return new Result(ResultCode.Failure, "exception", ex.GetType().Name, ex);
            }
            finally
            {
                // The field keeps the disposed source, which is why CancelConnect catches
                // ObjectDisposedException.
                _cts?.Dispose();
                _sem.Release();
            }
        }

        /// <summary>
        /// The endpoint check runs first and returns its own Result without creating a client. A
        /// missing factory or context throws, and Connect turns that into a failure. A new client
        /// is made for every attempt, in the split mode in force at that moment.
        /// </summary>
        private async Task<Result> ConnectCore(string presharedKey)
        {
            var endpointMissing = WgConfigHelper.CheckServerEndpointAvailable(IsSplitEnabled, _curVpnGlobalInfo?.ServerEndpoint);
            if (endpointMissing != null)
            {
                Logger.Warn("LinuxVpnService: connect aborted: server endpoint missing or invalid (site may be mid-WAN-failover)", "[VPN]");
                Logger.Info($"LinuxVpnService: connect result: {endpointMissing}", "[VPN]");
                return endpointMissing;
            }

            var factory = PlatformServices.VpnClientFactory
                ?? throw new InvalidOperationException("IVpnClientFactory not registered in DI");
            var ctx = PlatformServices.GlobalContext?.CurrentContext
                ?? throw new System.InvalidOperationException("LinuxVpnService.ConnectCore: no current credential context");
            _vpnClient = factory.Create(IsSplitEnabled);
            _vpnClient.SetContext(ctx);

            var cts = _cts ?? throw new System.InvalidOperationException("LinuxVpnService.ConnectCore: _cts not initialized");
            var ok = await _vpnClient.Connect(presharedKey ?? string.Empty, cts).ConfigureAwait(false);
            // A non-blank FailureReason from the client becomes the failure message; otherwise the
            // result is a plain failure.
            var result = ok
                ? new Result(true)
                : (string.IsNullOrWhiteSpace(_vpnClient.FailureReason)
                    ? new Result(false)
                    : new Result(ResultCode.Failure, _vpnClient.FailureReason, (Exception)null));
            // This replaces even a successful result when cancellation was requested, so a
            // cancelled but established tunnel is torn down below.
            CheckIfCanceled(ref result);
            Logger.Info($"LinuxVpnService: connect result: {result}", "[VPN]");

            if (!result.IsSuccess)
            {
                Logger.Info("LinuxVpnService: tearing down failed connect attempt", "[VPN]");
                // A failed or cancelled attempt is torn down, so no half-configured tunnel is left
                // behind.
                await DisconnectCore().ConfigureAwait(false);
            }
            return result;
        }

        public void CancelConnect()
        {
            // Cancelling after Connect has disposed the source throws ObjectDisposedException,
            // which is ignored because there is nothing left to cancel.
            try { _cts?.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        public async Task Disconnect()
        {
            await _sem.WaitAsync().ConfigureAwait(false);
            try
            {
                Logger.Info("LinuxVpnService: disconnecting...", "[VPN]");
                await DisconnectCore().ConfigureAwait(false);
            }
            finally
            {
                _sem.Release();
            }
        }

        /// <summary>
        /// Decides whether the client already sent the WireGuard teardown before asking it to
        /// disconnect. Then it polls for teardown, runs split cleanup, applies the verification
        /// result, and waits briefly for the interface to disappear. VpnStateChanged is raised
        /// whether or not teardown was confirmed.
        /// </summary>
        private async Task DisconnectCore()
        {
            var skipWgBeforeKillInVerification = WgTeardownAlreadySentBy(_vpnClient);
            _vpnClient?.Disconnect();

            // The poll covers a window of up to 70000 ms, with at most 2 attempts, checking every
            // 500 ms. A false result means the tunnel could not be confirmed down.
            var wgTornDown = await WgHelper.CheckAllServiceDisconnectAsync(
                    timeoutMs: TeardownPollWindowMs,
                    maxAttempts: TeardownMaxAttempts,
                    pollIntervalMs: 500,
                    teardownAlreadySent: skipWgBeforeKillInVerification).ConfigureAwait(false);

            PlatformServices.VpnClientFactory?.CheckSplitCleanup();

            ApplyDisconnectVerification(wgTornDown);

            // Waits at most 10 × 100 ms = 1 s, and stops early once the monitor no longer reports
            // a VPN interface.
            for (var i = 0; i < 10 && IsAnyVpnInterfacePresent; i++)
            {
                await Task.Delay(100).ConfigureAwait(false);
            }
            VpnStateChanged?.Invoke();
        }

        /// <summary>
        /// A non-split client sends the WireGuard teardown in its own Disconnect. A null client,
        /// meaning no connect yet, or a split client means the poll is told nothing was sent.
        /// </summary>
        internal static bool WgTeardownAlreadySentBy(IVpnClient client)
            => client != null && !client.IsSplit;

        /// <summary>
        /// Ids are cleared only on a verified teardown. Otherwise they stay, so ownership checks
        /// still treat the tunnel as live, and the user is notified under the owning credential id.
        /// </summary>
        internal void ApplyDisconnectVerification(bool wgTornDown)
        {
            if (wgTornDown)
            {
                _connectedStandardId = null;
                _connectedSiteId = null;
            }
            else
            {
                Logger.Error("vpn disconnect could not be verified - tunnel may still be live", "[VPN]");
                if (_connectedStandardId != null)
                {
                    PlatformServices.Notifications?.ShowVpnDisconnectFailed(_connectedStandardId);
                }
            }
        }

        /// <summary>
        /// Returns true and replaces the result with a cancellation failure when the current source
        /// has been cancelled; a null source counts as not cancelled.
        /// </summary>
        private bool CheckIfCanceled(ref Result result)
        {
            if (_cts?.IsCancellationRequested == true)
            {
                result = new Result(ResultCode.Failure, "cancellation", "Cancel Connection");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Acts only when both contexts exist, the previous one had VPN resources, this credential
        /// owns the tunnel and the client reports connected. Branches are tried in priority order:
        /// a split toggle asks for shutdown, a split revision change reloads in place, and an
        /// endpoint change without split reconnects. Exceptions are logged and not rethrown.
        /// </summary>
        private void OnResourceCheck(string standardId)
        {
            MELRAVAN.Common.Context.DataContext preContext, curContext;
            try
            {
                if (!ResourceContext.PreContexts.TryGetValue(standardId, out preContext)) return;
                if (!ResourceContext.CurContexts.TryGetValue(standardId, out curContext)) return;
                if (preContext == null || curContext == null) return;

                if (!HasResource(preContext)) return;
                if (_connectedStandardId != standardId) return;
                if (_vpnClient?.IsConnected() != true) return;

                Logger.Info("LinuxVpnService: credential changed, check if vpn needs disconnect/reload...", "[VPN]");

                // Only the current context's IsOrg is checked; a toggle in either direction counts
                // as a change.
                if (curContext.IsOrg && IsContextSplitEnabled(preContext) != IsContextSplitEnabled(curContext))
                {
                    Logger.Info("LinuxVpnService: org split-vpn enabled changed, requesting shutdown", "[VPN]");
                    _onVpnShutdown?.Invoke();
                }
                else if (HasSplitVpnRevisionChanged(preContext, curContext))
                {
                    Logger.Info("LinuxVpnService: org split-vpn revision changed, requesting reload", "[VPN]");
                    _vpnClient?.Reload(standardId, curContext);
                }
                else if (!IsContextSplitEnabled(curContext) &&
                         HasWgServerEndpointChanged(preContext, curContext, _connectedSiteId))
                {
                    Logger.Info("LinuxVpnService: vpn server endpoint changed (likely WAN failover), reconnecting to apply new endpoint", "[VPN]");
                    // Runs on the thread pool because this handler is synchronous and the
                    // reconnect must wait for the semaphore; the task catches and logs its own
                    // errors.
                    _ = Task.Run(() => ReconnectForEndpointChange(standardId, curContext));
                }
            }
            catch (Exception ex)
            {
                Logger.Error("LinuxVpnService.OnResourceCheck: error", ex, "[VPN]");
            }
        }

        /// <summary>
        /// Checks ownership again after taking the semaphore, because a queued Disconnect or
        /// Connect may have changed the tunnel meanwhile. The preshared key comes from the cached
        /// session. The method disposes its own cancellation source in the finally block.
        /// </summary>
        private async Task ReconnectForEndpointChange(string standardId, MELRAVAN.Common.Context.DataContext curContext)
        {
            CancellationTokenSource cts = null;
            await _sem.WaitAsync().ConfigureAwait(false);
            try
            {
                Result result;

                try
                {
                    if (_connectedStandardId != standardId || _vpnClient?.IsConnected() != true)
                    {
                        Logger.Info("LinuxVpnService: reconnect for endpoint change skipped: tunnel no longer owned by this site", "[VPN]");
                        return;
                    }

                    var presharedKey = string.Empty;
                    var hasSession = VpnSessionManager.Instance.TryGetActive(standardId, out VpnSessionPersisted session);
                    if (hasSession)
                    {
                        presharedKey = session.PresharedKey ?? string.Empty;
                    }

                    // With MFA enforced and no cached session there is no preshared key to use, so
                    // the tunnel is left as it is rather than reconnected.
                    if (VpnSessionMfaFlipDetector.ReadMfaEnforced(curContext?.GlobalCred) && !hasSession)
                    {
                        Logger.Info("LinuxVpnService: reconnect for endpoint change aborted: mfa enforced with no cached session", "[VPN]");
                        return;
                    }

                    // Captured before teardown, because a verified DisconnectCore clears
                    // _connectedSiteId and RecordConnectedInfo still needs it.
                    var siteId = _connectedSiteId;
                    // Runs before DisconnectCore, because it looks up the site by
                    // _connectedSiteId, which teardown may clear.
                    RefreshConnectedVpnInfo(curContext);
                    if (!WgConfigHelper.IsValidServerEndpoint(_curVpnGlobalInfo?.ServerEndpoint))
                    {
                        Logger.Warn("LinuxVpnService: reconnect for endpoint change aborted: refreshed endpoint invalid", "[VPN]");
                        return;
                    }

                    var factory = PlatformServices.VpnClientFactory;
                    if (factory == null)
                    {
                        Logger.Warn("LinuxVpnService: reconnect for endpoint change aborted: IVpnClientFactory not registered", "[VPN]");
                        return;
                    }

                    cts = new CancellationTokenSource();
                    _cts = cts;

                    Logger.Info("LinuxVpnService: reconnecting vpn for endpoint change...", "[VPN]");

                    await DisconnectCore().ConfigureAwait(false);

                    // Non-split client, because this path is reached only when split mode is off
                    // in the current context.
                    _vpnClient = factory.Create(false);
                    _vpnClient.SetContext(curContext);

                    var ok = await _vpnClient.Connect(presharedKey, cts).ConfigureAwait(false);
                    result = new Result(ok);
                    CheckIfCanceled(ref result);
                    if (!result.IsSuccess)
                    {
                        Logger.Info("LinuxVpnService: tearing down failed reconnect attempt", "[VPN]");
                        await DisconnectCore().ConfigureAwait(false);
                    }

                    RecordConnectedInfo(result.IsSuccess, standardId, siteId);

                    Logger.Info($"LinuxVpnService: reconnect vpn for endpoint change result: {result}", "[VPN]");
                }
                catch (Exception ex)
                {
                    Logger.Error("LinuxVpnService: reconnect vpn for endpoint change error: ", ex, "[VPN]");
                }
            }
            finally
            {
                cts?.Dispose();
                _sem.Release();
            }
        }

        /// <summary>
        /// Same resource tests as HasVpnAccess, but without the group or MFA checks;
        /// OnResourceCheck uses it to confirm the previous context had VPN at all.
        /// </summary>
        private static bool HasResource(MELRAVAN.Common.Context.DataContext ctx)
        {
            if (ctx == null) return false;
            if (ctx.CredUnavailable) return false;
            if (ctx.GlobalCred?.FetchVpnHasResource() != true) return false;
            if (ctx.UserCred?.FetchVpnInfo() == null) return false;
            return true;
        }

        private static bool IsContextSplitEnabled(MELRAVAN.Common.Context.DataContext ctx)
        {
            return ctx.IsOrg && ctx.GlobalCred is GlobalCredentialV3 cv3 && cv3?.Services?.Vpn?.Splitting?.Enabled == true;
        }

        /// <summary>
        /// Compared only when both credentials are V3; a null revision on one side and a value on
        /// the other counts as a change.
        /// </summary>
        private static bool HasSplitVpnRevisionChanged(MELRAVAN.Common.Context.DataContext preContext, MELRAVAN.Common.Context.DataContext curContext)
        {
            var pre = preContext.GlobalCred as GlobalCredentialV3;
            var cur = curContext.GlobalCred as GlobalCredentialV3;
            if (pre == null || cur == null) return false;
            return (pre?.Services?.Vpn?.Splitting?.Revision) != (cur?.Services?.Vpn?.Splitting?.Revision);
        }

        private static VpnGlobalInfo FetchSiteVpnGlobalInfo(MELRAVAN.Common.Context.DataContext ctx, bool isOrg, string siteId)
        {
            if (!isOrg)
            {
                return ctx.GlobalCred?.FetchVpnInfo();
            }
            return (ctx.GlobalCred as GlobalCredentialV3)?.FetchVpnInfo(siteId);
        }

        private static VpnUserInfo FetchSiteVpnUserInfo(MELRAVAN.Common.Context.DataContext ctx, bool isOrg, string siteId)
        {
            if (!isOrg)
            {
                return ctx.UserCred?.FetchVpnInfo();
            }
            return (ctx.UserCred as UserCredentialV3)?.FetchVpnInfo(siteId);
        }

        private static string FetchSiteServerEndpoint(MELRAVAN.Common.Context.DataContext ctx, bool isOrg, string siteId)
        {
            return FetchSiteVpnGlobalInfo(ctx, isOrg, siteId)?.ServerEndpoint;
        }

        /// <summary>
        /// Both lookups use the current context's IsOrg, so the previous and current endpoints are
        /// read the same way.
        /// </summary>
        private static bool HasWgServerEndpointChanged(MELRAVAN.Common.Context.DataContext preContext, MELRAVAN.Common.Context.DataContext curContext, string siteId)
        {
            var pre = FetchSiteServerEndpoint(preContext, curContext.IsOrg, siteId);
            var cur = FetchSiteServerEndpoint(curContext, curContext.IsOrg, siteId);
            return WgConfigHelper.HasServerEndpointChanged(pre, cur);
        }

        /// <summary>
        /// Personal credentials ignore the site id and use their single VPN entry.
        /// </summary>
        private void RefreshConnectedVpnInfo(MELRAVAN.Common.Context.DataContext ctx)
        {
            _curVpnGlobalInfo = FetchSiteVpnGlobalInfo(ctx, ctx.IsOrg, _connectedSiteId);
            _curVpnUserInfo = FetchSiteVpnUserInfo(ctx, ctx.IsOrg, _connectedSiteId);
        }

        /// <summary>
        /// Does nothing on failure. On success it records both ids. When the monitor reports an
        /// interface, it persists the credential id with the two interface values, stages the org
        /// site selection when both ids are present, and saves. VpnStateChanged is raised even when
        /// no interface was reported.
        /// </summary>
        private void RecordConnectedInfo(bool success, string standardId, string siteId)
        {
            if (!success) return;
            _connectedStandardId = standardId;
            _connectedSiteId = siteId;

            var iface = PlatformServices.NetworkMonitor?.FetchConnectedVpnInterfaceInfo();
            if (iface != null)
            {
                PreferenceContext.NormalData.LastConnectedVpn = new Tuple<string, string, string>(standardId ?? string.Empty, iface.Item1, iface.Item2);
                if (!string.IsNullOrEmpty(standardId) && !string.IsNullOrEmpty(siteId))
                {
                    MELRAVAN.Common.Context.VpnSiteSelection.TryStage(PreferenceContext.NormalData, standardId, siteId);
                }
                PreferenceContext.SaveNormalData();
                Logger.Info($"LinuxVpnService: connected vpn interface info: {PreferenceContext.NormalData.LastConnectedVpn}", "[VPN]");
            }
            VpnStateChanged?.Invoke();
        }

        /// <summary>
        /// Always empty on this platform.
        /// </summary>
        public string GetCurrentConnectIp() => string.Empty;
    }
}
