/*
 * Backs the feedback window. SendFeedback pulls the text through GetFeedbackText and posts it,
 * with an optional email, through the registered UID API. It then turns the outcome into either an
 * error tip or the success flag. The finally block takes an empty error tip to mean success, so
 * each failure path in the try sets PropErrorTip. The window supplies GetFeedbackText and
 * CloseWindow, and the commands wrap send, cancel and done.
 */
using System;
using System.Threading.Tasks;
using Identity.Net.Mvvm;
using MELRAVAN.Common;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.ViewModel
{
    public class FeedbackWindowModel : BaseCommand
    {
        private string _errorTips;
        private bool _isSendingFeedback;
        private bool _isSendSuccessfully;
        private bool _isShareEmail;

        /// <summary>
        /// Set by the window; the cancel and done commands close through it and do nothing when it
        /// is unset.
        /// </summary>
        public Action CloseWindow { get; set; }

        public Func<string> GetFeedbackText { get; set; }

        public bool PropIsSendSuccessfully
        {
            get => _isSendSuccessfully;
            set { SetProperty(ref _isSendSuccessfully, value); }
        }

        public bool PropIsSendFeedback
        {
            get => _isSendingFeedback;
            set { SetProperty(ref _isSendingFeedback, value); }
        }

        public string PropErrorTip
        {
            get => _errorTips;
            set { SetProperty(ref _errorTips, value); }
        }

        /// <summary>
        /// Read live from the global user credential on each access; null when no credential is
        /// loaded.
        /// </summary>
        public string PropEmail => PlatformServices.GlobalContext?.UserCred?.Email;

        public bool PropHasEmail => !string.IsNullOrWhiteSpace(PropEmail);

        public bool PropIsShareEmail
        {
            get => _isShareEmail;
            set { SetProperty(ref _isShareEmail, value); }
        }

        public async Task SendFeedback()
        {
            // ignore command if a previous request is still running
            if (_isSendingFeedback)
            {
                return;
            }

            // Missing or blank text returns before any flag changes, so nothing shows as sent.
            var content = GetFeedbackText?.Invoke();
            if (string.IsNullOrWhiteSpace(content))
            {
                return;
            }

            // Clearing the tip first lets the finally block treat an empty tip as success.
            PropErrorTip = "";
            PropIsSendFeedback = true;
            try
            {
                var api = PlatformServices.UidApi;
                if (api == null)
                {
                    Logger.Warn("send feedback: IUidApi not registered", "[HTTP]");
                    PropErrorTip = GetGenericErrorMessage();
                    return;
                }

                // The email goes out only when the user chose to share it; otherwise null is sent.
                var email = PropIsShareEmail ? PropEmail : null;
                var ret = await api.PostFeedbackSvc(content, email);
                // Only response code 1 counts as success; any other code is logged with its
                // message and shows the generic error.
                if (ret.code != 1)
                {
                    Logger.Error($"send feedback failed: code={ret.code} msg={ret.msg}", "[HTTP]");
                    PropErrorTip = GetGenericErrorMessage();
                }
            }
            catch (Exception e)
            {
                Logger.Error("send feedback failed", e, "[HTTP]");
                PropErrorTip = GetGenericErrorMessage();
            }
            finally
            {
                PropIsSendFeedback = false;
                if (string.IsNullOrWhiteSpace(PropErrorTip))
                {
                    PropIsSendSuccessfully = true;
                }
            }
        }

        /// <summary>
        /// Looks up the localized failure text; if the resource is missing or empty, it logs a
        /// warning and uses a fixed English sentence.
        /// </summary>
        private static string GetGenericErrorMessage()
        {
            var action = Identity.Net.Resource.GetString("feedback.error.send_failed");
            if (string.IsNullOrEmpty(action))
            {
                Logger.Warn("missing string resource: feedback.error.send_failed", "[COMMON]");
                action = "Couldn't send feedback. Please try again.";
            }
            return action;
        }

        public void SendFeedbackExecute(object obj)
        {
            // The returned task is not awaited, so the command returns at once while sending
            // continues.
            SendFeedback();
        }

        /// <summary>
        /// Each read of a command property builds a new RelayCommand.
        /// </summary>
        public System.Windows.Input.ICommand CmmdSendFeedback => new RelayCommand<object>(SendFeedbackExecute, CanExecute);

        public void CancelSendFeedbackExecute(object obj)
        {
            CloseWindow?.Invoke();
        }

        public System.Windows.Input.ICommand CmmdCancel => new RelayCommand<object>(CancelSendFeedbackExecute, CanExecute);

        private void SendDoneExecute(object a)
        {
            // Resets the success state before closing so the model does not stay in the sent
            // state.
            PropIsSendSuccessfully = false;
            CloseWindow?.Invoke();
        }

        public System.Windows.Input.ICommand CmmdSendDone => new RelayCommand<object>(SendDoneExecute, CanExecute);
    }
}
