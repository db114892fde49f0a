/*
 * Shows a window asking whether to replace the credential stored for a site with a new one. The
 * constructor loads the XAML, builds a view model from both credentials as the data context, and
 * fills in the title. Confirming logs the action, runs the OnAddNewCredential callback and closes;
 * cancelling only closes. Left-button presses on the header drag the window.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Identity.Net;
using MELRAVAN.Common;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.ViewModel;

namespace MELRAVAN.Avalonia.View
{
    public partial class ReplaceSiteCredentialWindow : Window
    {
        /// <summary>
        /// Run on confirmation; when unset, confirming only closes the window.
        /// </summary>
        public System.Action OnAddNewCredential { get; set; }

        /// <summary>
        /// Null credentials here make both names a single space and both emails null.
        /// </summary>
        public ReplaceSiteCredentialWindow()
            : this(string.Empty, null, null)
        {
        }

        internal ReplaceSiteCredentialWindow(string siteName, UserCredential curUserCred, UserCredential newUserCred)
        {
            AvaloniaXamlLoader.Load(this);

            // A null credential yields null parts, which concatenation treats as empty, giving "
            // ".
            var curName = curUserCred?.FirstName + " " + curUserCred?.LastName;
            var newName = newUserCred?.FirstName + " " + newUserCred?.LastName;
            var curAvatarUrl = curUserCred?.UserAvatarUrl;
            var newAvatarUrl = newUserCred?.UserAvatarUrl;

            var viewModel = new ReplaceSiteCredentialWindowModel
            {
                PropSiteName = siteName,
                PropCurUserName = curName,
                PropNewUserName = newName,
                PropCurUserEmail = curUserCred?.Email,
                PropNewUserEmail = newUserCred?.Email,
                PropCurUserAvatar = new Common.Profile.DefaultAvatar(curName, ref curAvatarUrl, true),
                PropNewUserAvatar = new Common.Profile.DefaultAvatar(newName, ref newAvatarUrl, true),
            };

            DataContext = viewModel;

            // The title is set only if a control named tbTitle exists.
            var @override = this.FindControl<TextBlock>("tbTitle");
            if (@override != null)
            {
                // The site name fills the {0} placeholder; the default text is used when the
                // resource lookup returns null.
                var message = Resource.GetString("credential.replace.title") ?? "Replace credential on {0}";
                @override.Text = string.Format(message, siteName);
            }
        }

        private void OnHeaderPointerPressed(object sender, PointerPressedEventArgs e)
        {
            var point = e.GetCurrentPoint(this);
            if (point.Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        }

        private void OnPositiveClick(object sender, RoutedEventArgs e)
        {
            Logger.Info("replace credential on existed site", "[CREDENTIAL]");

            // Called before Close so the handler runs while the window is still open.
            OnAddNewCredential?.Invoke();

            Close();
        }

        private void OnNegativeClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
