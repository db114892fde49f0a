/*
 * Notices shown to the user. They cover session and VPN session expiry, VPN sign-in, revocation
 * and disconnect failure, SMB results and limits, missing dependencies, insecure credential
 * storage, updates, an unavailable service and DNS not applied. Another method focuses the main
 * window for a site.
 */
namespace MELRAVAN.Common.Platform
{
    public interface INotificationService
    {
        void ShowSessionExpired(string siteId);

        void ShowVpnSessionExpired(string siteId);

        void ShowVpnSessionExpiring(string siteId);

        void ShowVpnSignInToConnect(string siteId);

        void ShowVpnAccessRevoked(string siteId);

        void ShowVpnDisconnectFailed(string siteId);

        void FocusMainWindow(string siteId);

        bool HasNoticeAccess();

        /// <summary>
        /// Success and fail each take a count, while ShowUnasSmbLimit below takes none.
        /// </summary>
        void ShowUnasSmbSuccess(int count);

        void ShowUnasSmbFail(int count);

        void ShowUnasSmbLimit();

        void ShowUnasDependencyMissing(string message);

        /// <summary>
        /// reinstallApp has the same name as the out value of IVpnService.TryGetUnavailableReason.
        /// </summary>
        void ShowVpnDependencyMissing(string message, bool reinstallApp);

        void ShowScreenShareDependencyMissing(string message, bool mediaPluginsMissing);

        void ShowCredentialStorageInsecure(string message);

        void ShowUpdateAvailable(string version);

        void ShowServiceUnavailable();

        void ShowVpnDnsNotApplied();
    }
}
