/*
 * Imports, rotates and decrypts per-site credentials through one shared instance. It works on two
 * pieces of shared state reached through PlatformServices: the import context, which holds an
 * import in progress, and the global context's per-site contexts, which hold sites already
 * imported. The V1 import fetches a private key, then the credential, then decrypts the user
 * credential and finally the global credential; the global step needs the AES key taken from the
 * decrypted user credential, so that order is required. AddNewCredential then moves the import
 * context into the global context and the credential cache. Rotation asks the server for changes,
 * overwrites the stored encrypted values, decrypts them again and signals listeners.
 */
using Identity.Net.Mvvm;
using Identity.Net.Time;
using Identity.Net.Utils;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Error;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Json;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Platform;
using CredConverter = MELRAVAN.Common.Json.Credential.CredentialConverter;
using CredentialCache = MELRAVAN.Common.Context.CredentialCache;

namespace MELRAVAN.Common.Credential;

/// <summary>
/// Reached only through GetInstance because the constructor is private. Every decrypt method takes
/// an isImport flag: true reads and writes the import context, false reads and writes the global
/// context entry for siteId.
/// </summary>
internal class CredentialManager : ICredentialCrypto
{
    /// <summary>
    /// Outcome of CheckIfCredentialRotate. NotAttempted covers a missing site id, no imported
    /// context for the site, and the current site changing while the request was awaited.
    /// Unreachable means the response code was -1.
    /// </summary>
    public enum CredentialRotateResult
    {
        NotAttempted,
        Unreachable,
        NoChange,
        Changed
    }

    /// <summary>
    /// Lock and cached instance used by GetInstance for double-checked creation.
    /// </summary>
    private static readonly object _objLock = new object();
    private static CredentialManager? _credentialManager = null;

    /// <summary>
    /// Invoked at the end of AddNewCredential, after gctx.SaveData, on both the pending and the
    /// completed save paths.
    /// </summary>
    public static Action? OnImportSuccess { get; set; }

    /// <summary>
    /// The first null check skips the lock once the instance exists. The second check inside the
    /// lock stops two threads that both passed the first check from each creating an instance.
    /// </summary>
    public static CredentialManager GetInstance()
    {
        if (_credentialManager != null)
            return _credentialManager;
        lock (_objLock)
        {
            if (_credentialManager == null)
                _credentialManager = new CredentialManager();
        }

        return _credentialManager;
    }

    private CredentialManager()
    {
    }

    /// <summary>
    /// First V1 import step. It returns (success, failure reason) and, on success, leaves the
    /// private key on the import context for DecryptUserCredentialV1.
    /// </summary>
    private async Task<(bool, string?)> FetchPrivateKeyV1()
    {
        string? failReason = "Unknown Error";
        var ictx = PlatformServices.ImportContext;
        var uidApi = PlatformServices.UidApi;
        // With no UidApi registered, an empty JsonResult goes through the same success check as a
        // real response.
        var apiResult = uidApi == null
            ? new JsonResult<PrivateKeyResponse>()
            : await uidApi.GetPrivateKey();
        // An API failure records a credential error type on the import context and returns the
        // error code taken from the result as the reason.
        if (!apiResult.IsSuccess || apiResult.data == null)
        {
            Logger.Warn("get privatekey failed " + apiResult?.msg, "[CREDENTIAL]");
            if (ictx != null)
                ictx.CredErrorType =
                    ErrorHandler.GetCredentialErrorType<PrivateKeyResponse>(apiResult, true);
            failReason = ErrorHandler.GetErrorCode(apiResult);
            return (false, failReason);
        }

        PrivateKeyResponse priKeyResponse = apiResult.data;
        // A successful reply without a DeviceId or PrivateKey also fails, but keeps the "Unknown
        // Error" reason and leaves CredErrorType unchanged.
        if (string.IsNullOrWhiteSpace(priKeyResponse?.DeviceId)
            || string.IsNullOrWhiteSpace(priKeyResponse?.PrivateKey))
            return (false, failReason);
        Logger.Info("get privatekey success", "[CREDENTIAL]");
        if (ictx != null) ictx.PriKeyResponse = priKeyResponse;
        return (true, null);
    }

    /// <summary>
    /// Second V1 import step. It stores the encrypted credential on the import context, where
    /// DecryptUserCredentialV1 and DecryptGlobalCredentialV1 read it in import mode.
    /// </summary>
    private async Task<(bool, string?)> FetchCredV1()
    {
        string? failReason = "Unknown Error";
        var ictx = PlatformServices.ImportContext;
        var uidApi = PlatformServices.UidApi;
        var apiResult = uidApi == null
            ? new JsonResult<CredentialResponse>()
            : await uidApi.GetCredentialV1_Import();
        if (!apiResult.IsSuccess || apiResult.data == null)
        {
            Logger.Warn("get credential failed " + apiResult?.msg, "[CREDENTIAL]");
            if (ictx != null)
                ictx.CredErrorType =
                    ErrorHandler.GetCredentialErrorType<CredentialResponse>(apiResult, true);
            failReason = ErrorHandler.GetErrorCode(apiResult);
            return (false, failReason);
        }


        CredentialResponse credResponse = apiResult.data;
        // A reply with Version 0 or an empty encrypted user credential fails with the default
        // reason and sets no error type.
        if (credResponse.Version == 0
            || string.IsNullOrWhiteSpace(credResponse.EncryptedUserCred))
            return (false, failReason);
        Logger.Info("get credential success", "[CREDENTIAL]");
        if (ictx != null) ictx.CredResponse = credResponse;
        return (true, null);
    }

