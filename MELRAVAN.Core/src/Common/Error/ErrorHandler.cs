/*
 * Turns a server response into a CredentialErrorType, then turns that type into a localized title
 * and message pair for display. GetCredentialErrorType is the entry point: with isCredResponse it
 * takes the v1 path, which also looks at network failures and the console version; otherwise it
 * takes the v2 path, which only reads the code fields. Both paths resolve a code string through
 * ParseCredentialErrorType and the shared static ErrorTypeMapping, which the code here only reads.
 * GetErrorTipMessage is the second step and takes the resulting type. GetErrorCode exposes the raw
 * code string separately.
 */
using Flurl.Http;
using Identity.Net;
using Identity.Net.Utils;
using System;
using System.Collections.Generic;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Json;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.Common.Error
{
    /// <summary>
    /// Translates server error codes into a CredentialErrorType and that type into a localized
    /// title and message pair.
    /// </summary>
    internal static class ErrorHandler
    {
        /// <summary>
        /// Error Type mapping
        /// </summary>
        private static Dictionary<string, CredentialErrorType> ErrorTypeMapping = new Dictionary<string, CredentialErrorType>
        {
            {"E_U_STANDARD_CREDENTIAL_NOT_FOUND", CredentialErrorType.Expired },
            {"E_U_STANDARD_LINK_EXPIRED", CredentialErrorType.Expired },
            {"CODE_CREDS_LINK_EXPIRED", CredentialErrorType.Expired },
            {"E_U_STANDARD_CREDENTIAL_HAS_EXPIRED", CredentialErrorType.Expired_Usable },
            {"CODE_USER_USER_IS_DEACTIVATED", CredentialErrorType.Deactivated },
            {"E_U_STANDARD_CREDENTIAL_LIMIT_DOWNLOAD", CredentialErrorType.Used },
            {"E_U_STANDARD_LINK_LIMIT_DOWNLOAD", CredentialErrorType.Used },
            {"E_U_STANDARD_CREDENTIAL_CODE_NOT_MATCH", CredentialErrorType.VerifyCodeError},
            {"E_U_STANDARD_LINK_CODE_NOT_MATCH", CredentialErrorType.VerifyCodeError},
            {"E_U_STANDARD_CREDENTIAL_INVALID_RESTORED", CredentialErrorType.UnavilableCredential},
            {"E_U_STANDARD_LINK_INVALID", CredentialErrorType.UnavilableCredential},
            {"CODE_CREDS_NOT_FOUND", CredentialErrorType.UnavilableCredential},
            {"E_U_STANDARD_CONSOLE_DEACTIVATED", CredentialErrorType.ServiceDeactivated},
            {"E_U_STANDARD_MAC_NOT_MATCH", CredentialErrorType.ServiceDeactivated},
            {"E_U_STANDARD_MAC_TRANSFERRED", CredentialErrorType.ServiceDeactivated},
            {"E_U_STANDARD_CREDENTIAL_SCHEMA_VERSION_MISMATCH", CredentialErrorType.Update},
            {"E_U_STANDARD_CREDENTIAL_REVOKED_BY_CONSOLE_DEACTIVATED", CredentialErrorType.Deactivated_Revoked},
            {"E_U_STANDARD_CREDENTIAL_REVOKED", CredentialErrorType.Revoked},
            {"E_U_STANDARD_CREDENTIAL_REVOKED_BY_RESEND", CredentialErrorType.Revoked},
            {"E_U_STANDARD_CREDENTIAL_REVOKED_BY_LIMIT", CredentialErrorType.Revoked},
            {"CODE_USER_NOT_EXIST", CredentialErrorType.UcsAccountNotExist},
            {"CODE_CREDENTIAL_INVALID", CredentialErrorType.UcsInvalidPassword},
            {"CODE_CREDENTIAL_CODE_EXPIRED", CredentialErrorType.UcsResign},
            {"CODE_CREDENTIAL_CODE_INVALID", CredentialErrorType.UcsResign},
            {"CODE_UNAUTHORIZED", CredentialErrorType.UcsResign},
            {"CODE_UCS_ERROR", CredentialErrorType.UcsResign},
            {"CODE_CREDENTIAL_NOT_FOUND", CredentialErrorType.UcsCredNotFound},// v2 version
            {"CODE_DIRECTORY_U_TOO_MANY_RETURNED", CredentialErrorType.CODE_DIRECTORY_U_TOO_MANY_RETURNED},
            {"CODE_DIRECTORY_INVALID_CREDENTIALS_MUST_CHANDE_PWD", CredentialErrorType.CODE_DIRECTORY_INVALID_CREDENTIALS_MUST_CHANDE_PWD},
            {"CODE_DIRECTORY_INVALID_CREDENTIALS_ACCOUNT_LOCKED", CredentialErrorType.CODE_DIRECTORY_INVALID_CREDENTIALS_ACCOUNT_LOCKED},
            {"CODE_DIRECTORY_INVALID_CREDENTIALS_ACCOUNT_EXPIRED", CredentialErrorType.CODE_DIRECTORY_INVALID_CREDENTIALS_ACCOUNT_EXPIRED},
            {"CODE_DIRECTORY_INVALID_CREDENTIALS_ACCOUNT_DISABLED", CredentialErrorType.CODE_DIRECTORY_INVALID_CREDENTIALS_ACCOUNT_DISABLED},
            {"CODE_DIRECTORY_INVALID_CREDENTIALS_PWD_EXPIRED", CredentialErrorType.CODE_DIRECTORY_INVALID_CREDENTIALS_PWD_EXPIRED},
            {"CODE_DIRECTORY_INVALID_CREDENTIALS_NOT_ALLOW_LOGIN", CredentialErrorType.CODE_DIRECTORY_INVALID_CREDENTIALS_NOT_ALLOW_LOGIN},

            {"organization_not_found", CredentialErrorType.organization_not_found},// v2 version
            {"identity_hub_not_found", CredentialErrorType.identity_hub_not_found},// v2 version
            {"CODE_CREDENTIAL_HAS_SIGN_OUT", CredentialErrorType.CODE_CREDENTIAL_HAS_SIGN_OUT},
            {"CODE_CREDENTIAL_HAS_REVOKED", CredentialErrorType.CODE_CREDENTIAL_HAS_REVOKED},
            {"CODE_CREDENTIAL_USER_HAS_DEACTIVATED", CredentialErrorType.CODE_CREDENTIAL_USER_HAS_DEACTIVATED},
            {"CODE_CREDENTIAL_USER_HAS_DELETED", CredentialErrorType.CODE_CREDENTIAL_USER_HAS_DELETED},
            {"E_U_STANDARD_CREDENTIAL_INVALID_REVERTED", CredentialErrorType.E_U_STANDARD_CREDENTIAL_INVALID_REVERTED},
            {"CODE_CREDENTIAL_LINK_CODE_NOT_MATCH", CredentialErrorType.CODE_CREDENTIAL_LINK_CODE_NOT_MATCH},
            {"CODE_CREDENTIAL_LINK_EXPIRED", CredentialErrorType.CODE_CREDENTIAL_LINK_EXPIRED},
            {"CODE_CREDENTIAL_LINK_LIMIT_DOWNLOAD", CredentialErrorType.CODE_CREDENTIAL_LINK_LIMIT_DOWNLOAD},
            {"CODE_CREDENTIAL_LINK_CODE_TOO_MANY_ATTEMPTS", CredentialErrorType.CODE_CREDENTIAL_LINK_CODE_TOO_MANY_ATTEMPTS},

            {"CODE_DIRECTORY_IDP_DISABLED", CredentialErrorType.CODE_DIRECTORY_IDP_DISABLED},
            {"CODE_DIRECTORY_IDP_NOT_CONFIG", CredentialErrorType.CODE_DIRECTORY_IDP_NOT_CONFIG},
            {"CODE_DIRECTORY_NOT_REGISTERED", CredentialErrorType.CODE_DIRECTORY_NOT_REGISTERED},
        };

        /// <summary>
        /// Parse the error code string
        /// </summary>
        /// <param name="errorCode"></param>
        /// <returns></returns>
        private static CredentialErrorType ParseCredentialErrorType(string errorCode)
        {
            // Null or empty codes map to Default rather than throwing from the dictionary lookup.
            if (string.IsNullOrEmpty(errorCode))
            {
                return CredentialErrorType.Default;
            }

            // The dictionary uses the default comparer, so matching is exact and case-sensitive.
            // For example, "CODE_CREDS_LINK_EXPIRED" gives Expired, but "code_creds_link_expired"
            // falls through to Default. Many codes share one type: the three revoke codes all give
            // Revoked, and the four UCS re-sign codes all give UcsResign.
            if (ErrorTypeMapping.TryGetValue(errorCode, out CredentialErrorType errorType))
            {
                return errorType;
            }
            // An unknown code ends up as Default, and GetErrorTipMessage returns two empty strings
            // for Default. A new server code therefore shows no tip until it is added to the
            // mapping.
            return CredentialErrorType.Default;
        }
        /// <summary>
        ///  Only for credential response, v1 version
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="jsonResult"></param>
        /// <returns></returns>
        private static CredentialErrorType GetCredentialErrorType_CredResponse<T>(JsonResult<T> jsonResult)
        {
            // Order of overrides matters: the code mapping is applied first, then a network
            // failure, then an enterprise upgrade replaces it.
            CredentialErrorType errorType = CredentialErrorType.Default;
            // A null result returns Default before any code, exception or data field is read.
            if (jsonResult == null)
            {
                return errorType;
            }
            // The v1 path reads only codeStr. CauseCode and codeS play no part here, unlike the v2
            // path and GetErrorCode.
            errorType = ParseCredentialErrorType(jsonResult.codeStr);
            // network error
            if (jsonResult.code == -1)
            {
                // Only Flurl timeout and generic HTTP exceptions count as a network timeout; other
                // exception types keep the mapped code.
                if (jsonResult.exceptionType.Equals(typeof(FlurlHttpTimeoutException)) 
                    || jsonResult.exceptionType.Equals(typeof(FlurlHttpException)))
                {
                    // This replaces whatever the code mapped to. For example, code -1 with a
                    // FlurlHttpTimeoutException and codeStr "E_U_STANDARD_LINK_EXPIRED" gives
                    // NetworkTimeout, not Expired. Type.Equals compares exact types, so a subclass
                    // of FlurlHttpException other than the timeout type does not match.
                    errorType = CredentialErrorType.NetworkTimeout;
                }
            }
            // upgrade to enterprise version
            if (typeof(T)?.Equals(typeof(CredentialResponse)) == true)
            {
                // The test is on the generic argument T, not on the runtime type of data. If data
                // is null or not a CredentialResponse, the as-cast gives null and no upgrade
                // happens. The string comparison is ordinal and case-sensitive, so "Enterprise"
                // does not trigger it.
                if (((jsonResult.data as CredentialResponse)?.ConsoleVersion)?.Equals("enterprise") == true)
                {
                    // Because this check runs last, it also overrides NetworkTimeout. A timed-out
                    // v1 response whose data still says "enterprise" comes out as Upgraded.
                    errorType = CredentialErrorType.Upgraded;
                }
            }
            // Possible results on this path are any mapped type, Default, NetworkTimeout or
            // Upgraded.
            return errorType;
        }
        /// <summary>
        /// Only for v2 version; import_cred_v2
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="jsonResult"></param>
        /// <returns></returns>
        private static CredentialErrorType GetCredentialErrorType_ImportCredDataV2<T>(JsonResult<T> jsonResult)
        {
            CredentialErrorType errorType = CredentialErrorType.Default;
            // The v2 path never checks for code -1 or the console version. A network failure here
            // maps only through its code fields, which often yields Default, and this path never
            // produces NetworkTimeout or Upgraded.
            if (jsonResult == null)
            {
                return errorType;
            }

            // For v2 responses the cause code is preferred, then codeS, then codeStr, taking the
            // first that is not empty.
            string errorCode = jsonResult.CauseCode;
            if (string.IsNullOrEmpty(errorCode))
            {
                errorCode = jsonResult.codeS;
            }
            if (string.IsNullOrEmpty(errorCode))
            {
                errorCode = jsonResult.codeStr;
            }
            // Example: CauseCode "" and codeS "CODE_UNAUTHORIZED" skip the codeStr fallback and
            // give UcsResign. If all three fields are empty, the null or empty string reaches the
            // parser and Default comes back.
            errorType = ParseCredentialErrorType(errorCode);
            return errorType;
        }

        /// <summary>
        /// Determine CredentialErrorType by response
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="jsonResult"></param>
        /// <param name="isCredResponse"></param>
        /// <returns></returns>
        public static CredentialErrorType GetCredentialErrorType<T>(JsonResult<T> jsonResult, bool isCredResponse = false)
        {

            // isCredResponse defaults to false, so a caller that omits it gets the v2 behaviour
            // even for a credential download response.
            if (isCredResponse)
            {
                return GetCredentialErrorType_CredResponse(jsonResult);
            }
            return GetCredentialErrorType_ImportCredDataV2(jsonResult);
        }

        /// <summary>
        /// Uses a different priority from the v2 lookup: codeStr first, then CauseCode, then codeS;
        /// a null result yields null.
        /// </summary>
        public static string GetErrorCode<T>(JsonResult<T> jsonResult)
        {
            // The code returned here can differ from the one that chose the type. With codeStr "A"
            // and CauseCode "B", this method returns "A", but the v2 type lookup used "B".
            string errorCode = jsonResult?.codeStr;
            if (string.IsNullOrEmpty(errorCode))
            {
                errorCode = jsonResult?.CauseCode;
            }

            if (string.IsNullOrEmpty(errorCode))
            {
                errorCode = jsonResult?.codeS;
            }
            // When codeStr and CauseCode are both empty, whatever codeS holds is returned as is,
            // which can be an empty string as well as null.
            return errorCode;
        }

        /// <summary>
        /// Returns a title and a message; an empty title means the caller shows the message alone.
        /// </summary>
        public static Tuple<string, string> GetErrorTipMessage(CredentialErrorType errorType)
        {
            // Several types map to identical key pairs, so changing one resource key changes every
            // type that shares it. Each case reads its keys through Resource.GetString at call
            // time.
            switch (errorType)
            {
                case CredentialErrorType.Expired:
                // Expired and Expired_Usable share this pair, and CODE_CREDENTIAL_LINK_EXPIRED
                // further down uses the same two keys.
                case CredentialErrorType.Expired_Usable:
                    {
                        return Tuple.Create(Resource.GetString("error.credential.title.expired"), Resource.GetString("error.credential.ask_new_credential"));
                    }
                case CredentialErrorType.Upgraded:
                    {
                        return Tuple.Create(Resource.GetString("error.credential.title.not_available"), Resource.GetString("error.credential.upgraded"));
                    }
                case CredentialErrorType.Deactivated:
                    {
                        return Tuple.Create(Resource.GetString("error.credential.title.revoke"), Resource.GetString("error.credential.revoked"));
                    }
                case CredentialErrorType.Used:
                    {
                        // CODE_CREDENTIAL_LINK_LIMIT_DOWNLOAD below returns these same two keys.
                        return Tuple.Create(Resource.GetString("error.credential.title.not_available"), Resource.GetString("error.credential.used"));
                    }
                case CredentialErrorType.Update:
                    {
                        return Tuple.Create(Resource.GetString("error.credential.title.update"), Resource.GetString("error.credential.update"));
                    }
                case CredentialErrorType.UnavilableCredential:
                    {
                        // UnavilableCredential shares its message key with the expired cases but
                        // uses the not_available title.
                        return Tuple.Create(Resource.GetString("error.credential.title.not_available"), Resource.GetString("error.credential.ask_new_credential"));
                    }
                case CredentialErrorType.NetworkTimeout:
                    {
                        // NetworkTimeout comes only from the v1 path of GetCredentialErrorType,
                        // when code is -1 with a Flurl HTTP exception type.
                        return Tuple.Create(Resource.GetString("error.credential.title.load_failed"), Resource.GetString("error.network_error"));
                    }
                case CredentialErrorType.ServiceDeactivated:
                    {
                        return Tuple.Create(Resource.GetString("error.credential.title.not_available"), Resource.GetString("error.credential.service_deactivated"));
                    }
                case CredentialErrorType.Deactivated_Revoked:
                    {
                        // Deactivated_Revoked and Revoked share this title key but have different
                        // message keys.
                        return Tuple.Create(Resource.GetString("error.credential.unavailable"), Resource.GetString("error.credential.revoke_by_deactivated"));
                    }
                case CredentialErrorType.Revoked:
                    {
                        return Tuple.Create(Resource.GetString("error.credential.unavailable"), Resource.GetString("error.credential.revoke_ask_invitation"));
                    }
                case CredentialErrorType.UcsCredNotFound:
                    {
                        // CODE_CREDENTIAL_USER_HAS_DEACTIVATED and
                        // CODE_CREDENTIAL_USER_HAS_DELETED reuse this title key with their own
                        // messages.
                        return Tuple.Create(Resource.GetString("error.credential.unavailable.org"), Resource.GetString("error.credential.org.contact"));
                    }
                case CredentialErrorType.organization_not_found:
                    {
                        // This is the first of the cases that return an empty title. The others
                        // are identity_hub_not_found, CODE_CREDENTIAL_LINK_CODE_NOT_MATCH,
                        // InvalidDomain, NetworkError, the IdP cases, SslCertInvalid, OnlyNoneIdp
                        // and IdpLoginUnknownError.
                        return Tuple.Create("", Resource.GetString("error.ucs.rotate.organization_not_found"));
                    }
                case CredentialErrorType.identity_hub_not_found:
                    {
                        return Tuple.Create("", Resource.GetString("error.ucs.rotate.identity_hub_not_found"));
                    }
                case CredentialErrorType.CODE_CREDENTIAL_HAS_REVOKED:
                    {
                        return Tuple.Create(Resource.GetString("error.ucs.rotate.device_remove"), Resource.GetString("error.ucs.rotate.CODE_CREDENTIAL_HAS_REVOKED"));
                    }
                case CredentialErrorType.CODE_CREDENTIAL_USER_HAS_DEACTIVATED:
                    {
                        return Tuple.Create(Resource.GetString("error.credential.unavailable.org"), Resource.GetString("error.ucs.rotate.CODE_CREDENTIAL_USER_HAS_DEACTIVATED"));
                    }
                case CredentialErrorType.CODE_CREDENTIAL_USER_HAS_DELETED:
                    {
                        return Tuple.Create(Resource.GetString("error.credential.unavailable.org"), Resource.GetString("error.ucs.rotate.CODE_CREDENTIAL_USER_HAS_DELETED"));
                    }
                case CredentialErrorType.E_U_STANDARD_CREDENTIAL_INVALID_REVERTED:
                    {
                        return Tuple.Create(Resource.GetString("error.credential.unavailable"), Resource.GetString("error.ask_admin_help"));
                    }
                case CredentialErrorType.CODE_CREDENTIAL_LINK_CODE_NOT_MATCH:
                    {
                        // Only this code-not-match type has a case. VerifyCodeError, which several
                        // other code-not-match codes map to, has no case and reaches the default
                        // branch.
                        return Tuple.Create("", Resource.GetString("error.credential.invalid"));
                    }
                case CredentialErrorType.CODE_CREDENTIAL_LINK_EXPIRED:
                    {
                        return Tuple.Create(Resource.GetString("error.credential.title.expired"), Resource.GetString("error.credential.ask_new_credential"));
                    }
                case CredentialErrorType.CODE_CREDENTIAL_LINK_LIMIT_DOWNLOAD:
                    {
                        return Tuple.Create(Resource.GetString("error.credential.title.not_available"), Resource.GetString("error.credential.used"));
                    }
                case CredentialErrorType.CODE_CREDENTIAL_LINK_CODE_TOO_MANY_ATTEMPTS:
                    {
                        // Too many attempts reuses the not_available title with the
                        // ask-for-new-credential message, the same message as the expired cases.
                        return Tuple.Create(Resource.GetString("error.credential.title.not_available"), Resource.GetString("error.credential.ask_new_credential"));
                    }
                case CredentialErrorType.InvalidDomain:
                    {
                        // InvalidDomain, NetworkError, SslCertInvalid, OnlyNoneIdp,
                        // IdpLoginUnknownError, WrongOrganization and EnforcementRemoval are never
                        // produced by the mapping or by GetCredentialErrorType. They arrive here
                        // only as types set elsewhere.
                        return Tuple.Create("", Resource.GetString("error.idp.domain_error"));
                    }
                case CredentialErrorType.NetworkError:
                    {
                        return Tuple.Create("", Resource.GetString("error.network.check"));
                    }
                case CredentialErrorType.CODE_DIRECTORY_IDP_DISABLED:
                    {
                        return Tuple.Create("", Resource.GetString("error.idp.disabled"));
                    }
                case CredentialErrorType.CODE_DIRECTORY_IDP_NOT_CONFIG:
                    {
                        return Tuple.Create("", Resource.GetString("error.idp.not_config"));
                    }
                case CredentialErrorType.CODE_DIRECTORY_NOT_REGISTERED:
                    {
                        // CODE_DIRECTORY_NOT_REGISTERED deliberately shows the same not_config
                        // message as CODE_DIRECTORY_IDP_NOT_CONFIG.
                        return Tuple.Create("", Resource.GetString("error.idp.not_config"));
                    }
                case CredentialErrorType.SslCertInvalid:
                    {
                        return Tuple.Create("", Resource.GetString("error.idp.can_not_process"));
                    }
                case CredentialErrorType.OnlyNoneIdp:
                    {
                        return Tuple.Create("", Resource.GetString("error.idp.only_none_idp_not_invited"));
                    }
                case CredentialErrorType.IdpLoginUnknownError:
                    {
                        // IdpLoginUnknownError shares its message key with SslCertInvalid.
                        return Tuple.Create("", Resource.GetString("error.idp.can_not_process"));
                    }
                case CredentialErrorType.WrongOrganization:
                    {
                        return Tuple.Create(Resource.GetString("error.credential.title.wrong_organization"), Resource.GetString("error.credential.wrong_organization"));
                    }
                case CredentialErrorType.EnforcementRemoval:
                    {
                        // This is the only case whose keys sit outside the error.* key space.
                        return Tuple.Create(Resource.GetString("enforcement.removal.title"), Resource.GetString("enforcement.removal.message"));
                    }
                // Types with no case, including Default, give two empty strings, so callers should
                // treat an empty message as nothing to show.
                default:
                    // Several mapped types land here with no case of their own and so show
                    // nothing. These include VerifyCodeError, UcsResign, UcsAccountNotExist,
                    // UcsInvalidPassword, CODE_CREDENTIAL_HAS_SIGN_OUT,
                    // CODE_DIRECTORY_U_TOO_MANY_RETURNED and the
                    // CODE_DIRECTORY_INVALID_CREDENTIALS_* types.
                    return Tuple.Create("", "");
            }
        }

    }
}
