/*
 * Code-behind for a sign-in page: it loads its XAML, focuses the username box once loaded, goes
 * back to the welcome page on a left click, and runs the view model's sign-in command on Enter.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using MELRAVAN.Avalonia.Converters;
using MELRAVAN.ViewModel;

namespace MELRAVAN.Avalonia.View.Pages;

public partial class ADLoginPage : UserControl
{
	public ADLoginPage()
	{
		AvaloniaXamlLoader.Load(this);
	}

	private void Page_Loaded(object sender, global::Avalonia.Interactivity.RoutedEventArgs e)
	{
		// Auto-focus Username on load
		this.FindControl<TextBox>("tbUsername")?.Focus();
	}

	private void OnPageBackPointerPressed(object? sender, PointerPressedEventArgs e)
	{
		if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
			return;

		// Navigation only happens inside a WelcomeWindow, but the click is marked handled either
		// way.
		if (TopLevel.GetTopLevel(this) is WelcomeWindow window)
			window.ChangePage(new WelcomePage());

		e.Handled = true;
	}

	private void OnInputKeyDown(object? sender, KeyEventArgs e)
	{
		// Press Enter triggers sign-in
		if (e.Key != Key.Enter) return;

		if (DataContext is not WelcomeWindowModel vm) return;

		// A missing or disabled command leaves Enter unhandled, so the key event keeps bubbling.
		if (vm.CmdSignIn?.CanExecute(null) == true)
		{
			vm.CmdSignIn.Execute(null);
			e.Handled = true;
		}
	}
}
