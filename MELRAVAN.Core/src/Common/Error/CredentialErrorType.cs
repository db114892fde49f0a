/*
 * Kinds of credential error, grouped by the existing comments into general, revoke, UCS and entra
 * id cases. They cover verification, network, expiry, directory account states, credential links
 * and identity provider setup.
 */
namespace MELRAVAN.Common.Error
{
    public enum CredentialErrorType
    {
        /// <summary>
        /// Only Default has an explicit value, and each later member is the one before plus one, so
        /// inserting or reordering members shifts every number that follows.
        /// </summary>
        Default = 0,
        VerifyCodeError,
        NetworkTimeout,
        Expired,
        Upgraded,
        Deactivated,
        Used,
        Update,
        UnavilableCredential,
        ServiceDeactivated,
        Null,
        SpecificWifiRequired,
        Expired_Usable,
        // Unify revoke
        Deactivated_Revoked,
        Revoked,
        // UCS error
        UcsAccountNotExist,
        UcsInvalidPassword,
        UcsResign,
        UcsCredNotFound,
        /// <summary>
        /// Several members from here on are in upper-case code style, and renaming one changes what
        /// ToString and Enum.Parse give for it.
        /// </summary>
        CODE_DIRECTORY_U_TOO_MANY_RETURNED,
        CODE_DIRECTORY_INVALID_CREDENTIALS_MUST_CHANDE_PWD,
        CODE_DIRECTORY_INVALID_CREDENTIALS_ACCOUNT_LOCKED,
        CODE_DIRECTORY_INVALID_CREDENTIALS_ACCOUNT_EXPIRED,
        CODE_DIRECTORY_INVALID_CREDENTIALS_ACCOUNT_DISABLED,
        CODE_DIRECTORY_INVALID_CREDENTIALS_PWD_EXPIRED,
        CODE_DIRECTORY_INVALID_CREDENTIALS_NOT_ALLOW_LOGIN,
        organization_not_found,
        //entra id account
        identity_hub_not_found,
        CODE_CREDENTIAL_HAS_SIGN_OUT,
        CODE_CREDENTIAL_HAS_REVOKED,
        CODE_CREDENTIAL_USER_HAS_DEACTIVATED,
        CODE_CREDENTIAL_USER_HAS_DELETED,
        E_U_STANDARD_CREDENTIAL_INVALID_REVERTED,
        CODE_CREDENTIAL_LINK_CODE_NOT_MATCH,
        CODE_CREDENTIAL_LINK_EXPIRED,
        CODE_CREDENTIAL_LINK_LIMIT_DOWNLOAD,
        CODE_CREDENTIAL_LINK_CODE_TOO_MANY_ATTEMPTS,
        InvalidDomain,
        NetworkError,
        CODE_DIRECTORY_IDP_DISABLED,
        CODE_DIRECTORY_IDP_NOT_CONFIG,
        CODE_DIRECTORY_NOT_REGISTERED,
        SslCertInvalid,
        OnlyNoneIdp,
        IdpLoginUnknownError,
        WrongOrganization,
        EnforcementRemoval,
        /// <summary>
        /// New members appended after this one leave every existing numeric value unchanged.
        /// </summary>
        ServiceUnavailable
    }
}