    /// <summary>
    /// Forces rotation when the site has no context, no version tag, or a tag below 1.1.0. For
    /// example, "1.0.5" forces rotation while "1.1.0" and "2.0" do not. The tag has to parse as a
    /// System.Version.
    /// </summary>
    private bool IsForceRotate(string siteId)
    {
        var threshold = new Version(1, 1, 0);
        var context = PlatformServices.GlobalContext?.GetContext(siteId);
        if (string.IsNullOrWhiteSpace(context?.ContextVersionTag))
            return true;
        if (new Version(context.ContextVersionTag) < threshold)
        {
            Logger.Info("force rotate...", "[CREDENTIAL]");
            return true;
        }

        return false;
    }


    /// <summary>
    /// Check whether the console credential has rotated.
    /// </summary>
    public async Task<CredentialRotateResult> CheckIfCredentialRotate(string siteId)
    {
        if (string.IsNullOrEmpty(siteId))
            return CredentialRotateResult.NotAttempted;

        // The context is fetched once to check that it exists and again to use it; the
        // null-forgiving operator depends on the first check.
        var gctx = PlatformServices.GlobalContext;
        if (gctx == null || !gctx.IsImported || gctx.GetContext(siteId) == null)
            return CredentialRotateResult.NotAttempted;
        var context = gctx.GetContext(siteId)!;
        JsonResult<CredentialResponse> credResponse = new JsonResult<CredentialResponse>();
        //rotate
        bool isForce = IsForceRotate(siteId);
        if (context.IsOrg)
            credResponse = await UcsCredentialManager.GetRotateResponse(siteId);
        else
        {
            var uidApi = PlatformServices.UidApi;
            credResponse = uidApi == null
                ? new JsonResult<CredentialResponse>()
                : await uidApi.RotateCredentials(isForce);
        }
        // The request awaits the network. If the user switched to another site in the meantime,
        // the response is dropped so it is not applied to a site that is no longer current.
        if (string.IsNullOrEmpty(gctx.CurSiteId) || !gctx.CurSiteId.Equals(siteId))
            return CredentialRotateResult.NotAttempted;
        // Device capabilities are synced only for org sites, and only once the site is confirmed
        // still current.
        if (context.IsOrg)
            UcsCredentialManager.SyncDeviceCapabilities(siteId);
        if (credResponse.code == -1)
        {
            Logger.Warn("get credential failed " + credResponse?.msg, "[CREDENTIAL]");
            return CredentialRotateResult.Unreachable;
        }
        else if (credResponse.code == 0)
        {
            if (!string.IsNullOrEmpty(credResponse.codeStr))
            {
                Logger.Warn("get credential failed " + credResponse.codeStr + " " + credResponse.msg, "[CREDENTIAL]");
                context.CredErrorType = ErrorHandler.GetCredentialErrorType<CredentialResponse>(credResponse, true);
                ResourceContext.SaveCurContext(siteId, context);
                return CredentialRotateResult.Changed;
            }
            else
            {
                Logger.Warn("get credential failed " + credResponse?.msg, "[CREDENTIAL]");
                return CredentialRotateResult.NoChange;
            }
        }

        // Any other code counts as a real rotate response. A null data payload makes
        // CheckIfRotateCore return false, so the result is NoChange.
        return CheckIfRotateCore(credResponse!.data, siteId, isForce)
            ? CredentialRotateResult.Changed
            : CredentialRotateResult.NoChange;
    }

