/*
 * Code-behind for a banner that turns left-button releases on its sign-in and close elements into
 * commands on a StdModel data context, doing nothing otherwise.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace MELRAVAN.Avalonia.View.UserControls;

public partial class ConsoleCertErrorBannerBox : UserControl
{
	public ConsoleCertErrorBannerBox()
	{
		InitializeComponent();
	}

	private void OnSignInClicked(object sender, PointerReleasedEventArgs e)
	{
		// Tests the button that began the press, so right or middle releases are ignored.
		if (e.InitialPressMouseButton != MouseButton.Left)
		{
			return;
		}

		(DataContext as MELRAVAN.ViewModel.StdModel)?.CmdReauthenticate.Execute(null);
	}

	private void OnCloseClicked(object sender, PointerReleasedEventArgs e)
	{
		if (e.InitialPressMouseButton != MouseButton.Left)
		{
			return;
		}

		(DataContext as MELRAVAN.ViewModel.StdModel)?.CmdDismissConsoleCertError.Execute(null);
	}
}
