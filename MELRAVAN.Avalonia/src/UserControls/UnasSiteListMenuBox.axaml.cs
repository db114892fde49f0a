/*
 * Shows the drive-site list inside a menu: on attaching to the visual tree it highlights the
 * model's selected site, and a left-button release on an item stores that site on the model, then
 * calls the host's close callback.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using MELRAVAN.ViewModel;

namespace MELRAVAN.Avalonia.View.UserControls;

/// <summary>
/// Site list menu content: a shadowed card around a transparent-bg ListBox.
/// </summary>
public partial class UnasSiteListMenuBox : UserControl
{
    public UnasSiteListMenuBox()
    {
        InitializeComponent();
        // Re-syncs on every attach, so the list reflects the model's selection each time the menu
        // is shown.
        AttachedToVisualTree += (_, _) => SyncSelection();
    }

    /// <summary>Invoked to close the host menu when a site is picked.</summary>
    public Action OnCloseMenu { get; set; }

    private void SyncSelection()
    {
        if (DataContext is not StdModel model) return;
        var list = this.FindControl<ListBox>("lvDriveSiteList");
        if (list is null) return;
        var current = model.PropSelectedDriveSite;
        if (current is null || model.PropBraririaDriveSites is null) return;
        int idx = model.PropBraririaDriveSites.IndexOf(current);
        // A site missing from the list gives -1, which leaves the current list selection
        // unchanged.
        if (idx >= 0) list.SelectedIndex = idx;
    }

    private void lvDriveSiteList_PointerReleased(object sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton != MouseButton.Left) return;
        if (DataContext is not StdModel model) return;
        // The event source may be a nested visual inside the item's template, so this walks up to
        // the enclosing ListBoxItem.
        var item = (e.Source as Visual)?.FindAncestorOfType<ListBoxItem>();
        if (item?.DataContext is not DriveSiteVm vm) return;
        model.PropSelectedDriveSite = vm;
        OnCloseMenu?.Invoke();
    }
}
