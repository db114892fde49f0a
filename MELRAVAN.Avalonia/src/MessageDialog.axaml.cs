/*
 * Gives its message-dialog view model a way to close this window whenever the DataContext changes,
 * and lets the user drag the window with the left mouse button.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace MELRAVAN.Avalonia.View
{
    public partial class MessageDialog : Window
    {
        private MELRAVAN.ViewModel.MessageDialogModel? _wiredModel;

        public MessageDialog()
        {
            InitializeComponent();
            DataContextChanged += (_, _) =>
            {
                // Clears the previous model's CloseDialog, so a replaced model can no longer close
                // this window.
                if (_wiredModel != null && _wiredModel != DataContext)
                {
                    _wiredModel.CloseDialog = null;
                    _wiredModel = null;
                }
                if (DataContext is MELRAVAN.ViewModel.MessageDialogModel vm)
                {
                    vm.CloseDialog = Close;
                    _wiredModel = vm;
                }
            };
        }

        private void OnCardPointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Other buttons are ignored, so only a left-button press starts the window move.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        }
    }
}
