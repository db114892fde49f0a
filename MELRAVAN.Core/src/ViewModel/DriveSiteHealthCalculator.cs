/*
 * Reduces a site to Healthy, Partial or Unhealthy by checking, in order: a missing site, an error
 * flag, an unavailable health report, having no drives, LAN reachability, and how many personal
 * and shared drives are locked.
 */
using MELRAVAN.Feature.Unas;

namespace MELRAVAN.ViewModel
{
    internal static class DriveSiteHealthCalculator
    {
        public static DriveSiteHealthState Compute(UnasSite site)
        {
            if (site == null)
            {
                return DriveSiteHealthState.Unhealthy;
            }

            if (site.HasError)
            {
                return DriveSiteHealthState.Unhealthy;
            }

            if (site.Health != null && !site.Health.Available)
            {
                return DriveSiteHealthState.Unhealthy;
            }

            // Counts the personal drive, if present, plus every shared drive. E.g. personal
            // unlocked and shares [locked, unlocked] give total 3, locked 1, so a reachable site
            // is Partial.
            var total = 0;
            var locked = 0;

            if (site.Personal != null)
            {
                total++;
                if (site.Personal.Locked)
                {
                    locked++;
                }
            }

            foreach (var share in site.Shared)
            {
                total++;
                if (share.Locked)
                {
                    locked++;
                }
            }

            if (total == 0)
            {
                return DriveSiteHealthState.Unhealthy;
            }

            // LAN unreachable gates "Healthy" — the site cannot be Healthy while it is not
            // reachable on the LAN.
            if (site.IsLanReachable == false)
            {
                return DriveSiteHealthState.Partial;
            }

            // Because the LAN check comes first, an explicitly unreachable site with every drive
            // locked is Partial, not Unhealthy; null reachability skips that check.
            if (locked == total)
            {
                return DriveSiteHealthState.Unhealthy;
            }

            if (locked > 0)
            {
                return DriveSiteHealthState.Partial;
            }

            return DriveSiteHealthState.Healthy;
        }
    }
}
