/*
 * Decides whether a LAN reachability change should schedule a drive mount. The site is looked up
 * by id, and mounting is scheduled only when it exists, is reported reachable and has
 * auto-integrate on.
 */
using System;
using MELRAVAN.Feature.Unas;

namespace MELRAVAN.ViewModel
{
    internal sealed class DriveSiteAutoMountTrigger
    {
        private readonly Func<string, UnasSite> _siteAccessor;
        private readonly Action _scheduleMountDrives;

        public DriveSiteAutoMountTrigger(
            Func<string, UnasSite> siteAccessor,
            Action scheduleMountDrives)
        {
            _siteAccessor = siteAccessor;
            _scheduleMountDrives = scheduleMountDrives;
        }

        public void OnSiteLanReachabilityChanged(string siteId)
        {
            if (string.IsNullOrEmpty(siteId))
            {
                return;
            }

            var site = _siteAccessor(siteId);
            if (site == null)
            {
                return;
            }

            // Unknown reachability (null) counts as unreachable here, so only an explicit true
            // passes.
            if (!site.IsLanReachable.GetValueOrDefault())
            {
                return;
            }

            if (!site.AutoIntegrateEnabled)
            {
                return;
            }

            _scheduleMountDrives();
        }
    }
}
