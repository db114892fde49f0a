/*
 * Code-behind for a banner control that loads its XAML layout and turns left-button pointer
 * releases into the reauthenticate or dismiss-warning command of its StdModel data context.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using MELRAVAN.ViewModel;

namespace MELRAVAN.Avalonia.View.UserControls;

public partial class SessionExpiryBannerBox : UserControl
{
    public SessionExpiryBannerBox()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void OnReauthenticateClicked(object sender, PointerReleasedEventArgs e)
    {
        // Releases that ended a right or middle press return early here.
        if (e.InitialPressMouseButton != MouseButton.Left) return;
        if (DataContext is StdModel stdmodel)
            stdmodel.CmdReauthenticate.Execute(null);
    }

    private void OnCloseClicked(object sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton != MouseButton.Left) return;
        // If the data context isn't a StdModel, the click does nothing.
        if (DataContext is StdModel stdmodel)
            stdmodel.CmdDismissExpiryWarning.Execute(null);
    }
}
