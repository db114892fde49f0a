/*
 * Loads the control's XAML and, on a left-button pointer release, runs CmdSessionTimeoutSignIn on
 * the StdModel data context with a null parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using MELRAVAN.ViewModel;

namespace MELRAVAN.Avalonia.View.UserControls;

public partial class SessionTimeoutBannerBox : UserControl
{
    public SessionTimeoutBannerBox()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void OnSignInClicked(object? sender, PointerReleasedEventArgs e)
    {
        // Releases begun with any other button are ignored.
        if (e.InitialPressMouseButton != MouseButton.Left)
        {
            return;
        }

        // With no StdModel data context, the release does nothing.
        if (DataContext is StdModel model)
        {
            model.CmdSessionTimeoutSignIn.Execute(null);
        }
    }
}
