/*
 * Converts a credential response into credential data on the shared import context, then decrypts
 * the user and global credentials. It accepts two response shapes: the console's envelope of
 * ImportedCredentialDataV2, or a public-key response. Each ParseCred overload runs its envelope
 * check first, which rejects failures and stores the data. The user credential is then decrypted,
 * and the global credential after it, all timed by the context's stats. Success and FailReason
 * hold the outcome of the most recent call, and the importers read them afterwards.
 */
using MELRAVAN.Common.ConsoleConnection;
using MELRAVAN.Common.Error;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Json;
using MELRAVAN.Common.Platform;
using System;

namespace MELRAVAN.Common.Credential;

internal class CredentialParser
{
    /// <summary>
    /// Starts as "Unknown Error" and is overwritten at each failure point. ParseCred presets it
    /// before decryption, so after a fully successful ParseCred it still reads "decrypt credential
    /// failed" and only means something when Success is false.
    /// </summary>
    public string FailReason { get; private set; } = "Unknown Error";
    /// <summary>
    /// Only the ParseCred overloads assign this. Calling ParseConsoleMsg directly leaves it
    /// unchanged.
    /// </summary>
    public bool Success   { get; private set; }

    public bool ParseConsoleMsg(string jsonStr)
    {
        // Null or empty input returns false without touching FailReason or Success.
        if (string.IsNullOrEmpty(jsonStr)) return false;

        // A JSON text of "null" deserializes to null, which the overload below reports as "Unknown
        // Error".
        var json = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonResult<ImportedCredentialDataV2>>(jsonStr);
        return ParseConsoleMsg(json);
    }

    bool ParseConsoleMsg(JsonResult<ImportedCredentialDataV2> json)
    {
        try
        {
            if (json == null)
            {
                FailReason = "Unknown Error";
                Logger.Warn("parse console message: response is null", "[CREDENTIAL]");
                return false;
            }

            var ctx = PlatformServices.ImportContext;

            // For a failed envelope, the credential error type goes on the context (when one
            // exists) and ErrorHandler's code becomes FailReason.
            if (!json.IsSuccess)
            {
                if (ctx != null)
                    ctx.CredErrorType = ErrorHandler.GetCredentialErrorType(json);

                FailReason = ErrorHandler.GetErrorCode(json);
                Logger.Warn($"request credential failed, code: {json.code} codeS: {json.codeS ?? ""} " +
                    $"cause: {json.CauseCode ?? ""} error: {json.Error ?? ""} msg: {json.msg ?? ""} " +
                    $"exception: {json.exceptionType?.Name ?? "none"}", "[CREDENTIAL]");
                return false;
            }

            // An enterprise console is rejected with CredentialErrorType.Upgraded, and its data is
            // not stored on the context.
            if (json.data.IsEnterprise)
            {
                FailReason = "upgraded to ent";
                if (ctx != null)
                    ctx.CredErrorType = CredentialErrorType.Upgraded;

                Logger.Warn($"this console has upgraded to enterprise", "[CREDENTIAL]");
                return false;
            }

            // Without a context the data is dropped, but the method still returns true.
            if (ctx != null)
            {
                ctx.ImportCredDataV2 = json.data;
                Logger.Debug($"ImportCredDataV2: {ctx.ImportCredDataV2}", "[CREDENTIAL]");

                // An empty SchemaVersion leaves whatever value the context already held.
                if (!string.IsNullOrEmpty(json.data?.SchemaVersion))
                    ctx.SchemaVersion = json.data.SchemaVersion;
            }

            return true;
        }
        catch (Exception ex)
        {
            // FailReason becomes the short exception type name, for example
            // "NullReferenceException".
            FailReason = ex?.GetType()?.Name;
            Logger.Error("parse console message error", ex, "[CREDENTIAL]");
            return false;
        }
    }

    public bool ParseCred(string jsonStr)
    {
        if (string.IsNullOrEmpty(jsonStr)) return false;

        var json = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonResult<ImportedCredentialDataV2>>(jsonStr);
        return ParseCred(json);
    }

    public bool ParseCred(JsonResult<ImportedCredentialDataV2> json)
    {
        // The stats object and crypto helper are captured once, so the paired Start/End calls hit
        // the same stats object.
        var stats = PlatformServices.ImportContext?.ImportCredStats;
        var cryptoHelper = PlatformServices.CredentialCrypto;

        try
        {
            // StartDecryptCred is matched by EndDecryptCred in the finally block, so the timing
            // closes on early returns and on exceptions.
            stats?.StartDecryptCred();

            Success = ParseConsoleMsg(json);
            Logger.Info($"parse credential message result: {Success}" + (Success ? "" : ", fail reason: " + FailReason), "[CREDENTIAL]");
            if (!Success)
                return false;

            FailReason = "decrypt credential failed";
            // A missing crypto helper yields null, and null == true is false, so decryption counts
            // as failed.
            Success = cryptoHelper?.DecryptUserCredential() == true;
            Logger.Info($"decrypt user credential result: {Success}", "[CREDENTIAL]");
            if (!Success)
                return false;

            // The global credential is decrypted only after the user credential succeeded, and its
            // result is the method's result.
            Success = cryptoHelper?.DecryptGlobalCredential() == true;
            Logger.Info($"decrypt global credential result: {Success}", "[CREDENTIAL]");
            return Success;
        }
        finally
        {
            stats?.EndDecryptCred();
        }
    }

