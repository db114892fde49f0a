/*
 * Runs the admin-console command of its StdModel data context when the control is released after a
 * left-button press, and does nothing for other buttons or other data contexts.
 */
using Avalonia.Controls;
using Avalonia.Input;
using MELRAVAN.ViewModel;

namespace MELRAVAN.Avalonia.View.UserControls
{
    public partial class AdminAccessBox : UserControl
    {
        public AdminAccessBox()
        {
            InitializeComponent();
        }

        private void OnOpenClicked(object? sender, PointerReleasedEventArgs e)
        {
            if (e.InitialPressMouseButton != MouseButton.Left)
            {
                return;
            }

            if (DataContext is not StdModel vm)
            {
                return;
            }

            var cmd = vm.CmdOpenAdminConsole;
            // A null or disabled command is skipped without any error.
            if (cmd != null && cmd.CanExecute(null))
            {
                cmd.Execute(null);
            }
        }
    }
}
