/*
 * Code-behind that, on load with a WelcomeWindowModel as DataContext, gives the model a way to
 * focus the domain box, resets the model and turns a pending error into a domain error. Enter in
 * the domain box and a left click on the arrow both run CmdRequestDomain if it can execute.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using MELRAVAN.Avalonia.Resources.Strings;
using MELRAVAN.ViewModel;

namespace MELRAVAN.Avalonia.View.Pages;

public partial class WelcomePage : UserControl
{
    public WelcomePage()
    {
        InitializeComponent();
    }

    private void Page_Loaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not WelcomeWindowModel model) return;
        
        var domain = this.FindControl<TextBox>("tbDomain");
        
        // Lets the model move focus back to the domain box later; it does nothing if the box was
        // not found.
        model.OnFocusDomainInput = () => domain?.Focus();

        model.ResetProperties();

        var tb = this.FindControl<TextBlock>("tbGuideMore2");
        if (tb != null)
            TextBlockPortionBold.Bold(tb, "setup.welcome.guide.more.2", false);

        if (model.HasPendingError)
        {
            // Cleared first so a later load doesn't show the same error again.
            model.HasPendingError = false;
            model.PropDomainError = true;
        }

        domain?.Focus();
    }

    private void OnDomainKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != global::Avalonia.Input.Key.Enter) return;
        if (DataContext is not WelcomeWindowModel model) return;
        if (model.CmdRequestDomain?.CanExecute(null) == true)
        {
            model.CmdRequestDomain.Execute(null);
            e.Handled = true;
        }
    }

    private void OnArrowPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Other mouse buttons are ignored and leave the event unhandled.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        if (DataContext is not WelcomeWindowModel model) return;
        if (model.CmdRequestDomain?.CanExecute(null) == true)
        {
            model.CmdRequestDomain.Execute(null);
            e.Handled = true;
        }
    }
}
