/*
 * Routes a mounting-state change for a site id to that site's view model. The list is fetched
 * through the accessor on each call, and the first non-null entry with an exactly matching SiteId
 * goes to the notify action.
 */
using System;
using System.Collections.Generic;

namespace MELRAVAN.ViewModel
{
    internal sealed class DriveSiteMountingNotifier
    {
        private readonly Func<IReadOnlyList<DriveSiteVm>> _sitesAccessor;
        private readonly Action<DriveSiteVm> _notifyAction;

        public DriveSiteMountingNotifier(
            Func<IReadOnlyList<DriveSiteVm>> sitesAccessor,
            Action<DriveSiteVm> notifyAction)
        {
            _sitesAccessor = sitesAccessor;
            _notifyAction = notifyAction;
        }

        public void OnSiteMountingChanged(string siteId, bool isMounting)
        {
            // isMounting plays no part here: the lookup and notification are the same for true and
            // false.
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
