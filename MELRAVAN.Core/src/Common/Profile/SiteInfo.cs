/*
 * Holds one site's display state for data binding and raises change notifications through the
 * BaseCommand SetProperty helpers. SiteIcon, OrgIconUrl and IsSessionExpired have no storage of
 * their own, so they are re-notified when the fields they read change. IdpProvider and UserName
 * are looked up on every read from the global platform context by ConsoleId, which also defines
 * identity for equality and hashing.
 */
using Identity.Net.Mvvm;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.Credential;
using MELRAVAN.Common.Json;

namespace MELRAVAN.Common.Profile
{
    class SiteInfo : BaseCommand
    {
        public string ConsoleId { get; set; }

        private string _siteIconStr;
        public string SiteIconStr { 
            get {
                return _siteIconStr;
            }
            set {
                // Dependent names are raised only when SetProperty reports a change, so assigning
                // the same icon string again raises nothing for SiteIcon or OrgIconUrl.
                if (SetProperty(ref _siteIconStr, value)) {
                    SetProperty(nameof(SiteIcon));
                    SetProperty(nameof(OrgIconUrl));
                }
            }
        }

        public string SiteIcon { get { return SiteIconStr; } }

        private string _siteName;
        public string SiteName {
            get {
                return _siteName;
            }
            set {
                SetProperty(ref _siteName, value);
            }
        }

        private bool _credAvailable = true;
        public bool CredAvailable {
            get {
                return _credAvailable;
            }
            set {
                SetProperty(ref _credAvailable, value);
            }
        }

        private bool _isCredentialV3 = false;
        public bool IsCredentialV3 {
            get {
                return _isCredentialV3;
            }
            set {
                SetProperty(ref _isCredentialV3, value);
            }
        }

        /// <summary>
        /// Returns null unless IsCredentialV3 is set; otherwise it returns the same string as
        /// SiteIconStr.
        /// </summary>
        public string OrgIconUrl {
            get {
                if (!IsCredentialV3) {
                    return null;
                }
                return SiteIconStr;
            }
        }

        /// <summary>
        /// The IsCredentialV3 setter raises only its own name, so this call is the way to announce
        /// that OrgIconUrl changed after that flag flips.
        /// </summary>
        internal void RaiseOrgIconUrlChanged() {
            SetProperty(nameof(OrgIconUrl));
        }

        public override bool Equals(object obj) {
            // Only ConsoleId is compared. A non-SiteInfo argument compares as null, so it equals a
            // SiteInfo whose ConsoleId is null.
            return ConsoleId == (obj as SiteInfo)?.ConsoleId;
        }

        public override int GetHashCode() {
            // Kept consistent with Equals by hashing ConsoleId alone, which must be non-null here.
            return ConsoleId.GetHashCode();
        }

        public DirectoryType IdpProvider { 
            // Falls back to DirectoryType.None when no global context is set.
            get { return PlatformServices.GlobalContext?.GetIdpProvider(ConsoleId) ?? DirectoryType.None;  }
        }

        private SiteExpiryStatus _expiryStatus;
        public SiteExpiryStatus ExpiryStatus { 
            get { return _expiryStatus; }
            set { 
                if (SetProperty(ref _expiryStatus, value)) {
                    // IsSessionExpired is true only for SiteExpiryStatus.Expired.
                    SetProperty(nameof(IsSessionExpired));
                }
            }
        }

        public bool IsSessionExpired { 
            get {
                return _expiryStatus == SiteExpiryStatus.Expired;
            }
        }

        /// <summary>
        /// Is null when no global context is set.
        /// </summary>
        public string UserName { get { return PlatformServices.GlobalContext?.GetUserName(ConsoleId); } }

        private RowConnectionState _badgeState;
        public RowConnectionState BadgeState {
            get { return _badgeState; }
            internal set { SetProperty(ref _badgeState, value); }
        }
    }
}
