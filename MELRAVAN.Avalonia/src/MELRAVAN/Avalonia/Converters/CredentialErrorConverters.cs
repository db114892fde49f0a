using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;
using Identity.Net;
using MELRAVAN.Common.Error;

namespace MELRAVAN.Avalonia.Converters;

// CredentialErrorType -> resource key tables for the dashboard org-loading surface and the AD
// login view, plus the converters that bind them.
internal static class CredentialErrorConverters
{
    /// <summary>
    /// Unlisted error types get the generic sign-in failure title. Tenant and Account share one
    /// "not available" title.
    /// </summary>
    internal static string OrgLoadingTitleKey(CredentialErrorType t) => t switch
    {
        CredentialErrorType.NetworkError => "error.network",
        CredentialErrorType.Expired => "error.credential.title.expired",
        CredentialErrorType.organization_not_found => "error.credential.title.not_available",
        CredentialErrorType.identity_hub_not_found => "error.credential.title.not_available",
        _ => "dashboard.sign_in.fail.title",
    };

    // Close replaces Cancel on the dead-ends: there is nothing to try again.
    internal static string OrgLoadingCancelTextKey(CredentialErrorType t) => t switch
    {
        CredentialErrorType.Expired => "common.button.close",
        CredentialErrorType.organization_not_found => "common.button.close",
        CredentialErrorType.identity_hub_not_found => "common.button.close",
        _ => "common.button.cancel",
    };

    // Try again belongs to a failed sign-in; it is hidden without a domain error and for the
    // session, tenant and account dead-ends.
    internal static bool ShouldShowTryAgain(bool domainError, CredentialErrorType t) => domainError && t switch
    {
        CredentialErrorType.Expired => false,
        CredentialErrorType.organization_not_found => false,
        CredentialErrorType.identity_hub_not_found => false,
        _ => true,
    };

    /// <summary>
    /// Any unlisted type shows the same message as an unknown account.
    /// </summary>
    internal static string ADLoginMessageKey(CredentialErrorType t) => t switch
    {
        CredentialErrorType.NetworkError => "error.network.check",
        CredentialErrorType.UcsAccountNotExist => "error.ucs.login.account_not_exit",
        CredentialErrorType.UcsInvalidPassword => "error.ucs.login.invalid_password",
        CredentialErrorType.CODE_DIRECTORY_U_TOO_MANY_RETURNED => "error.ucs.delegate.CODE_DIRECTORY_U_TOO_MANY_RETURNED",
        CredentialErrorType.CODE_DIRECTORY_INVALID_CREDENTIALS_MUST_CHANDE_PWD => "error.ucs.delegate.CODE_DIRECTORY_INVALID_CREDENTIALS_MUST_CHANDE_PWD",
        CredentialErrorType.CODE_DIRECTORY_INVALID_CREDENTIALS_ACCOUNT_LOCKED => "error.ucs.delegate.CODE_DIRECTORY_INVALID_CREDENTIALS_ACCOUNT_LOCKED",
        CredentialErrorType.CODE_DIRECTORY_INVALID_CREDENTIALS_ACCOUNT_EXPIRED => "error.ucs.delegate.CODE_DIRECTORY_INVALID_CREDENTIALS_ACCOUNT_EXPIRED",
        CredentialErrorType.CODE_DIRECTORY_INVALID_CREDENTIALS_ACCOUNT_DISABLED => "error.ucs.delegate.CODE_DIRECTORY_INVALID_CREDENTIALS_ACCOUNT_DISABLED",
        CredentialErrorType.CODE_DIRECTORY_INVALID_CREDENTIALS_PWD_EXPIRED => "error.ucs.delegate.CODE_DIRECTORY_INVALID_CREDENTIALS_PWD_EXPIRED",
        CredentialErrorType.CODE_DIRECTORY_INVALID_CREDENTIALS_NOT_ALLOW_LOGIN => "error.ucs.delegate.CODE_DIRECTORY_INVALID_CREDENTIALS_NOT_ALLOW_LOGIN",
        _ => "error.ucs.login.account_not_exit",
    };

    /// <summary>
    /// Keys are resolved through Resource.GetString on every conversion, so the text follows the
    /// current resources.
    /// </summary>
    public static readonly IValueConverter OrgLoadingTitle = new FuncValueConverter<CredentialErrorType, string>(
        t => Resource.GetString(OrgLoadingTitleKey(t)));

    public static readonly IValueConverter OrgLoadingCancelText = new FuncValueConverter<CredentialErrorType, string>(
        t => Resource.GetString(OrgLoadingCancelTextKey(t)));

    // values: [StatusErrorEnabled, LastDomainError]
    public static readonly IMultiValueConverter OrgLoadingTryAgainVisible = new TryAgainVisibleConverter();

    private sealed class TryAgainVisibleConverter : IMultiValueConverter
    {
        public object Convert(IList<object?> values, System.Type targetType, object? parameter, CultureInfo culture)
        {
            // A missing flag reads as false; a missing error type falls back to the enum's default.
            bool enabled = values.Count > 0 && values[0] is bool b && b;
            var type = values.Count > 1 && values[1] is CredentialErrorType c ? c : default(CredentialErrorType);
            return ShouldShowTryAgain(enabled, type);
        }
    }

    public static readonly IValueConverter ADLoginMessage = new FuncValueConverter<CredentialErrorType, string>(
        t => Resource.GetString(ADLoginMessageKey(t)));
}
