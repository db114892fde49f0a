/*
 * Code-behind for a VPN tile. A checkbox and a VPN list popup are kept in step: clearing the box
 * closes the popup, and closing the popup clears the box. Left-button releases on the toggle and
 * sub-panel areas run commands on the VpnBoxModel data context. Hovering the alert fills a tooltip
 * with text keys chosen from model flags in a fixed priority.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System;
using System.Linq;
using MELRAVAN.Common;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Platform;
using MELRAVAN.Feature;
using MELRAVAN.ViewModel;

namespace MELRAVAN.Avalonia.View.UserControls;

/// <summary>Main VPN tile with the VPN list popup and the sub panel actions driven by VpnBoxModel.</summary>
public partial class VpnBox : UserControl {
	public VpnBox() {
		InitializeComponent();

		// Wire VpnListMenu close button to close the VPN list.
		VpnListMenuBox? vpnListMenuBox = this.FindControl<VpnListMenuBox>("ucVpnListMenu");
		if (vpnListMenuBox != null) {
			// The menu's close action reuses CloseVpnListMenu, so closing from inside the menu
			// also goes through the checkbox.
			vpnListMenuBox.OnCloseMenu = CloseVpnListMenu;
		}

		// Sync checkbox when the Popup is closed.
		Popup? vpnListPopup = this.FindControl<Popup>("ppVpnList");
		if (vpnListPopup != null) {
			// If the popup closes by some route other than the checkbox, the box would stay
			// checked. Clearing it here keeps the two in step, and the IsChecked == true guard
			// skips a redundant set.
			vpnListPopup.Closed += (_, _) => {
				CheckBox? cb = this.FindControl<CheckBox>("cbVpnList");
				if (cb != null && cb.IsChecked == true) {
					cb.IsChecked = false;
				}
			};
		}
	}

	/// <summary>Uncheck the VpnList checkbox so the Popup closes.</summary>
	public void CloseVpnListMenu() {
		CheckBox? checkBox = this.FindControl<CheckBox>("cbVpnList");
		if (checkBox != null) {
			checkBox.IsChecked = false;
		}
	}

	void cbVpnList_Checked(object sender, RoutedEventArgs e) { }

	void cbVpnList_Unchecked(object sender, RoutedEventArgs e) { }

	void OnVpnTogglePointerReleased(object sender, PointerReleasedEventArgs e) {
		// Only releases of a press that began with the left button act; right or middle clicks are
		// ignored.
		if (e.InitialPressMouseButton != MouseButton.Left) { return; }
		if (this.DataContext is not VpnBoxModel vm) { return; }
		// Unlike the sub-panel actions, the toggle also requires PropIsVpnToggleEnabled before its
		// command may run.
		if (!vm.PropIsVpnToggleEnabled) { return; }
		var cmd = vm.CmdConnectVpn;
		if (cmd != null && cmd.CanExecute(null)) { cmd.Execute(null); }
	}

	void OnVpnSubPanelReauthPointerReleased(object sender, PointerReleasedEventArgs e) =>
		ExecuteVmCommand(vm => vm.CmdRenewVpnSession, e);

	void OnVpnSubPanelRetryConnectPointerReleased(object sender, PointerReleasedEventArgs e) =>
		ExecuteVmCommand(vm => vm.CmdRetryConnectVpn, e);

	void OnVpnSubPanelRetrySiteConnectPointerReleased(object sender, PointerReleasedEventArgs e) =>
		ExecuteVmCommand(vm => vm.CmdRetrySiteConnectVpn, e);

	void OnVpnSubPanelDismissPointerReleased(object sender, PointerReleasedEventArgs e) =>
		ExecuteVmCommand(vm => vm.CmdDismissVpnSubPanel, e);

    /// <summary>
    /// Shared gate for the sub-panel handlers. The selector picks which command to run, and a null
    /// command or a false CanExecute means nothing happens.
    /// </summary>
    void ExecuteVmCommand(Func<VpnBoxModel, System.Windows.Input.ICommand?> selector, PointerReleasedEventArgs e) {
		if (e.InitialPressMouseButton != MouseButton.Left) { return; }
		if (this.DataContext is not VpnBoxModel vm) { return; }
		var cmd = selector(vm);
		if (cmd != null && cmd.CanExecute(null)) { cmd.Execute(null); }
    }

    void OnAlertPointerEntered(object? sender, PointerEventArgs e) {
		NoticeTooltip? tooltip = this.FindControl<NoticeTooltip>("tooltipAlert");
		if (tooltip == null) { return; }

		if (this.DataContext is not VpnBoxModel vpnBoxModel) { return; }

		// Checks run in priority order: config problem, then no network, then connected without
		// working network, else generic. For example, a proper config with connected true and
		// network-ok false gives the no_intenet keys.
		if (!vpnBoxModel.PropIsVpnConfigProperly) {
			// When a config exception was matched, its keys are already set, so the generic text
			// must not overwrite them.
			if (TryMatchException(tooltip)) { return; }
			tooltip.SetTitle("error.vpn.not_working_properly");
			tooltip.SetContent("error.dashboard.not_working_properly.more");
			return;
		}

		if (vpnBoxModel.PropIsVpnNoNetwork) {
			tooltip.SetTitle("vpn.session.error.network.title");
			tooltip.SetContent("vpn.session.error.network.body");
			return;
		}

		if (vpnBoxModel.PropIsVpnConnected && !vpnBoxModel.PropIsVpnNetworkOk) {
			tooltip.SetTitle("error.vpn.no_intenet");
			tooltip.SetContent("error.vpn.no_intenet.more");
			return;
		}

		tooltip.SetTitle("error.vpn.not_working_properly");
		tooltip.SetContent("error.dashboard.not_working_properly.more");
    }

    /// <summary>
    /// Returns true whenever it sets tooltip text, including the default branch for unlisted enum
    /// values. It returns false when there is no service, no exception, an empty code, or a code
    /// that does not parse, leaving the caller to set text.
    /// </summary>
    private static bool TryMatchException(NoticeTooltip tooltip) {
		IVpnService? vpnService = PlatformServices.Vpn;
		if (vpnService == null || !vpnService.HasConfigException()) { return false; }

		VpnGlobalInfo? globalInfo = vpnService.CurVpnGlobalInfo;
		// Only the first listed exception's Code is considered.
		string? exceptionName = globalInfo?.Exceptions?.FirstOrDefault()?.Code;
		if (string.IsNullOrEmpty(exceptionName)) { return false; }

		if (!Enum.TryParse<VpnExceptionType>(exceptionName, out VpnExceptionType type)) { return false; }

		switch (type) {
			case VpnExceptionType.CODE_IDENTITY_VPN_PAUSED:
				tooltip.SetTitle("error.vpn.connect_failed");
				tooltip.SetContent("error.vpn.CODE_IDENTITY_VPN_PAUSED");
				break;
			case VpnExceptionType.CODE_VPN_IP_RUN_OUT:
				tooltip.SetTitle("error.vpn.connect_failed");
				tooltip.SetContent("error.vpn.CODE_VPN_IP_RUN_OUT");
				break;
			default:
				tooltip.SetTitle("error.vpn.not_working_properly");
				tooltip.SetContent("error.dashboard.not_working_properly.more");
				break;
		}
		return true;
    }
}