    /// <summary>
    /// Applies a rotate response to the site and returns true if anything changed.
    /// InitCredResponseForCompareV2 must run first, because both Rotate methods give up when the
    /// context has no CredResponse.
    /// </summary>
    private bool CheckIfRotateCore(CredentialResponse? response, string siteId, bool isForce)
    {
        bool isRotate = false;
        var gctx = PlatformServices.GlobalContext;
        if (response == null || gctx == null || !gctx.IsImported)
            return isRotate;
        var context = gctx.GetContext(siteId);
        if (context == null)
            return isRotate;
        InitCredResponseForCompareV2(siteId, response.ConsoleVersion, response.CredentialId);
        // The context is saved before any change so the earlier state stays available next to the
        // current one.
        ResourceContext.SavePreContext(siteId, context);
        var dispatcher = PlatformServices.VpnSessionDispatcher;
        // VPN sessions are snapshotted before any credential changes so that DispatchPostRotation
        // can work from the state before rotation.
        var preSnapshot = dispatcher?.SnapshotForRotation(siteId);

        // The three checks are separate statements, so all of them run and each can update the
        // context even after an earlier one has returned true. User credentials are rotated before
        // global ones because global decryption uses the AES key of the freshly decrypted user
        // credential.
        if (CheckIfUpgradedToEnterprise(siteId, response?.ConsoleVersion))
            isRotate = true;
        if (RotateUserCred(siteId, response?.Version, response?.EncryptedUserCred, isForce))
            isRotate = true;
        if (RotateGlobalCred(siteId, response?.ConsoleConfigVersion, response?.EncryptedGlobalCred, isForce))
            isRotate = true;
        // Other error types are cleared on a good response. Deactivated and Upgraded are kept
        // because the checks just above may have set them during this pass.
        if (context.CredErrorType != CredentialErrorType.Deactivated &&
            context.CredErrorType != CredentialErrorType.Upgraded)
            context.CredErrorType = CredentialErrorType.Null;
        // The version tag and global data are saved on every applied response, whether or not
        // anything rotated.
        context.SaveContextVersionTag();
        gctx.SaveData();
        // Only a real change updates LastSyncTime, dispatches the post-rotation step, raises the
        // rotation event and saves the current context.
        if (isRotate)
        {
            context.LastSyncTime = TimeHelper.GetTimestampSec();
            Logger.Info("credential info has changed", "[CREDENTIAL]");
            if (preSnapshot != null && dispatcher != null)
                dispatcher.DispatchPostRotation(siteId, preSnapshot);
            gctx.RaiseCredentialRotated();
            ResourceContext.SaveCurContext(siteId, context);
        }

        return isRotate;
    }

    /// <summary>
    /// Gives a site with no CredResponse a baseline built from its V2 import data, with missing
    /// numbers defaulting to 0. An existing CredResponse is left untouched, so consoleVersion and
    /// credentialId are then ignored.
    /// </summary>
    private void InitCredResponseForCompareV2(string siteId, string consoleVersion, string credentialId)
    {
        var context = PlatformServices.GlobalContext?.GetContext(siteId);
        if (context == null)
            return;
        if (context.CredResponse == null)
            context.CredResponse = new CredentialResponse
            {
                ConsoleVersion = consoleVersion,
                EncryptedGlobalCred = context.ImportCredDataV2?.EncryptedGlobalCred,
                ConsoleConfigVersion = context.ImportCredDataV2?.ConsoleConfigVersion ?? 0,
                SchemaVersion = context.ImportCredDataV2?.SchemaVersion,
                Version = context.ImportCredDataV2?.Version ?? 0,
                EncryptedUserCred = context.ImportCredDataV2?.EncryptedUserCred,
                CredentialId = credentialId
            };
    }

