using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Identity.Net.Mvvm;
using MELRAVAN.Common.Credential;
using MELRAVAN.Common.Platform;
using MELRAVAN.Feature.Unas;

namespace MELRAVAN.ViewModel
{
    /// <summary>
    /// Wraps a UnasSite. Most values are computed from the site on every read, so changes show only
    /// when the matching Notify method runs.
    /// </summary>
    internal class DriveSiteVm : BaseCommand
    {
        private readonly UnasSite _site;
        private bool _isSelected;

        public DriveSiteVm(UnasSite site)
        {
            _site = site;
        }

        internal UnasSite Site => _site;

        public string SiteId => _site.SiteId;

        public string SiteName => _site.SiteName;

        /// <summary>
        /// Uses the first address, or an empty string when the site has none.
        /// </summary>
        public string DisplayIp => _site.Ips.FirstOrDefault() ?? string.Empty;

        public DriveSiteHealthState HealthState => DriveSiteHealthCalculator.Compute(_site);

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        public bool AutoIntegrateEnabled => _site.AutoIntegrateEnabled;

        /// <summary>Mount action is disabled while the site has an error or mounting is unavailable.</summary>
        public bool CanEnableAutoIntegrate
        {
            get
            {
                if (_site.HasError)
                {
                    return false;
                }

                if (_site.Health != null && !_site.Health.Available)
                {
                    return false;
                }

                // Any unavailable reason from the mount service blocks enabling; when no mount
                // service is registered, enabling is allowed.
                if (PlatformServices.MountService?.TryGetUnavailableReason(out _) ?? false)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Fires property-change notifications for both AutoIntegrateEnabled and MountSummary so the
        /// view refreshes the toggle and the trailing summary in one batch.
        /// </summary>
        internal void NotifyAutoIntegrateChanged()
        {
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(AutoIntegrateEnabled)));
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(MountSummary)));
        }

        public bool? IsLanReachable => _site.IsLanReachable;

        public bool IsMounting => _site.IsMounting;

        /// <summary>
        /// Trailing "mounted / total" counter under the site toggle. Mounted = drives whose
        /// PersistedEnabled flag is true; total = all non-empty Id drives.
        /// Empty string when the toggle is off, when no items, or when every id is empty.
        /// </summary>
        public string MountSummary
        {
            get
            {
                if (!AutoIntegrateEnabled)
                {
                    return string.Empty;
                }

                var mounted = 0;
                var total = 0;
                foreach (var m in _site.AllDriveEntries())
                {
                    // Null entries and entries with a null or empty Id count toward neither the
                    // mounted nor the total figure.
                    if (m?.Id is null or "") continue;
                    total++;
                    if (m.PersistedEnabled) mounted++;
                }
                if (total == 0)
                {
                    return string.Empty;
                }
                // Example: 2 enabled out of 5 valid entries gives "2/5"; the invariant culture
                // keeps the digits the same across locales.
                return string.Format(CultureInfo.InvariantCulture, "{0}/{1}", mounted, total);
            }
        }

        /// <summary>
        /// Fires both the reachability and the health-derived values so a UI subscriber sees both
        /// changes in one batch.
        /// </summary>
        internal void NotifyLanReachabilityChanged()
        {
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsLanReachable)));
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(HealthState)));
        }

        internal void NotifyMountingChanged()
        {
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsMounting)));
        }
    }
}
