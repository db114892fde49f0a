using System;

namespace MELRAVAN.ViewModel
{
    /// <summary>
    /// Forwards a site event to a callback only when the event's site id matches the
    /// currently selected site (ordinal comparison). Events with an empty site id, or
    /// arriving while no site is selected, are ignored.
    /// </summary>
    internal sealed class SelectedDriveSiteBodyKindNotifier
    {
        private readonly Func<string?> _selectedSiteIdAccessor;
        private readonly Action _onSelectedSiteEvent;

        public SelectedDriveSiteBodyKindNotifier(Func<string?> selectedSiteIdAccessor, Action onSelectedSiteEvent)
        {
            _selectedSiteIdAccessor = selectedSiteIdAccessor;
            _onSelectedSiteEvent = onSelectedSiteEvent;
        }

        public void OnSiteEvent(string? siteId)
        {
            // An empty or null event id never matches, even when the selection is also empty.
            if (string.IsNullOrEmpty(siteId)) return;
            var selected = _selectedSiteIdAccessor();
            // The selected id is read at event time, not captured at construction, so selection
            // changes apply immediately.
            if (string.IsNullOrEmpty(selected)) return;
            // Ordinal comparison means ids differing only in case are treated as different sites.
            if (!string.Equals(selected, siteId, StringComparison.Ordinal)) return;
            _onSelectedSiteEvent();
        }
    }
}
