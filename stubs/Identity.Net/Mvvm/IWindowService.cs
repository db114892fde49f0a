// Stand-in for the maker's Identity.Net library (no registry serves it), written from its callers.
namespace Identity.Net.Mvvm
{
    /// <summary>
    /// Opens, hides and closes the app's windows; the view layer implements it
    /// (006 AvaloniaWindowService) and registers it with the <see cref="ServiceLocator"/>.
    /// </summary>
    public interface IWindowService
    {
        bool IsMainWindowVisible { get; }

        void ShowWelcomeWindow(bool skipShow = false, bool requestOrgInfo = false, string registryOrgDomain = null, bool isEnforced = false);

        void ShowCredentialWindow(bool needCode, Action onVerifyCancel = null);

        /// <summary>The error is the credential error type as a number.</summary>
        void ShowCredentialErrorWindow(int errorTypeCode, Action onVerifyCancel = null);

        void ShowMainWindow(bool autoLocation, bool notShow = false);

        bool TryReactivateCredentialWindow();

        void HideMainWindow();

        void CloseWelcomeWindow();

        void CloseCredentialWindow();

        void NavigateMainWindowToSite(string siteId);

        bool TryAutoConnectVpnFromToast(string siteId);

        void InitMessageListener();
    }
}
