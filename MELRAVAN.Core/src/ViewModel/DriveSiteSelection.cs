/*
 * Picks the selected site: the entry whose id exactly matches the persisted id, otherwise the
 * first entry, or null for a null or empty list.
 */
using System;
using System.Collections.Generic;

namespace MELRAVAN.ViewModel
{
    internal static class DriveSiteSelection
    {
        public static DriveSiteVm ResolveSelected(IReadOnlyList<DriveSiteVm> sites, string persistedSiteId)
        {
            if (sites == null || sites.Count == 0)
            {
                return null;
            }

            // E.g. ids [a, b] with persisted "b" return b; persisted "c" or an empty id fall back
            // to a.
            if (!string.IsNullOrEmpty(persistedSiteId))
            {
                for (var i = 0; i < sites.Count; i++)
                {
                    if (string.Equals(sites[i].SiteId, persistedSiteId, StringComparison.Ordinal))
                    {
                        return sites[i];
                    }
                }
            }

            return sites[0];
        }
    }
}
