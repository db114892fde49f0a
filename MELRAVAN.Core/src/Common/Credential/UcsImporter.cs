/*
 * Runs one SSO credential import by posting the local public key to the UID API and passing the
 * reply to CredentialParser. It picks one of two flows: an identity-provider flow using a one-time
 * code, or an AD flow using the invite's username and password. The import-state generation
 * captured at construction lets a reply be dropped if a newer import replaced the state while the
 * request was in flight. Import is the entry point: it catches exceptions, keeps a failure reason,
 * and marks a 5xx reply as a service failure on the import context.
 */
using System;
using System.Threading.Tasks;
using Identity.Net.Utils;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Error;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Json;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.Utils;

namespace MELRAVAN.Common.Credential
{
    class UcsImporter
    {
        private readonly string _code;
        private readonly (string, string) _pubkeys;

        // Import state generation captured at construction. A response completing after the
        // state was replaced is detected against this baseline and abandoned.
        private readonly int _stateGeneration;

        /// <summary>
        /// Starts as a timeout reason; HTTP callbacks, supersession and exceptions overwrite it.
        /// </summary>
        private string _failReason = "request timeout";
        private CredentialParser _parser = new CredentialParser();

        public UcsImporter(string code, (string, string) pubkeys)
        {
            _code = code;
            _pubkeys = pubkeys;
            _stateGeneration = PlatformServices.ImportContext?.StateGeneration ?? 0;
        }

        /// <summary>
        /// Called after the await; on a generation mismatch it sets the fail reason and returns
        /// true, so the caller skips parsing and reports failure.
        /// </summary>
        private bool Superseded()
        {
            var current = PlatformServices.ImportContext?.StateGeneration ?? 0;
            if (current != _stateGeneration)
            {
                Logger.Warn($"sso publickey response abandoned - import state replaced while the " +
                            $"request was in flight (generation {_stateGeneration} -> {current})",
                            "[CREDENTIAL]");
                _failReason = "superseded by a newer import";
                return true;
            }
            return false;
        }

        [Obsolete]
        private async Task<bool> ImportCoreOld()
        {
            var data = PostPublickeyDataFactory.Create(_code, _pubkeys);
            var res = PlatformServices.UidApi == null
                ? null
                : await PlatformServices.UidApi.PostPublicKeyIdp(
                PlatformServices.ImportContext?.InviteData?.Domain,
                data, call =>
                {
                    if (call?.Succeeded != true)
                    {
                        _failReason = $"download credential failed {FlurlCallHelper.GetResultStatus(call)}";
                    }
                });

            return _parser.ParseCred(res);
        }

        private async Task<bool> ImportCore()
        {
            var inviteData = PlatformServices.ImportContext?.InviteData;

            // Select the UCS SSO public-key registration flow based on invite context.
            var hasPassword = inviteData?.Password.IsEmpty() ?? true;
            UcsPostPublickeyData data = hasPassword
                ? UcsPostPublickeyDataFactory.CreateIdp(_code, _pubkeys.Item1)
                : UcsPostPublickeyDataFactory.CreateAd(_pubkeys.Item1, inviteData.Username, inviteData.Password);

            var authMode = hasPassword ? "idp" : "ad";
            int? httpStatus = null;

            var res = PlatformServices.UidApi == null
                ? null
                : await PlatformServices.UidApi.PostSsoPublickey(
                    inviteData?.Domain,
                    data, call =>
                    {
                        // The HTTP status is recorded only once the request completed, so
                        // transport/timeout failures (no response) stay null.
                        httpStatus = call?.Completed == true ? call?.Response?.StatusCode : null;

                        // Any reply other than a succeeded 200 overwrites the fail reason and is
                        // logged with the chosen mode.
                        if (call?.Succeeded != true || call?.Response?.StatusCode != 200)
                        {
                            _failReason = $"download credential failed {FlurlCallHelper.GetResultStatus(call)}";
                            Logger.Warn($"sso publickey post failed, mode: {authMode}, " +
                                        $"status: {FlurlCallHelper.GetResultStatus(call)}, succeeded: {call?.Succeeded}",
                                        "[CREDENTIAL]");
                        }
                    });

            // Checked before parsing, so a stale reply never reaches the parser.
            if (Superseded())
            {
                return false;
            }

            var parsed = _parser.ParseCred(res);

            // A 5xx reply is a service failure, not a network failure, so it is
            // reported as such when parsing failed.
            if (!parsed)
            {
                // httpStatus was captured by the callback during the await, so it is final by this
                // point.
                ReclassifyServerError(httpStatus);
            }

            return parsed;
        }

        private static void ReclassifyServerError(int? httpStatus)
        {
            if (!IsServerError(httpStatus))
            {
                return;
            }

            var context = PlatformServices.ImportContext;
            if (context == null)
            {
                return;
            }

            Logger.Warn($"sign-in failed with HTTP {httpStatus} - reporting a service failure " +
                        $"rather than a network error", "[CREDENTIAL]");
            context.CredErrorType = CredentialErrorType.ServiceUnavailable;
        }

        internal static bool IsServerError(int? httpStatus)
        {
            // A null status compares false, so a request with no response is never a server error;
            // 503 gives true, 600 gives false.
            return httpStatus >= 500 && httpStatus < 600;
        }

        public async Task<bool> Import()
        {
            var success = false;

            Logger.Info("import credential via idp login....", "[CREDENTIAL]");

            try
            {
                success = await ImportCore();

            }
            catch (Exception e)
            {
                Logger.Error("import credential via idp login error: ", e, "[CREDENTIAL]");
                // The exception's type name becomes the fail reason.
                _failReason = e?.GetType()?.Name;
            }
            finally
            {
                // The parser's reason is used only when no other reason is held.
                if (_failReason == null)
                {
                    _failReason = _parser.FailReason;
                }
            }

            return success;
        }
    }
}
