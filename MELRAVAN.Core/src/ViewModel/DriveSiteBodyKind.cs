using MELRAVAN.Feature.Unas;
using MELRAVAN.Common.Credential;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.ViewModel
{
    /// <summary>
    /// Body state shown for a site on My Drives.
    /// </summary>
    internal enum DriveSiteBodyKind
    {
        /// <summary>
        /// 挂载机制不可用 → 应用无法挂载，填满挂载体而非空白一行。
        /// </summary>
        DependencyMissing,
        Mounting,
        LanUnreachable,
        Off,
        Empty,
    }

    /// <summary>
    /// Pure-data resolver — kept off the view so the priority order can be tested without binding
    /// engines.
    ///
    /// Priority: mount mechanism unavailable &gt; mounting &gt; LAN unreachable &gt; integration off
    /// &gt; integration on but empty.
    /// </summary>
    internal static class DriveSiteBodyKindResolver
    {
        /// <summary>
        /// The order of the checks is the priority order; moving a check changes which state wins
        /// when several apply.
        /// </summary>
        public static DriveSiteBodyKind Compute(UnasSite site, bool mountServiceUnavailable = false)
        {
            if (site == null)
            {
                return DriveSiteBodyKind.Empty;
            }

            // 挂载机制不可用 → 显示依赖缺失态。
            if (mountServiceUnavailable)
            {
                return DriveSiteBodyKind.DependencyMissing;
            }

            if (site.IsMounting)
            {
                return DriveSiteBodyKind.Mounting;
            }

            // Only an explicit false counts; an unknown (null) reachability falls through to the
            // integration checks.
            if (site.IsLanReachable == false)
            {
                return DriveSiteBodyKind.LanUnreachable;
            }

            if (!site.AutoIntegrateEnabled)
            {
                return DriveSiteBodyKind.Off;
            }

            return DriveSiteBodyKind.Empty;
        }

        /// <summary>
        /// 判定"介质不可挂载"的纯条件：缺 gio 且无活挂载。
        /// </summary>
        internal static bool IsMountMechanismUnavailable(bool gioMissing, bool hasActiveMount)
        {
            // An active mount means mounting works, so a missing gio alone does not make it
            // unavailable.
            return gioMissing && !hasActiveMount;
        }
    }
}
