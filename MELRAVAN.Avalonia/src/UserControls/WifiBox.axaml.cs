/*
 * Wires a Wi-Fi status control's code-behind: it fills the alert tooltip with message keys and
 * runs the view model's connect command when a left click is released. The tooltip starts with
 * generic error keys, and each pointer entry on the alert picks keys again from the current Wi-Fi
 * exception.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using System.Linq;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Platform;
using MELRAVAN.Feature;
using MELRAVAN.ViewModel;

namespace MELRAVAN.Avalonia.View.UserControls;

public partial class WifiBox : UserControl
{
	#region ■■■■■ constructor and destructor ■■■■
	public WifiBox()
	{
		AvaloniaXamlLoader.Load(this);
		// Must follow the load, because the tooltip is found by name in the loaded markup.
		SetDefaultTooltip();
	}
	#endregion ■■■■■ constructor and destructor ■■■■
	private void OnAlertPointerEntered(object? sender, PointerEventArgs e)
	{
		var tooltip = this.FindControl<NoticeTooltip>("tooltipAlert");
		if (tooltip == null) return;
		// Falls back to the generic keys when no parseable exception code is available.
		if (TryMatchException(tooltip)) return;
		tooltip.SetTitle("error.wifi.not_working_properly");
		tooltip.SetContent("error.dashboard.not_working_properly.more");

	}

	private static bool TryMatchException(NoticeTooltip tooltip)
	{
		var wifi = PlatformServices.Wifi;
		if (wifi is null || !wifi.HasException())
			return false;

		var info = PlatformServices.GlobalContext?.GlobalCred?.FetchWifiInfo();
		// Only the first reported exception decides the text; an empty or missing list gives null
		// and the generic text.
		var code = info?.Exceptions?.FirstOrDefault()?.Code;
		if (string.IsNullOrEmpty(code))
			return false;

		if (!System.Enum.TryParse<WifiExceptionType>(code, out var type))
			return false;

		if (type == WifiExceptionType.CODE_IDENTITY_WIFI_PAUSED)
		{
			tooltip.SetTitle("error.wifi.connect_failed");
			tooltip.SetContent("error.wifi.CODE_IDENTITY_WIFI_PAUSED");
		}
		else
		{
			tooltip.SetTitle("error.wifi.not_working_properly");
			tooltip.SetContent("error.dashboard.not_working_properly.more");
		}
		return true;

	}
	private void SetDefaultTooltip()
	{
		var tooltip = this.FindControl<NoticeTooltip>("tooltipAlert");
		if (tooltip == null) return;
		tooltip.SetTitle("error.wifi.not_working_properly");
		tooltip.SetContent("error.dashboard.not_working_properly.more");
	}


	private void OnWifiTogglePointerReleased(object? sender, PointerReleasedEventArgs e)
	{
		if (e.InitialPressMouseButton != MouseButton.Left) return;
		// The pattern also takes the command; a different DataContext ignores the click.
		if (DataContext is not WiFiBoxModel { CmdConnectWifi: var cmd } model) return;
		if (cmd != null && cmd.CanExecute(null))
			cmd.Execute(null);
	}

}
