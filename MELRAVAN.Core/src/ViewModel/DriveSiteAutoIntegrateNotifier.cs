/*
 * Routes an auto-integrate change for a site id to that site's view model. The list is fetched
 * through the accessor on each call and scanned in order. The first non-null entry whose SiteId
 * matches exactly (ordinal, case-sensitive) is passed to the notify action.
 */
using System;
using System.Collections.Generic;

namespace MELRAVAN.ViewModel
{
    internal sealed class DriveSiteAutoIntegrateNotifier
    {
        private readonly Func<IReadOnlyList<DriveSiteVm>> _sitesAccessor;
        private readonly Action<DriveSiteVm> _notifyAction;

        public DriveSiteAutoIntegrateNotifier(
            Func<IReadOnlyList<DriveSiteVm>> sitesAccessor,
            Action<DriveSiteVm> notifyAction)
        {
            _sitesAccessor = sitesAccessor;
            _notifyAction = notifyAction;
        }

        public void OnSiteAutoIntegrateChanged(string siteId)
        {
            // A null or empty id, a null or empty list, or an id with no match ends without
            // notifying anything.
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
