/*
 * Tracks one banner kind per site id and raises CurrentKindChanged when the kind for the selected
 * site changes. Handlers map VPN session outcomes to kinds through SetKind, which drops repeats
 * and removes entries set back to Empty. Unreachable reports only take over an Empty or
 * already-unreachable site, so a credential error banner stays visible.
 */
using System;
using System.Collections.Generic;

namespace MELRAVAN.Feature.VpnSession
{
    /// <summary>
    /// Owner of per-site VPN inline banner state.
    /// Subscribers are notified when the kind of the current site changes.
    /// </summary>
    internal sealed class VpnSubPanelStore
    {
        /// <summary>
        /// An absent key means Empty; SetKind removes a key rather than storing Empty, so the
        /// dictionary holds only active banners.
        /// </summary>
        private readonly Dictionary<string, VpnSubPanelKind> _entries =
            new Dictionary<string, VpnSubPanelKind>(StringComparer.Ordinal);

        private string _currentSiteId;

        public event Action CurrentKindChanged;

        public VpnSubPanelKind CurrentKind => GetKind(_currentSiteId);

        public void SetCurrentSite(string siteId)
        {
            if (string.Equals(siteId, _currentSiteId, StringComparison.Ordinal)) return;
            // Kinds are compared before and after the switch, so moving between two sites with the
            // same kind raises no event.
            var prev = CurrentKind;
            _currentSiteId = siteId;
            if (prev != CurrentKind) CurrentKindChanged?.Invoke();
        }

        public void OnExpiring(string siteId, long expireAt) => SetKind(siteId, VpnSubPanelKind.ExpiringSoon);

        public void OnExpired(string siteId) => SetKind(siteId, VpnSubPanelKind.ExpiredNeedsReauth);

        public void OnEnsureFailed(string siteId) => SetKind(siteId, VpnSubPanelKind.NetworkError);

        public void OnSsoFailed(string siteId, bool isRenew)
            => SetKind(siteId, isRenew ? VpnSubPanelKind.RenewFailed : VpnSubPanelKind.SignInFailed);

        public void OnUpdated(string siteId) => SetKind(siteId, VpnSubPanelKind.Empty);

        public void OnCleared(string siteId) => SetKind(siteId, VpnSubPanelKind.Empty);

        /// <summary>
        /// Health probe ended — site unreachable regardless of credential truth.
        /// Upgrades only Empty; every other kind is preserved.
        /// </summary>
        public void OnHealthProbeGaveUp(string siteId) => RaiseSiteUnreachable(siteId);

        /// <summary>
        /// Endpoint unavailable. Same kind as probe-gave-up; idempotent on the
        /// same target.
        /// </summary>
        public void OnEndpointUnavailable(string siteId) => RaiseSiteUnreachable(siteId);

        private void RaiseSiteUnreachable(string siteId)
        {
            if (string.IsNullOrEmpty(siteId)) return;
            var existing = GetKind(siteId);
            // Example: a site showing RenewFailed keeps it when the probe gives up, while a site
            // with no entry becomes SiteUnreachable. Reapplying SiteUnreachable hits the same-kind
            // check in SetKind and fires nothing.
            if (existing == VpnSubPanelKind.Empty ||
                existing == VpnSubPanelKind.SiteUnreachable)
            {
                SetKind(siteId, VpnSubPanelKind.SiteUnreachable);
            }
        }

        public void ClearSiteUnreachable(string siteId)
        {
            if (string.IsNullOrEmpty(siteId)) return;
            // Only the unreachable kind is cleared, so an error banner set since then is not
            // wiped.
            if (GetKind(siteId) == VpnSubPanelKind.SiteUnreachable)
            {
                SetKind(siteId, VpnSubPanelKind.Empty);
            }
        }

        private VpnSubPanelKind GetKind(string siteId)
        {
            if (string.IsNullOrEmpty(siteId)) return VpnSubPanelKind.Empty;
            return _entries.TryGetValue(siteId, out var kind) ? kind : VpnSubPanelKind.Empty;
        }

        private void SetKind(string siteId, VpnSubPanelKind kind)
        {
            if (string.IsNullOrEmpty(siteId)) return;

            if (kind == VpnSubPanelKind.Empty)
            {
                // Nothing removed means the kind was already Empty, so no event is raised.
                if (!_entries.Remove(siteId)) return;
            }
            else
            {
                if (_entries.TryGetValue(siteId, out var existing) && existing == kind) return;
                _entries[siteId] = kind;
            }

            // Changes to other sites update the dictionary silently; the new kind surfaces when
            // SetCurrentSite selects that site.
            if (string.Equals(siteId, _currentSiteId, StringComparison.Ordinal))
            {
                CurrentKindChanged?.Invoke();
            }
        }
    }
}