    /// <summary>
    /// Reads the already decrypted user credential and compares the status ignoring case. A match
    /// sets CredErrorType to Deactivated.
    /// </summary>
    public bool CheckIfUserDeactivated(string siteId)
    {
        var context = PlatformServices.GlobalContext?.GetContext(siteId);
        if (context != null)
        {
            if (context.UserCred?.UserStatus != null &&
                context.UserCred.UserStatus.Equals("DEACTIVATED", StringComparison.OrdinalIgnoreCase))
            {
                context.CredErrorType = CredentialErrorType.Deactivated;
                Logger.Warn("user deactivated", "[CREDENTIAL]");
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// With newVersion given, only an exact, case-sensitive "enterprise" counts, and it is also
    /// written into CredResponse, which must already exist at that point. With no newVersion, the
    /// stored ConsoleVersion is checked. A non-null newVersion of any other value returns false
    /// without looking at the stored value.
    /// </summary>
    public bool CheckIfUpgradedToEnterprise(string siteId, string? newVersion = null)
    {
        var context = PlatformServices.GlobalContext?.GetContext(siteId);
        if (context == null)
            return false;
        if (newVersion != null && newVersion.Equals("enterprise"))
        {
            context.CredErrorType = CredentialErrorType.Upgraded;
            context.CredResponse!.ConsoleVersion = "enterprise";
            Logger.Warn("console upgraded to enterprise", "[CREDENTIAL]");
            return true;
        }

        if (newVersion == null && context.CredResponse?.ConsoleVersion?.Equals("enterprise") == true)
        {
            context.CredErrorType = CredentialErrorType.Upgraded;
            Logger.Warn("console upgraded to enterprise", "[CREDENTIAL]");
            return true;
        }

        return false;
    }

    /// <summary>
    /// The order matters: deactivation is checked first, then an enterprise upgrade in the stored
    /// version, then the stored error type. Both of the first two checks can overwrite
    /// CredErrorType as they run.
    /// </summary>
    public bool CheckIfCredUnavailable(string siteId)
    {
        var gctx = PlatformServices.GlobalContext;
        if (gctx == null || !gctx.IsImported)
            return false;
        var context = gctx.GetContext(siteId);
        if (context == null)
            return false;
        bool screenShowCredentialError = false;
        if (CheckIfUserDeactivated(siteId))
        {
            screenShowCredentialError = true;
        }
        else if (CheckIfUpgradedToEnterprise(siteId))
        {
            screenShowCredentialError = true;
        }
        else
        {
            switch (context.CredErrorType)
            {
                case CredentialErrorType.Expired:
                case CredentialErrorType.UnavilableCredential:
                case CredentialErrorType.ServiceDeactivated:
                case CredentialErrorType.Deactivated_Revoked:
                case CredentialErrorType.Revoked:
                case CredentialErrorType.UcsResign:
                case CredentialErrorType.UcsCredNotFound:
                case CredentialErrorType.organization_not_found:
                case CredentialErrorType.identity_hub_not_found:
                case CredentialErrorType.CODE_CREDENTIAL_HAS_REVOKED:
                case CredentialErrorType.CODE_CREDENTIAL_USER_HAS_DEACTIVATED:
                case CredentialErrorType.CODE_CREDENTIAL_USER_HAS_DELETED:
                case CredentialErrorType.E_U_STANDARD_CREDENTIAL_INVALID_REVERTED:
                    screenShowCredentialError = true;
                    break;
                default:
                    break;
            }
        }

        // CredUnavailable is only ever set to true here, never cleared.
        if (screenShowCredentialError)
            context.CredUnavailable = true;
        return screenShowCredentialError;
    }

    /// <summary>
    /// An empty encrypted value means no user credential change. Otherwise the stored version and
    /// ciphertext are replaced and decrypted for the site. The method returns true even if that
    /// decryption fails, since the stored ciphertext has already changed.
    /// </summary>
    public bool RotateUserCred(string siteId, long? newVersion, string? credentialEncrypted, bool isForce)
    {
        if (credentialEncrypted.IsEmpty())
            return false;
        Logger.Info($"user credential changed, new version: {newVersion}", "[CREDENTIAL]");
        var context = PlatformServices.GlobalContext?.GetContext(siteId);
        if (context?.CredResponse == null)
            return false;
        context.CredResponse!.Version = (long)newVersion!;
        context.CredResponse.EncryptedUserCred = credentialEncrypted;
        DecryptUserCredential(false, siteId);
        // The status is checked again so that a deactivated user is flagged on the context.
        CheckIfUserDeactivated(siteId);
        return true;
    }

    /// <summary>
    /// Works like RotateUserCred for the global credential. Decryption reads the AES key from the
    /// site's current UserCred.
    /// </summary>
    public bool RotateGlobalCred(string siteId, long? newVersion, string? consoleConfig, bool isForce)
    {
        if (consoleConfig.IsEmpty())
            return false;
        Logger.Info($"global credential changed, new version: {newVersion}", "[CREDENTIAL]");

        var context = PlatformServices.GlobalContext?.GetContext(siteId);
        if (context?.CredResponse == null)
            return false;
        context.CredResponse!.ConsoleConfigVersion = (long)newVersion!;
        context.CredResponse.EncryptedGlobalCred = consoleConfig;
        DecryptGlobalCredential(false, siteId);
        return true;
    }

    /// <summary>
    /// import credential: fetch private key from UID service, decrypt it, then decrypt credential with this private key
    /// </summary>
    /// <returns></returns>
    public async Task<bool> ImportCredV1()
    {
        //first step: private key
        (bool, string?) fetchResult = await FetchPrivateKeyV1();
        // Each step stops the import at its first failure; the failure reason returned by the
        // fetch steps is not passed on.
        if (fetchResult.Item1 == false)
            return false;
        fetchResult = await FetchCredV1(); //second step: get credential
        if (fetchResult.Item1 == false)
            return false;
        if (DecryptUserCredential(true) == false) //final step: decrypt user credential
            return false;
        // The global credential is decrypted last because its AES key comes from the user
        // credential decrypted just before.
        if (DecryptGlobalCredential(true) == false)
            return false;
        return true;
    }

    // v2 import is serialized: a second attempt waits for the in-flight one to finish.
    private const int ImportGateWaitMs = 150_000;
    internal const int PendingImportReplayWindowSec = 300;
    /// <summary>
    /// ImportCredV2 waits up to 150 seconds for this single slot and reports failure if the wait
    /// times out. The slot is released in finally, and only after it has been acquired.
    /// PendingImportReplayWindowSec, 300 seconds, is the limit used by IsPendingImportReplayable.
    /// </summary>
    private static readonly SemaphoreSlim _importGate = new(1, 1);

    public async Task<bool> ImportCredV2()
    {
        if (!await _importGate.WaitAsync(ImportGateWaitMs))
        {
            Logger.Error("import cred v2: gave up waiting for the in-flight import to finish", "[CREDENTIAL]");
            return false;
        }

        try
        {
            return await ImportCredV2Core();
        }
        finally
        {
            _importGate.Release();
        }
    }

    /// <summary>
    /// Generates two key pairs for this attempt and hands them, with the invite's verify code, to
    /// exactly one importer route. Both public key strings must be non-empty.
    /// </summary>
    private async Task<bool> ImportCredV2Core()
    {
        IImportContext? ictx = PlatformServices.ImportContext;
        string? code = ictx?.InviteData?.VerifyCode;
        var pubKeys = CredentialKeyPairFactory.GenerateTwoKeyPairs();
        if (string.IsNullOrEmpty(pubKeys.cloudPubStr) || string.IsNullOrEmpty(pubKeys.consolePubStr))
        {
            Logger.Error("import cred v2: keypair generation failed", "[CREDENTIAL]");
            return false;
        }

        // IDP takes precedence over both LAN and cloud: its credential is fetched through the
        // IDP's own trusted channel, so it must not be downgraded to a LAN/cloud import.
        if (ictx?.InviteData?.CanIdpImport == true)
        {
            Logger.Info("import cred v2: route=idp", "[CREDENTIAL]");
            return await new UcsImporter(code, pubKeys).Import();
        }

        // With no import context or invite data, CanIdpImport is not true and this test is not
        // true either, so that case takes the concurrent route.
        if (ictx?.InviteData?.CanRemoteImportCloud() != true)
        {
            Logger.Info("import cred v2: route=concurrent (lan + remote)", "[CREDENTIAL]");
            return await new ConcurrentImporter(code, pubKeys).Import();
        }

        // The LAN attempt runs only when remote-only import is not enabled. Otherwise the remote
        // cloud importer runs on its own.
        if (FileHelper.IsOnlyRemoteImportEnable() == false)
        {
            Logger.Info("import cred v2: route=lan-then-remote", "[CREDENTIAL]");
            LanImporter.LanImportResult lanResult = await new LanImporter(code, pubKeys).Import();
            // "fail_normal" means the LAN attempt reached no result, so control falls through to the
            // cloud. Any other result, success or failure, ends the import here.
            if (lanResult != LanImporter.LanImportResult.fail_normal)
            {
                Logger.Info($"import cred v2: lan import result={lanResult}", "[CREDENTIAL]");
                return lanResult == LanImporter.LanImportResult.success;
            }

            Logger.Info("import cred v2: lan import fell through to remote cloud", "[CREDENTIAL]");
        }
        else
        {
            Logger.Info("import cred v2: route=remote-cloud-only", "[CREDENTIAL]");
        }

        return await new RemoteCloudImporter(code, pubKeys).Import();
    }

    /// <summary>
    /// Decrypts the invite token with the link id and stores the result on the invitation. Success
    /// means the result is non-empty.
    /// </summary>
    public bool DecryptShareLinkToken()
    {
        InvitationData? invitationData = PlatformServices.ImportContext?.InviteData;
        if (invitationData == null)
            return false;
        invitationData.Token = CredentialHelper.DecryptShareLinkToken(invitationData.EncryptedToken,
            invitationData.LinkId);
        bool isok = !string.IsNullOrEmpty(invitationData.Token);
        Logger.Info($"decrypt invite token jsonResult: {isok}", "[CREDENTIAL]");
        return isok;
    }

    /// <summary>
    /// Does nothing unless both the console device id and the encrypted exchange key are present.
    /// The device id is base64-decoded as UTF-8 and written back over itself, so a second call
    /// would decode the already-decoded value.
    /// </summary>
    public void DecryptExchangeKey()
    {
        InvitationData? invitationData = PlatformServices.ImportContext?.InviteData;
        if (invitationData == null)
            return;
        if (invitationData.ConsoleDeviceId.IsEmpty() || invitationData.EncryptedExchangeKey.IsEmpty())
            return;
        invitationData.ExchangeKey =
            CredentialHelper.DecryptShareLinkToken(invitationData.EncryptedExchangeKey, invitationData.LinkId);
        invitationData.ConsoleDeviceId =
            System.Text.Encoding.UTF8.GetString(
                Convert.FromBase64String(invitationData.ConsoleDeviceId));
    }


    /// <summary>
    /// In non-import mode the site must exist in an imported global context. The schema flag then
    /// comes from the site context, or from the import context during import, and selects the V1 or
    /// V2 key and ciphertext.
    /// </summary>
    public bool DecryptUserCredential(bool isImport, string? siteId = null)
    {
        var gctx = PlatformServices.GlobalContext;
        var ictx = PlatformServices.ImportContext;
        if (isImport == false && (gctx == null || !gctx.IsImported || gctx.GetContext(siteId) == null))
            return false;
        var isSchemaV2 = isImport == false ? gctx?.GetContext(siteId)?.IsSchemaV2 == true : ictx?.IsSchemaV2 == true;
        return isSchemaV2 ? DecryptUserCredentialV2(isImport, siteId) : DecryptUserCredentialV1(isImport, siteId);
    }

    private bool DecryptUserCredentialV1(bool isImport, string? siteId)
    {
        var ictx = PlatformServices.ImportContext;
        var context = PlatformServices.GlobalContext?.GetContext(siteId);
        // V1 uses the private key fetched by FetchPrivateKeyV1 in import mode, or the one kept on
        // the site context otherwise.
        var privateKey = isImport == false ? context?.PriKeyResponse?.PrivateKey : ictx?.PriKeyResponse?.PrivateKey;
        var credEncrypted = isImport == false
            ? context?.CredResponse?.EncryptedUserCred
            : ictx?.CredResponse?.EncryptedUserCred;
        return DecryptUserCredentialCore(isImport, siteId, privateKey, credEncrypted);
    }

    private bool DecryptUserCredentialV2(bool isImport, string? siteId)
    {
        var ictx = PlatformServices.ImportContext;
        var context = PlatformServices.GlobalContext?.GetContext(siteId);
        // V2 uses the private key stored under "console". During import the ciphertext comes from
        // the V2 import data; for a site it comes from CredResponse, which rotation keeps up to
        // date.
        var privateKey = isImport == false
            ? context?.CryptoPrivateKeys?["console"]
            : ictx?.CryptoPrivateKeys?["console"];
        var credEncrypted = isImport == false
            ? context?.CredResponse?.EncryptedUserCred
            : ictx?.ImportCredDataV2?.EncryptedUserCred;
        return DecryptUserCredentialCore(isImport, siteId, privateKey, credEncrypted);
    }

    /// <summary>
    /// Returns false on missing input, an empty decryption result, a deactivated user, a missing
    /// AES key or any exception.
    /// </summary>
    private bool DecryptUserCredentialCore(bool isImport, string? siteId, string? privateKey, string? credEncrypted)
    {
        if (string.IsNullOrWhiteSpace(credEncrypted) || string.IsNullOrWhiteSpace(privateKey))
            return false;
        Logger.Info("decrypting user credential", "[CREDENTIAL]");

        try
        {
            var userCredStr = CredentialHelper.DecryptUserCredential(credEncrypted, privateKey);
            if (string.IsNullOrEmpty(userCredStr))
                return false;
            Logger.Info($"user credential decrypted (length={userCredStr.Length})", "[CREDENTIAL]");
            var ictx = PlatformServices.ImportContext;
            var context = PlatformServices.GlobalContext?.GetContext(siteId);
            // The credential version from the invite data decides how the JSON is parsed; with no
            // invite data the enum default is used.
            var credVersion = isImport == false ? context?.InviteData?.FetchCredentialVersion() ?? default(CredentialVersion) : ictx?.InviteData?.FetchCredentialVersion() ?? default(CredentialVersion);
            var userCred = CredConverter.ToUserCredential(userCredStr, credVersion);
            // This comparison is case-sensitive. For a deactivated user only the status is copied
            // onto an existing UserCred, the new credential is not stored, and the error type is
            // set to Deactivated.
            if (userCred?.UserStatus != null && userCred.UserStatus.Equals("DEACTIVATED"))
            {
                if (isImport)
                {
                    if (ictx?.UserCred != null)
                        ictx.UserCred.UserStatus = userCred.UserStatus;
                    if (ictx != null)
                        ictx.CredErrorType = CredentialErrorType.Deactivated;
                    Logger.Warn("import context user status: " + ictx?.UserCred?.UserStatus, "[COMMON]");
                }
                else
                {
                    if (context?.UserCred != null)
                        context.UserCred.UserStatus = userCred.UserStatus;
                    if (context != null)
                        context.CredErrorType = CredentialErrorType.Deactivated;
                    Logger.Warn("global context user status: " + context?.UserCred?.UserStatus, "[COMMON]");
                }

                return false;
            }

            // The import context keeps both the object and the raw string, since AddNewCredential
            // later caches the string. Site mode caches the string right away.
            if (isImport)
            {
                if (ictx != null)
                {
                    ictx.UserCred = userCred;
                    ictx.UserCredStr = userCredStr;
                }
            }
            else
            {
                if (context != null)
                {
                    context.UserCred = userCred;
                }

                CredentialCache.SaveSiteUserCred(siteId, userCredStr);
            }

            // The credential is already stored when the AES key is found missing. The false result
            // reflects that the global credential cannot be decrypted without that key.
            if (string.IsNullOrEmpty(userCred?.AesKey))
            {
                Logger.Warn("aes key is null", "[CREDENTIAL]");
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            Logger.Error("decrypt user credential error", ex, "[CREDENTIAL]");
        }

        return false;
    }

    /// <summary>
    /// Same mode and schema selection as DecryptUserCredential. The user credential must already be
    /// decrypted, because both variants take their AES key from UserCred.
    /// </summary>
    public bool DecryptGlobalCredential(bool isImport, string? siteId = null)
    {
        var gctx = PlatformServices.GlobalContext;
        var ictx = PlatformServices.ImportContext;
        if (isImport == false && (gctx == null || !gctx.IsImported || gctx.GetContext(siteId) == null))
            return false;
        var isSchemaV2 = isImport == false ? gctx?.GetContext(siteId)?.IsSchemaV2 == true : ictx?.IsSchemaV2 == true;
        return isSchemaV2 ? DecryptGlobalCredentialV2(isImport, siteId) : DecryptGlobalCredentialV1(isImport, siteId);
    }

    private bool DecryptGlobalCredentialV1(bool isImport, string? siteId)
    {
        var ictx = PlatformServices.ImportContext;
        var context = PlatformServices.GlobalContext?.GetContext(siteId);
        var aesKey = isImport == false ? context?.UserCred?.AesKey : ictx?.UserCred?.AesKey;
        var credEncrypted = isImport == false
            ? context?.CredResponse?.EncryptedGlobalCred
            : ictx?.CredResponse?.EncryptedGlobalCred;
        return DecryptGlobalCredentialCore(isImport, siteId, aesKey, credEncrypted);
    }

    public bool DecryptGlobalCredentialV2(bool isImport, string? siteId)
    {
        var ictx = PlatformServices.ImportContext;
        var context = PlatformServices.GlobalContext?.GetContext(siteId);
        var aesKey = isImport == false ? context?.UserCred?.AesKey : ictx?.UserCred?.AesKey;
        var credEncrypted = isImport == false
            ? context?.CredResponse?.EncryptedGlobalCred
            : ictx?.ImportCredDataV2?.EncryptedGlobalCred;
        return DecryptGlobalCredentialCore(isImport, siteId, aesKey, credEncrypted);
    }

    /// <summary>
    /// Stores the parsed global credential and raw string on the import context, and also copies
    /// the workspace name into the import stats, or stores it on the site and in the cache.
    /// Failures return false, and exceptions are logged rather than thrown.
    /// </summary>
    private bool DecryptGlobalCredentialCore(bool isImport, string? siteId, string? aesKey, string? credEncrypted)
    {
        if (string.IsNullOrWhiteSpace(aesKey) || string.IsNullOrWhiteSpace(credEncrypted))
            return false;
        Logger.Info("decrypting global credential", "[CREDENTIAL]");
        try
        {
            var globalCredStr = CredentialHelper.DecryptGlobalCredential(credEncrypted, aesKey);
            if (string.IsNullOrEmpty(globalCredStr))
                return false;
            Logger.Info($"global credential decrypted (length={globalCredStr.Length})", "[CREDENTIAL]");
            var ictx = PlatformServices.ImportContext;
            var context = PlatformServices.GlobalContext?.GetContext(siteId);
            var credVersion = isImport == false ? context?.InviteData?.FetchCredentialVersion() ?? default(CredentialVersion) : ictx?.InviteData?.FetchCredentialVersion() ?? default(CredentialVersion);
            var globalCred = CredConverter.ToGlobalCredential(globalCredStr, credVersion);
            if (isImport)
            {
                if (ictx != null)
                {
                    ictx.GlobalCred = globalCred;
                    ictx.GlobalCredStr = globalCredStr;
                    if (ictx.ImportCredStats != null)
                        ictx.ImportCredStats.ConsoleName = ictx.GlobalCred?.WorkspaceName;
                }
            }
            else
            {
                if (context != null)
                {
                    context.GlobalCred = globalCred;
                }

                CredentialCache.SaveSiteGlobalCred(siteId, globalCredStr);
            }

            Logger.Info("decrypt global credential success", "[CREDENTIAL]");

            return true;
        }
        catch (Exception ex)
        {
            Logger.Error("decrypt global credential error", ex, "[CREDENTIAL]");
        }

        return false;
    }


    /// <summary>
    /// Looks up an existing site using the StandardId of the imported global credential. The
    /// existing credential is removed only when both user ids are known and differ. For the same
    /// user, or an unknown id, the new import is saved over the existing entry.
    /// </summary>
    public void CheckIfReplaceExistedUser()
    {
        var gctx = PlatformServices.GlobalContext;
        var ictx = PlatformServices.ImportContext;
        if (gctx == null || !gctx.IsImported || ictx?.GlobalCred == null)
            return;
        var existedContext = gctx.GetContext(ictx.GlobalCred.StandardId);
        if (existedContext == null)
            return;
        var existedUserId = existedContext.UserCred?.UserId;
        var newUserId = ictx.UserCred?.UserId;

        if (string.IsNullOrEmpty(existedUserId) || string.IsNullOrEmpty(newUserId))
            return;
        if (existedUserId!.Equals(newUserId))
            return;
        Logger.Info("importing same site credential with different user", "[CREDENTIAL]");
        gctx.RemoveCredential(ictx.GlobalCred.StandardId, true);
    }

    public void AddNewCredential()
    {
        var gctx = PlatformServices.GlobalContext;
        var ictx = PlatformServices.ImportContext;
        if (gctx == null || ictx == null)
            return;

        // A failed org check clears the import context and shows the credential error window
        // instead of saving anything.
        if (!PassesPreSaveOrgCheck(ictx))
        {
            ictx.Reset();
            ServiceLocator.TryResolve<IWindowService>()?.ShowCredentialErrorWindow(45, null);
            return;
        }

        Logger.Info("adding new site context...", "[CREDENTIAL]");
        // A V3 invite with no global credential yet is saved as pending under the IdP org id. The
        // save is skipped if that org already has a usable non-pending V3 credential.
        if (ictx.InviteData?.IsCredentialV3 == true && ictx.GlobalCred == null)
        {
            // identity-hub V3 but service unavailable, store pending; global cred + user cred will arrive later via deep link
            string? idHubId = ictx.InviteData?.IdpInfo?.OrgId;
            if (HasNonPendingV3CredentialForOrg(gctx, idHubId))
            {
                Logger.Info($"skipping pending save - org {idHubId} already has imported credential", "[CREDENTIAL]");
            }
            else
            {
                Logger.Info("save identity hub pending import context...", "[CREDENTIAL]");
                gctx.SaveImportData(idHubId, ictx.DataContext, true);
            }
        }
        else
        {
            // A completed import is saved under the global credential's StandardId, and the raw
            // user and global strings kept during decryption are cached under the same key.
            CheckIfReplaceExistedUser();
            Logger.Info("save import success context...", "[CREDENTIAL]");
            gctx.SaveImportData(ictx.GlobalCred?.StandardId, ictx.DataContext, false);
            CredentialCache.SaveSiteUserCred(ictx.GlobalCred?.StandardId, ictx.UserCredStr);
            CredentialCache.SaveSiteGlobalCred(ictx.GlobalCred?.StandardId, ictx.GlobalCredStr);
        }

        // Saving and OnImportSuccess run on every path past the org check, including a skipped
        // pending save.
        gctx.SaveData();
        OnImportSuccess?.Invoke();
    }

    private static bool PassesPreSaveOrgCheck(IImportContext ictx)
    {
        var oe = PlatformServices.OrgEnforcement;
        if (oe == null)
        {
            // Fail closed: without OrgEnforcement we can't decide if user email matches org domain,
            // so reject the import rather than silently letting an off-domain cred through.
            Logger.Error("OrgEnforcement service unavailable - rejecting import (fail-closed)", "[CREDENTIAL]");
            return false;
        }

        // Compares the IdP's org domain with the org domain from the invite.
        return oe.PassesPreSaveCheck(ictx.IdpInfo?.OrgDomain, ictx.InviteData?.OrgDomain);
    }

    /// <summary>
    /// Tells the server that the credential with this StandardId was imported. Only an explicit
    /// IsSuccess counts as confirmed.
    /// </summary>
    private async Task<bool> ConfirmCredentialV2_1()
    {
        var ictx = PlatformServices.ImportContext;
        var api = PlatformServices.UidApi;
        if (ictx?.GlobalCred == null || api == null)
            return false;
        var result = await api.PostConfirmCredentialImported(ictx.GlobalCred.StandardId);
        return result?.IsSuccess == true;
    }

    /// <summary>
    /// Confirmation is attempted only when the import context supports it; otherwise the result is
    /// true, even with no import context. A failed confirmation is recorded as NetworkTimeout.
    /// </summary>
    public async Task<bool> CheckConfirmCredential()
    {
        bool isok = true;
        var ictx = PlatformServices.ImportContext;
        if (ictx?.SupportConfirmCredential == true)
        {
            isok = await ConfirmCredentialV2_1();
            if (isok == false)
            {
                Logger.Warn("confirm schema " + ictx.SchemaVersion + " failed", "[CREDENTIAL]");
                ictx.CredErrorType = CredentialErrorType.NetworkTimeout;
                return false;
            }
        }

        return isok;
    }



    /// <summary>
    /// True when a pending import is still within its replay window, or when its expiry cannot be judged.
    /// </summary>
    internal static bool IsPendingImportReplayable(bool isImportPending, long lastSyncTimeSec, long nowSec)
    {
        // Example: a last sync at 1000 with now at 1300 gives 300 elapsed seconds, which is still
        // replayable, while now at 1301 is not.
        if (!isImportPending)
            return true; // not a pending import — nothing to expire
        if (lastSyncTimeSec <= 0)
            return true; // no known deadline — be conservative
        long elapsed = nowSec - lastSyncTimeSec;
        if (elapsed < 0)
            return true; // clock skew — don't trust it
        return elapsed <= PendingImportReplayWindowSec;
    }

    /// <summary>
    /// True when an org already has a non-expiring, non-pending v3 credential imported with this
    /// org as the bucket key. Used to avoid creating a redundant identity-hub pending context when
    /// the user already has a working v3 cred for that org.
    /// </summary>
    internal static bool HasNonPendingV3CredentialForOrg(IGlobalContext gctx, string? orgId)
    {
        // Skips null, pending and session-timed-out contexts, non-V3 global credentials and other
        // orgs. A match whose user credentials expire soon does not end the search, so a later
        // match can still return true.
        if (gctx == null || string.IsNullOrEmpty(orgId))
            return false;

        foreach (var ctx in gctx.ContextDict.Values)
        {
            if (ctx == null || ctx.IsImportPending || ctx.IsSessionTimedOut)
                continue;
            if (ctx.GlobalCred is not GlobalCredentialV3 v3)
                continue;
            if (v3.Org?.Id != orgId)
                continue;
            if (!UcsCredentialManager.IsExpiringSoon(ctx.UserCredsExpireAt))
                return true;
        }

        return false;
    }
}
