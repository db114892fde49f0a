/*
 * Wires the action button of the "ucLoadingFail" notice box to retry sign-in through the view's
 * StdModel data context.
 */
using Avalonia.Controls;
using MELRAVAN.Platform.Linux;

namespace MELRAVAN.Avalonia.View.UserControls;

public partial class CredentialPendingBox : UserControl
{
    public CredentialPendingBox()
    {
        InitializeComponent();

        var ucLoadingFail = this.FindControl<NoticeBox>("ucLoadingFail");
        // If no control with that name is found, no retry handler is attached.
        if (ucLoadingFail != null)
        {
            ucLoadingFail.OnActionClicked = OnRetrySignIn;
        }
    }

    private void OnRetrySignIn()
    {
        // Clicks do nothing unless the DataContext is a StdModel.
        if (DataContext is MELRAVAN.ViewModel.StdModel stdModel)
        {
            stdModel.RetrySignIn();
        }
    }
}
