/*
 * Hosts a checkbox toggle and a popup that holds a site list menu, and unchecks the toggle
 * whenever the popup closes or the menu asks to close. Wiring runs on each attach to the visual
 * tree: the menu's close callback is reassigned every time, but the popup's Closed handler is
 * added once.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using MELRAVAN.ViewModel;

namespace MELRAVAN.Avalonia.View.UserControls;

public partial class UnasSmbBox : UserControl
{
    /// <summary>
    /// Set once the popup's Closed handler is attached, so later attaches don't add duplicate
    /// handlers.
    /// </summary>
    private bool _popupWired;

    public UnasSmbBox()
    {
        InitializeComponent();
        AttachedToVisualTree += (_, _) => WireChildren();
    }

    private void WireChildren()
    {
        var menu = this.FindControl<UnasSiteListMenuBox>("ucDriveSiteListMenu");
        if (menu is not null)
        {
            menu.OnCloseMenu = CloseDriveSiteListMenu;
        }

        if (_popupWired)
        {
            return;
        }

        var popup = this.FindControl<Popup>("ppDriveSiteList");
        if (popup is not null)
        {
            popup.Closed += (_, _) =>
            {
                var toggle = this.FindControl<CheckBox>("cbDriveSiteList");
                // Only writes when still checked, so a close caused by unchecking doesn't set the
                // property again.
                if (toggle is not null && toggle.IsChecked == true)
                {
                    toggle.IsChecked = false;
                }
            };

            _popupWired = true;
        }
    }

    private void tbEnableAutoIntegrate_PointerReleased(object sender, PointerReleasedEventArgs e)
    {
        // Releases from any button but the left are ignored.
        if (e.InitialPressMouseButton != MouseButton.Left)
        {
            return;
        }

        // With any other data context the release does nothing.
        if (DataContext is StdModel model)
        {
            model.CmdEnableSelectedSiteAutoIntegrate.Execute(null);
        }
    }

    private void cbDriveSiteList_Checked(object sender, RoutedEventArgs e)
    {
        // No-op: Popup IsOpen is bound to IsChecked
    }

    private void cbDriveSiteList_Unchecked(object sender, RoutedEventArgs e)
    {
        // No-op: Popup IsOpen is bound to IsChecked
    }

    public void CloseDriveSiteListMenu()
    {
        var toggle = this.FindControl<CheckBox>("cbDriveSiteList");
        if (toggle is not null)
        {
            toggle.IsChecked = false;
        }
    }
}
