/*
 * Guide page in the welcome window: on load it resets the welcome view model and bolds part of one
 * guide text block, and both the OK button and a left click on the back area swap in a new
 * WelcomePage.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using MELRAVAN.Avalonia.Resources.Strings;
using MELRAVAN.ViewModel;

namespace MELRAVAN.Avalonia.View.Pages;

public partial class LoadCredentialGuidePage : UserControl
{
    public LoadCredentialGuidePage()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is WelcomeWindowModel viewModel)
        {
            viewModel.ResetProperties();
        }

        if (this.FindControl<TextBlock>("tbGuideMore2") is { } tbGuideMore2)
        {
            TextBlockPortionBold.Bold(tbGuideMore2, "setup.welcome.guide.more.2", false, null);
        }
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        TurnToFirstPage();
    }

    private void OnPageBackPointerPressed(object sender, PointerPressedEventArgs e)
    {
        // Right and middle presses are ignored.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;
        TurnToFirstPage();
        // Marks the press handled so it stops bubbling to parent controls.
        e.Handled = true;
    }
    
    /// <summary>
    /// If the hosting top level is not a WelcomeWindow, the cast gives null and nothing happens.
    /// </summary>
    private void TurnToFirstPage()
    {
        (TopLevel.GetTopLevel(this) as WelcomeWindow)?.ChangePage(new WelcomePage());
    }
}
