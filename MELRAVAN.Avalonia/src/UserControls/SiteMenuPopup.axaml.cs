using System;
using System.Collections;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.Profile;
using MELRAVAN.ViewModel;

namespace MELRAVAN.Avalonia.View.UserControls
{
    /// <summary>
    /// User control for the site menu popup that lists V3 and V2 organizations.
    /// </summary>
    public partial class SiteMenuPopup : UserControl
    {
        /// <summary>Called when the user selects an organization row.</summary>
        internal Action<SiteInfo>? OnSelectSite { get; set; }

        /// <summary>Called to close the outer popup container.</summary>
        public Action? OnDeCheckSiteMenu { get; set; }

        /// <summary>Called when the user requests removal of an organization.</summary>
        internal Action<SiteInfo>? OnRemoveSiteRequested { get; set; }
        /// <summary>
        /// Initializes a new instance of the <see cref="SiteMenuPopup"/> class.
        /// </summary>
        public SiteMenuPopup()
        {
            InitializeComponent();

            // Lists are rebuilt on each attach, so reopening the popup reflects the current
            // PropSites.
            AttachedToVisualTree += (_, _) => PopulateSiteLists();
        }

        private void PopulateSiteLists()
        {
            if (DataContext is not StdModel viewModel || viewModel.PropSites == null) return;

            var lvV3 = this.FindControl<ListBox>("lvV3Sites");
            var lvV2 = this.FindControl<ListBox>("lvV2Sites");

            if (lvV3 != null)
                lvV3.ItemsSource = viewModel.PropSites.Where(s => s.IsCredentialV3).ToList();

            if (lvV2 != null)
                lvV2.ItemsSource = viewModel.PropSites.Where(s => !s.IsCredentialV3).ToList();
        }

        /// <summary>
        /// Visually highlights the currently active organization row in both lists.
        /// </summary>
        public void SetSelectedSiteImg()
        {
            // Falls back to the invite's org id when there is no global credential id; with
            // neither, both lists keep their current highlight.
            var consoleId = PlatformServices.GlobalContext?.GlobalCred?.StandardId
                         ?? PlatformServices.GlobalContext?.InviteData?.IdpInfo?.OrgId;
            if (string.IsNullOrEmpty(consoleId)) return;

            SyncSelection(this.FindControl<ListBox>("lvV2Sites"), consoleId);
            SyncSelection(this.FindControl<ListBox>("lvV3Sites"), consoleId);
        }

        private static void SyncSelection(ListBox? list, string consoleId)
        {
            if (list?.ItemsSource is not IList items) return;
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i] is SiteInfo si && string.Equals(si.ConsoleId, consoleId, StringComparison.Ordinal))
                {
                    list.SelectedIndex = i;
                    return;
                }
            }
            // No match clears the selection, so a row left over from an earlier active site is not
            // still highlighted.
            list.SelectedIndex = -1;
        }

        private void SiteItem_Tapped(object? sender, TappedEventArgs e)
        {
            OnDeCheckSiteMenu?.Invoke();
            // The options icon's Tapped bubbles up to this row handler already marked handled, so
            // a removal request still closes the menu but never also selects the row.
            if (e.Handled) return;

            if (sender is Control c && c.DataContext is SiteInfo site)
            {
                OnSelectSite?.Invoke(site);
            }
        }

        private void OptionsIcon_Tapped(object? sender, TappedEventArgs e)
        {
            // Marking the event handled stops the row's SiteItem_Tapped from treating this tap as
            // a site selection.
            e.Handled = true;
            if (sender is Control c && c.DataContext is SiteInfo site)
            {
                OnRemoveSiteRequested?.Invoke(site);
            }
        }
    }
}
