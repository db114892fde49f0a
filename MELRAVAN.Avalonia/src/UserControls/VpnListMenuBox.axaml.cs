/*
 * Shows a menu of VPN sites and mode checkboxes and keeps them in step with the platform VPN
 * service. Each time the control is attached to the visual tree, it copies the service's
 * global/intranet and LAN state into the checkboxes and selects the current site in the list.
 * Releasing the left button on a list item switches the site and persists the choice. Checkbox
 * clicks write the setting into the current context, tell the service, then save and close through
 * OnCloseMenu.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.ViewModel;

namespace MELRAVAN.Avalonia.View.UserControls;

public partial class VpnListMenuBox : UserControl
{
    public Action? OnCloseMenu { get; set; }

    public VpnListMenuBox()
    {
        InitializeComponent();
        // Runs on every attach, so reopening the menu shows state that changed while it was
        // closed.
        AttachedToVisualTree += (_, _) => SyncCheckboxesToManagerState();
    }

    private void SyncCheckboxesToManagerState()
    {
        var vpn = PlatformServices.Vpn;
        if (vpn == null) return;
        var vpnModel = DataContext as VpnBoxModel;
        // While connected, the mode recorded for the live connection is shown instead of the
        // service's current setting.
        var isGlobal = vpnModel?.PropIsVpnConnected == true
            ? vpnModel.PropLastConnectedAsGlobal
            : vpn.IsGlobal();

        var cbGlobal = this.FindControl<CheckBox>("cbVpnGlobal");
        var cbIntranet = this.FindControl<CheckBox>("cbVpnIntranet");
        var cbAllowLAN = this.FindControl<CheckBox>("cbVpnAllowLAN");

        if (cbGlobal != null)
        {
            // The checked mode box is disabled, so the global and intranet boxes act as a radio
            // pair: only the unchecked one can be clicked.
            cbGlobal.IsChecked = isGlobal;
            cbGlobal.IsEnabled = !isGlobal;
        }
        if (cbIntranet != null)
        {
            cbIntranet.IsChecked = !isGlobal;
            cbIntranet.IsEnabled = isGlobal;
        }
        if (cbAllowLAN != null) cbAllowLAN.IsChecked = vpn.IsAllowLAN();

        if (DataContext is VpnBoxModel model && model.PropVpnList != null && model.PropCurVpnInfo != null)
        {
            var lvVpn = this.FindControl<ListBox>("lvVpnList");
            if (lvVpn != null)
            {
                var index = model.PropVpnList.IndexOf(model.PropCurVpnInfo);
                // A current site missing from the list gives index -1 and leaves the selection
                // unchanged.
                if (index >= 0) lvVpn.SelectedIndex = index;
            }
        }
    }

    private void lvVpnList_PointerReleased(object sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton != MouseButton.Left) return;
        // Walks up from the clicked element to its ListBoxItem, so clicks on any child of an item
        // count; clicks outside an item are ignored.
        if ((e.Source as Visual)?.FindAncestorOfType<ListBoxItem>()?.DataContext is not VpnGlobalInfoV3 item) return;
        PlatformServices.Vpn?.SwitchCurrentVpn(item.SiteId);
        PreferenceContext.PersistSelectedVpn(PlatformServices.GlobalContext?.CurSiteId, item.SiteId);
        OnCloseMenu?.Invoke();
    }

    private void ChangeSetting()
    {
        // Shared by all three checkbox handlers: saves the context before closing the menu.
        PlatformServices.GlobalContext?.SaveData();
        OnCloseMenu?.Invoke();
    }

    private void cbVpnGlobal_Click(object sender, RoutedEventArgs e)
    {
        var cbIntranet = this.FindControl<CheckBox>("cbVpnIntranet");
        if (cbIntranet != null) cbIntranet.IsChecked = false;
        PlatformServices.GlobalContext?.CurrentContext?.VpnSetting?.IsGlobal = true;
        PlatformServices.Vpn?.SwitchVpnMode(true);
        ChangeSetting();
    }

    private void cbVpnIntranet_Click(object sender, RoutedEventArgs e)
    {
        var cbGlobal = this.FindControl<CheckBox>("cbVpnGlobal");
        if (cbGlobal != null) cbGlobal.IsChecked = false;
        PlatformServices.GlobalContext?.CurrentContext?.VpnSetting?.IsGlobal = false;
        PlatformServices.Vpn?.SwitchVpnMode(false);
        ChangeSetting();
    }

    private void cbVpnAllowLAN_Click(object sender, RoutedEventArgs e)
    {
        var cbIsGlobal = this.FindControl<CheckBox>("cbVpnAllowLAN");
        // Reads the state after the click has toggled it; a missing control counts as unchecked.
        var isToCheck = cbIsGlobal?.IsChecked ?? false;
        PlatformServices.GlobalContext?.CurrentContext?.VpnSetting?.IsAllowLAN = isToCheck;
        PlatformServices.Vpn?.SwitchVpnAllowLAN(isToCheck);
        ChangeSetting();
    }
}
