using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using System;
using System.Windows.Input;
using MELRAVAN.ViewModel;
using log4net;

namespace MELRAVAN.Avalonia.View.UserControls {
    public partial class ScreenShareStatusBanner : UserControl {
        // Diagnostic logger under the `screen-share` category.
        private static readonly ILog Log = LogManager.GetLogger("screen-share", "screen-share");

        // When the VM raises ShowEndConfirmRequested, throw the modal dialog
        // up and route the user's Yes/Cancel back to ScreenShareManager.Stop().
        private ScreenShareBoxModel _subscribedVm;

        /// <summary>
        /// Subscription to the VM event follows DataContext and ends on detach, so a replaced or
        /// unloaded banner never keeps raising dialogs for an old VM.
        /// </summary>
        public ScreenShareStatusBanner() {
            InitializeComponent();

            DataContextChanged += OnDataContextChanged;
            DetachedFromVisualTree += OnDetachedFromVisualTree;
        }

        private void OnDataContextChanged(object sender, EventArgs e) {
            // Unhook the previous VM before hooking the new one; without this a VM swap would
            // leave two handlers and one click could open the dialog twice.
            if (_subscribedVm != null) {
                _subscribedVm.ShowEndConfirmRequested -= OnShowEndConfirmRequested;
                _subscribedVm = null;
            }
            // A null or non-ScreenShareBoxModel DataContext leaves the banner unsubscribed.
            if (DataContext is ScreenShareBoxModel vm) {
                _subscribedVm = vm;
                vm.ShowEndConfirmRequested += OnShowEndConfirmRequested;
            }
        }

        private void OnDetachedFromVisualTree(object sender, VisualTreeAttachmentEventArgs e) {
            if (_subscribedVm != null) {
                _subscribedVm.ShowEndConfirmRequested -= OnShowEndConfirmRequested;
                _subscribedVm = null;
            }
        }

        /// <summary>
        /// async void is required for an event handler, so every failure must be caught here; an
        /// escaping exception would not reach the raiser.
        /// </summary>
        private async void OnShowEndConfirmRequested(object sender, EventArgs e) {
            // Resolve the host window via the visual tree. If the banner is
            // detached we bail.
            var window = TopLevel.GetTopLevel(this) as Window;
            // No host Window means the dialog has no owner; the request is dropped and the share
            // keeps running.
            if (window == null) {
                Log.Warn("[SCREENSHARE] ShowEndConfirm requested but no host Window resolved - End Session click ignored");
                return;
            }

            try {
                bool confirmed = await ScreenShareEndConfirmDialog.ShowOrFocus(window);
                // Stop runs only after an explicit Yes; Cancel or closing the dialog leaves the
                // share untouched.
                if (confirmed) {
                    // Sender-initiated end.
                    MELRAVAN.Common.ScreenShare.ScreenShareManager.GetInstance()
                        .Stop(endReason: global::MELRAVAN.Common.ScreenShare.ScreenShareEndReason.UserStopped);
                }
            }
            catch (Exception ex) {
                Log.Warn("[SCREENSHARE] End-confirm dialog failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Action link click. Only for the Starting / Active variants the
        /// click is routed to the bound VM's CmdStopSharing; for any other
        /// variant it is a no-op.
        /// </summary>
        private void OnActionLinkClicked(object sender, PointerReleasedEventArgs e) {
            // Only a left-button release counts, so right or middle clicks on the link do nothing.
            if (e.InitialPressMouseButton != MouseButton.Left)
                return;

            if (!(DataContext is ScreenShareBoxModel vm))
                return;

            // Starting / Active -> stop sharing.
            if (vm.PropBannerVariant == BannerVariant.Starting
                || vm.PropBannerVariant == BannerVariant.Active) {
                var cmd = vm.CmdStopSharing;
                // CanExecute is checked first so a command the VM has disabled is never run.
                if (cmd != null && cmd.CanExecute(null))
                    cmd.Execute(null);
            }
        }

        /// <summary>
        /// ✕ close button click (the button is only visible for terminal
        /// banner variants). Routes via the VM's CmdDismissTerminalBanner.
        /// </summary>
        private void OnCloseClicked(object sender, PointerReleasedEventArgs e) {
            if (e.InitialPressMouseButton != MouseButton.Left)
                return;

            if (!(DataContext is ScreenShareBoxModel vm))
                return;

            // The close glyph is shown only for terminal variants, but the variant is not checked
            // again here; the command's CanExecute is the only gate.
            var cmd = vm.CmdDismissTerminalBanner;
            if (cmd != null && cmd.CanExecute(null))
                cmd.Execute(null);
        }
    }
}