    /// <summary>
    /// Unlike ParseConsoleMsg, this path maps Flurl network exceptions separately, rejects a null
    /// data payload, converts the payload, and has no enterprise check.
    /// </summary>
    bool ParseJsonResult(JsonResult<UcsPublikeyResponse> json)
    {
        try
        {
            if (json == null)
            {
                FailReason = "Unknown Error";
                Logger.Warn("parse sso publickey: response is null", "[CREDENTIAL]");
                return false;
            }

            var ctx = PlatformServices.ImportContext;

            if (!json.IsSuccess)
            {
                // This runs before ErrorHandler so that both Flurl exception types map to
                // NetworkTimeout with FailReason "network_error", rather than a backend error
                // code.
                if (json.exceptionType == typeof(Flurl.Http.FlurlHttpException)
                    || json.exceptionType == typeof(Flurl.Http.FlurlHttpTimeoutException))
                {
                    if (ctx != null)
                        ctx.CredErrorType = CredentialErrorType.NetworkTimeout;

                    FailReason = "network_error";
                    Logger.Warn($"sso publickey request network failure, " +
                        $"exception: {json.exceptionType?.Name ?? "unknown"} " +
                        $"code: {json.code} msg: {json.msg ?? ""}", "[CREDENTIAL]");
                    return false;
                }

                if (ctx != null)
                    ctx.CredErrorType = ErrorHandler.GetCredentialErrorType(json);

                FailReason = ErrorHandler.GetErrorCode(json);
                Logger.Warn($"request credential failed, code: {json.code} codeS: {json.codeS ?? ""} " +
                    $"cause: {json.CauseCode ?? ""} error: {json.Error ?? ""} msg: {json.msg ?? ""} " +
                    $"exception: {json.exceptionType?.Name ?? "none"}", "[CREDENTIAL]");
                return false;
            }

            if (json.data == null)
            {
                FailReason = "Unknown Error";
                Logger.Warn("SsoPostPublickey response data is null", "[CREDENTIAL]");
                return false;
            }

            // The public-key response is converted into the same ImportedCredentialDataV2 shape
            // that the console path stores.
            if (ctx != null)
                ctx.ImportCredDataV2 = json.data.ConvertToImportCredData();

            // Either log line can appear on success. With no context, echoed is null and the "not
            // echoed" message is logged.
            var echoed = ctx?.ImportCredDataV2?.SyncedCapabilities;
            if (echoed != null && echoed.Count > 0)
                Logger.Info("imported credential capabilities recorded [" + string.Join(", ", echoed) + "]", "[CREDENTIAL]");
            else
                Logger.Info("imported credential capabilities not echoed by backend - backfill will report later", "[CREDENTIAL]");

            return true;
        }
        catch (Exception ex)
        {
            FailReason = ex?.GetType()?.Name;
            Logger.Error("parse console message error", ex, "[CREDENTIAL]");
            return false;
        }
    }

    /// <summary>
    /// This runs the same parse, decrypt-user, decrypt-global sequence as the other overload,
    /// differing only in the envelope check.
    /// </summary>
    public bool ParseCred(JsonResult<UcsPublikeyResponse> json)
    {
        var stats = PlatformServices.ImportContext?.ImportCredStats;
        var cryptoHelper = PlatformServices.CredentialCrypto;

        try
        {
            stats?.StartDecryptCred();

            Success = ParseJsonResult(json);
            Logger.Info($"parse credential message result: {Success}" + (Success ? "" : ", fail reason: " + FailReason), "[CREDENTIAL]");
            if (!Success)
                return false;

            FailReason = "decrypt credential failed";
            Success = cryptoHelper?.DecryptUserCredential() == true;
            Logger.Info($"decrypt user credential result: {Success}", "[CREDENTIAL]");
            if (!Success)
                return false;

            Success = cryptoHelper?.DecryptGlobalCredential() == true;
            Logger.Info($"decrypt global credential result: {Success}", "[CREDENTIAL]");
            return Success;
        }
        finally
        {
            stats?.EndDecryptCred();
        }
    }
}
