/*
 * A settings menu control whose buttons mostly close the hosting menu and then pass the action to
 * a callback set by the host or to a command on the view model. The constructor creates its own
 * SettingBoxModel. Each time the control is attached to the visual tree, or when RefreshModel is
 * called, the model is subscribed and refreshed; on detach it is torn down. Submenus are Popups
 * looked up by name and toggled or closed. The VPN popup also holds MTU checkboxes, whose checked
 * state is rebuilt from the stored config value after every change rather than kept from the
 * click.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System;
using MELRAVAN.Common;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.ViewModel;

namespace MELRAVAN.Avalonia.View.UserControls;

public partial class SettingBox : UserControl
{
    /// <summary>
    /// Raised before most actions so the host can close the enclosing menu. The Wi-Fi, VPN, file
    /// access and legal buttons don't raise it, so the menu stays open while their popup shows.
    /// </summary>
    public event EventHandler? DismissContextMenu;
    public Action? OnAboutRequested { get; set; }
    public Action? OnCheckUpdateRequested { get; set; }
    public Action? OnWifiSubmenuRequested { get; set; }
    public Action? OnVpnSubmenuRequested { get; set; }
    public Action? OnFileAccessSubmenuRequested { get; set; }
    public Action? OnLegalSubmenuRequested { get; set; }
    public Action? OnFeedbackRequested { get; set; }
    public Action? OnSupportFileRequested { get; set; }
    public Action? OnRemoveCredentialRequested { get; set; }
    public Action? OnQuitRequested { get; set; }
    public Action? OnMinimizeRequested { get; set; }

    public SettingBox()
    {
        AvaloniaXamlLoader.Load(this);
        // The minimize button is shown only on Linux; the FindControl result is assumed to exist.
        this.FindControl<Button>("btnMinimizeApp")!.IsVisible = OperatingSystem.IsLinux();

        // Refresh runs once here before the model becomes the DataContext. The attach handler then
        // subscribes and refreshes again, but only while the DataContext is still a
        // SettingBoxModel.
        var vm = new SettingBoxModel();
        vm.Refresh();
        DataContext = vm;
        AttachedToVisualTree += (_,_) =>
        {
            if (DataContext is SettingBoxModel m)
            {
                m.Subscribe();
                m.Refresh();
            }
        };
        DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    /// <summary>
    /// Lets the host repeat the same subscribe-and-refresh step that attaching performs.
    /// </summary>
    public void RefreshModel()
    {
        if (DataContext is SettingBoxModel vm)
        {
            vm.Subscribe();
            vm.Refresh();
        }
    }

    // ── 서브메뉴 버튼 핸들러 ──────────────────────────────────────────────
    private void DismissMenu() => DismissContextMenu?.Invoke(this, EventArgs.Empty);

    private void btnAboutWindow_Click(object sender, RoutedEventArgs e) { DismissMenu(); OnAboutRequested?.Invoke(); }
    private void btnCheckUpdate_Click(object sender, RoutedEventArgs e) { DismissMenu(); OnCheckUpdateRequested?.Invoke(); }

    /// <summary>
    /// The callback runs before the toggle, and a second click on the same button closes the popup
    /// again.
    /// </summary>
    private void btnWifi_Click(object sender, RoutedEventArgs e) { OnWifiSubmenuRequested?.Invoke(); TogglePopup("ppWifi"); }
    private void btnVpn_Click(object sender, RoutedEventArgs e) { OnVpnSubmenuRequested?.Invoke(); TogglePopup("ppVpn"); }
    private void btnVpnSessionSignOut_Click(object sender, RoutedEventArgs e)
    { ClosePopup("ppVpn"); DismissMenu(); (DataContext as MELRAVAN.ViewModel.SettingBoxModel)?.CmdSignOutVpn.Execute(null); }
    private void btnSplitVpnViewTraffic_Click(object sender, RoutedEventArgs e)
    {
        ClosePopup("ppVpn");
        DismissMenu();
        WindowSurface.ShowOwnedByMain(new SplitVpnRulesWindow());
    }
    /// <summary>
    /// The MTU checkboxes are rebuilt from config every time the VPN popup opens.
    /// </summary>
    private void ppVpn_Opened(object sender, EventArgs e) { UpdateMtuUi(); }

    private void VpnList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Deselection-only changes carry no added item and must not change the selected VPN.
        if (e.AddedItems.Count == 0) return;
        if (e.AddedItems[0] is not VpnGlobalInfoV3 selected) return;

        Logger.Debug("selected changed vpn: " + Identity.Net.Security.Desensitizer.GetDesenValue(selected.SiteName, false), "[COMMON]");
        (DataContext as MELRAVAN.ViewModel.SettingBoxModel)?.SetSelectedVpn(selected);

        // ListBox 초기화(RemovedItems)의 SelectionChanged(Added 없음)는 위 가드에서 이미 return
        // 실제 선택 변경 시만 팝업 닫기 (Background 우선순위: SelectionChange가 RenderTransform 포함
        // 시각적 전환을 완료한 후 실행돼야 포인터가 새 위치의 버튼과 hit-testing됨 — Avalonia #13658)
        if (e.RemovedItems.Count == 0) return; // 초기 선택: 팝업이 열리기 전이므로 불필요
        global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            ClosePopup("ppVpn");
            DismissMenu();
        }, global::Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Preset MTUs. 1280 is the "default" box and is also what UpdateMtuUi assumes when no config
    /// is available.
    /// </summary>
    private void cbMtu1420_Click(object sender, RoutedEventArgs e)     => ApplyMtu(1420, sender as CheckBox);
    private void cbMtuDefault_Click(object sender, RoutedEventArgs e)  => ApplyMtu(1280, sender as CheckBox);
    private void cbMtu1100_Click(object sender, RoutedEventArgs e)     => ApplyMtu(1100, sender as CheckBox);
    private void cbMtuCustom_Click(object sender, RoutedEventArgs e)
    {
        // All four submenus and the menu are closed before the custom MTU dialog opens. OnApply
        // only redraws the checkboxes here; the dialog itself applies the value.
        ClosePopup("ppVpn"); ClosePopup("ppWifi"); ClosePopup("ppLegal"); ClosePopup("ppFileAccess");
        DismissMenu();
        var dlg = new MTUWindow { OnApply = _ => UpdateMtuUi() };
        WindowSurface.ShowOwnedByMain(dlg);
    }

    /// <summary>
    /// A click that leaves the box unchecked saves nothing; UpdateMtuUi then re-checks whichever
    /// box matches config, so the boxes act like radio buttons. For example, with the config at
    /// 1280, clicking Default unchecks it, and UpdateMtuUi checks it again.
    /// </summary>
    private void ApplyMtu(int mtu, CheckBox? cb)
    {
        if (cb == null) return;
        if (cb.IsChecked != true) { UpdateMtuUi(); return; }
        // If no VPN service is registered, nothing is saved, and the boxes still reflect the
        // unchanged config.
        MELRAVAN.Common.Platform.PlatformServices.Vpn?.SetWgMtu(mtu);
        ClosePopup("ppVpn");
        DismissMenu();
        UpdateMtuUi();
    }

    private void UpdateMtuUi()
    {
        var cb1420    = this.FindControl<CheckBox>("cbMtu1420");
        var cbDefault = this.FindControl<CheckBox>("cbMtuDefault");
        var cb1100    = this.FindControl<CheckBox>("cbMtu1100");
        var cbCustom  = this.FindControl<CheckBox>("cbMtuCustom");

        var tb1420   = this.FindControl<TextBlock>("tbMtu1420");
        var tb1100   = this.FindControl<TextBlock>("tbMtu1100");
        var tbCustom = this.FindControl<TextBlock>("tbMtuCustom");

        // Missing checkboxes abort the update, while the text blocks are optional and each is
        // null-checked.
        if (cb1420 == null || cbDefault == null || cb1100 == null || cbCustom == null) return;

        // The format falls back to "{0} bytes" when the resource string is null.
        string mtuFmt = Identity.Net.Resource.GetString("setting.vpn.mtu.bytes") ?? "{0} bytes";
        if (tb1420 != null) tb1420.Text = string.Format(mtuFmt, 1420);
        if (tb1100 != null) tb1100.Text = string.Format(mtuFmt, 1100);
        // The 1100 box is hidden unless split tunnelling is enabled. Its checked state is still
        // set below even while it is hidden.
        cb1100.IsVisible = MELRAVAN.Common.Platform.PlatformServices.Vpn?.IsSplitEnabled == true;

        int cur = MELRAVAN.Common.Platform.PlatformServices.AppConfig?.VpnMtu ?? 1280;

        cb1420.IsChecked    = cur == 1420;
        cbDefault.IsChecked = cur == 1280;
        cb1100.IsChecked    = cur == 1100;

        // For example, with the config at 1350, all three presets are unchecked, Custom is checked
        // and its label reads "1350 bytes". At a preset value, the custom label is cleared.
        bool isCustom = cur != 1420 && cur != 1280 && cur != 1100;
        cbCustom.IsChecked = isCustom;
        if (tbCustom != null) tbCustom.Text = isCustom ? string.Format(mtuFmt, cur) : string.Empty;
    }

    // File Access
    private void btnFileAccess_Click(object sender, RoutedEventArgs e)
    {
        OnFileAccessSubmenuRequested?.Invoke();
        TogglePopup("ppFileAccess");
    }

    /// <summary>"Mount all drives" 토글.
    /// XAML CheckBox에 Click handler를 두면 Avalonia가 ToggleButton.Click으로 자동
    /// 변환 후 우리 handler를 별도 호출해 돌리는 패턴이라 더블 토글이 발생하고,
    /// ToggleButton.Click 외의 명시적 핸들러를 두면 XAML AOT generic constructor가
    /// 깨진다. Tapped(Input 이벤트)는 ToggleButton.Click 매핑에 잡히지 않아 단일 발화.
    /// e.Handled = true로 상위 Menu/Button까지 버블링을 차단해 메뉴가 닫히지 않게.</summary>
    private async void cbMountAllDrives_Click(object sender, RoutedEventArgs e)
    {
        // Handled is set before the type checks, so bubbling stops even when nothing is toggled.
        e.Handled = true;
        if ((sender as StyledElement)?.DataContext is not SettingBoxModel box) return;
        // Nothing happens when the file-access property doesn't implement ITrayFileAccessVm.
        if (box.PropTrayFileAccess is ITrayFileAccessVm tfa)
            await tfa.ToggleMountAll();
    }

    /// <summary>UNAS parent loading 노드 클릭 -> 같은 site 하위 drive 의 enable/disable 일괄 toggle.
    /// Avalonia 의 ToggleButton Click 자동 매핑(더블 토글)을 피하기 위해 Tapped 사용.</summary>
    private async void cbUnasParent_Click(object sender, global::Avalonia.Input.TappedEventArgs e)
    {
        e.Handled = true;
        if ((sender as StyledElement)?.DataContext is not TrayUnasParentRowVm row) return;
        await row.TogglePerSite();
    }

    /// <summary>UNAS drive 노드 클릭 -> 단일 alias 의 enable/disable toggle.</summary>
    private async void cbUnasDrive_Click(object sender, global::Avalonia.Input.TappedEventArgs e)
    {
        e.Handled = true;
        if ((sender as StyledElement)?.DataContext is not TrayUnasDriveRowVm row) return;
        // Requests the opposite of the row's current Enabled value.
        await row.ToggleEnabledAsync(!row.Enabled);
    }

    /// <summary>The drive row's >_ (shown while the drive is enabled) opens it in the file manager.</summary>
    private void btnUnasDriveOpen_Click(object sender, RoutedEventArgs e)
    {
        // The menu is dismissed only after the sender's DataContext proves to be a drive row.
        if ((sender as StyledElement)?.DataContext is not TrayUnasDriveRowVm row) return;
        DismissMenu();
        row.OpenInExplorer();
    }

    private void btnLegal_Click(object sender, RoutedEventArgs e)
    {
        OnLegalSubmenuRequested?.Invoke();
        TogglePopup("ppLegal");
    }

    private void btnLegalSubscriptionTerms_Click(object sender, RoutedEventArgs e) { ClosePopup("ppLegal"); DismissMenu(); OpenUrl(UrlController.GetSubscriptionTermsUrl()); }
    private void btnLegalTermsOfService_Click(object sender, RoutedEventArgs e) { ClosePopup("ppLegal"); DismissMenu(); OpenUrl(UrlController.GetTermsOfServiceUrl()); }
    private void btnLegalPrivacy_Click(object sender, RoutedEventArgs e) { ClosePopup("ppLegal"); DismissMenu(); OpenUrl(UrlController.GetPrivacyUrl()); }

    /// <summary>
    /// Popup names that aren't found are ignored silently.
    /// </summary>
    private void TogglePopup(string name) { var p = this.FindControl<Popup>(name); if (p != null) p.IsOpen = !p.IsOpen; }
    private void ClosePopup(string name) { var p = this.FindControl<Popup>(name); if (p != null) p.IsOpen = false; }
    /// <summary>
    /// An empty URL or a missing launcher opens nothing.
    /// </summary>
    private static void OpenUrl(string url) { if (!string.IsNullOrEmpty(url)) MELRAVAN.Common.Platform.PlatformServices.UrlLauncher?.Open(url); }

    // More
    private void btnFeedback_Click(object sender, RoutedEventArgs e) { DismissMenu(); OnFeedbackRequested?.Invoke(); }
    private void btnSupportFile_Click(object sender, RoutedEventArgs e) { DismissMenu(); OnSupportFileRequested?.Invoke(); }

    // Account
    private void btnReauthenticate_Click(object sender, RoutedEventArgs e) { DismissMenu(); (DataContext as MELRAVAN.ViewModel.SettingBoxModel)?.CmdReauthenticate.Execute(null); }
    private void btnSessionSignIn_Click(object sender, RoutedEventArgs e) { DismissMenu(); (DataContext as MELRAVAN.ViewModel.SettingBoxModel)?.CmdSessionTimeoutSignIn.Execute(null); }
    /// <summary>
    /// The second log records whether the host assigned the callback, since an unassigned callback
    /// makes the click do nothing beyond closing the menu.
    /// </summary>
    private void btnRemoveCredential_Click(object sender, RoutedEventArgs e) { Logger.Info("SettingBox: btnRemoveCredential_Click fired", "[SETTINGS]"); DismissMenu(); Logger.Info($"SettingBox: OnRemoveCredentialRequested invoke (null={OnRemoveCredentialRequested == null})", "[SETTINGS]"); OnRemoveCredentialRequested?.Invoke(); }

    private void btnMinimizeApp_Click(object sender, RoutedEventArgs e) { DismissMenu(); OnMinimizeRequested?.Invoke(); }

    private void btnQuitApp_Click(object sender, RoutedEventArgs e) { DismissMenu(); OnQuitRequested?.Invoke(); }

    /// <summary>
    /// Pairs with the Subscribe call made on each attach, so each detach undoes the subscription of
    /// the last attach.
    /// </summary>
    private void OnDetachedFromVisualTree(object? sender, global::Avalonia.VisualTreeAttachmentEventArgs e)
    {
        (DataContext as MELRAVAN.ViewModel.SettingBoxModel)?.Teardown();
    }

    private void DismissAllPopups() { ClosePopup("ppVpn"); DismissMenu(); }
}
