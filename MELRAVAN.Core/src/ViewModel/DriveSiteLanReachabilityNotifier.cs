/*
 * Routes a LAN reachability change for a site id to that site's view model. The current list is
 * fetched through the accessor on each call. The first non-null entry whose SiteId matches exactly
 * (ordinal comparison) is handed to the notify action.
 */
using System;
using System.Collections.Generic;
using MELRAVAN.Feature.Unas;

namespace MELRAVAN.ViewModel
{
    internal sealed class DriveSiteLanReachabilityNotifier
    {
        private readonly Func<IReadOnlyList<DriveSiteVm>> _sitesAccessor;
        private readonly Action<DriveSiteVm> _notifyAction;

        public DriveSiteLanReachabilityNotifier(
            Func<IReadOnlyList<DriveSiteVm>> sitesAccessor,
            Action<DriveSiteVm> notifyAction)
        {
            _sitesAccessor = sitesAccessor;
            _notifyAction = notifyAction;
        }

        public void OnSiteLanReachabilityChanged(string siteId)
        {
            // A null or empty id, a null or empty list, or an unmatched id ends silently; later
            // duplicates of a matched id are not notified.
            if (string.IsNullOrEmpty(siteId))
            {
                return;
            }

            var sites = _sitesAccessor();
            if (sites == null || sites.Count == 0)
            {
                return;
            }

            for (var i = 0; i < sites.Count; i++)
            {
                var vm = sites[i];
                if (vm != null && string.Equals(vm.SiteId, siteId, StringComparison.Ordinal))
                {
                    _notifyAction(vm);
                    return;
                }
            }
        }
    }
}
