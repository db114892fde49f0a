/*
 * Shows a borderless split-VPN rules window whose title, description and rule-grid columns depend
 * on the view model's tunnel or bypass mode. The window subscribes to the global site-switch event
 * and closes itself when a site switch is raised, then detaches the handler once it has closed.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using MELRAVAN.Common.Platform;
using MELRAVAN.ViewModel;

namespace MELRAVAN.Avalonia.View;

public partial class SplitVpnRulesWindow : Window
{
	/// <summary>
	/// Keeps the exact delegate that was subscribed, so the Closed handler can remove it and clear
	/// it once.
	/// </summary>
	private Action? _onSiteSwitched;

	/// <summary>
	/// The second column is 120 wide in tunnel mode and collapsed to zero in bypass mode.
	/// </summary>
	private const string TunnelRuleColumns = "*,120";

	private const string BypassRuleColumns = "*,0";

	public SplitVpnRulesWindow()
	{
		AvaloniaXamlLoader.Load(this);
		var viewModel = new SplitVpnRuleWindowModel();
		DataContext = viewModel;
		var titleKey = viewModel.PropIsTunnelMode ? "vpn.split.rules_windows.title.tunnel" : "vpn.split.rules_windows.title.bypass";
		var contentKey = viewModel.PropIsTunnelMode ? "vpn.split.rules_windows.content.tunnel" : "vpn.split.rules_windows.content.bypass";
		// A missing resource string leaves the text empty.
		this.FindControl<TextBlock>("tbTitle")?.SetValue(TextBlock.TextProperty, Identity.Net.Resource.GetString(titleKey) ?? string.Empty);
		this.FindControl<TextBlock>("tbContent")?.SetValue(TextBlock.TextProperty, Identity.Net.Resource.GetString(contentKey) ?? string.Empty);
		IGlobalContext? context = PlatformServices.GlobalContext;
		if (context != null)
		{
			_onSiteSwitched = OnSiteSwitched;
			context.OnSiteSwitched += _onSiteSwitched;
			base.Closed += delegate
			{
				if (_onSiteSwitched != null)
				{
					context.OnSiteSwitched -= _onSiteSwitched;
					_onSiteSwitched = null;
				}
			};
		}
	}

	private void OnRuleGridLoaded(object? sender, RoutedEventArgs e)
	{
		if (sender is Grid grid)
		{
			// Without a view model the grid falls back to the bypass layout.
			bool isTunnelMode = (base.DataContext as SplitVpnRuleWindowModel)?.PropIsTunnelMode ?? false;
			grid.ColumnDefinitions = ColumnDefinitions.Parse(isTunnelMode ? "*,120" : "*,0");
		}
	}

	private void OnSiteSwitched()
	{
		// Close is queued on the UI thread instead of being called from the thread that raised the
		// event.
		Dispatcher.UIThread.Post(Close);
	}

	private void OnCardPointerPressed(object? sender, PointerPressedEventArgs e)
	{
		// Only a left-button press starts dragging the window.
		if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
		{
			BeginMoveDrag(e);
		}
	}

	private void OnCloseClick(object? sender, RoutedEventArgs e)
	{
		Close();
	}
}
