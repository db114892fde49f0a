using System;
using System.Collections.Generic;
using System.Linq;

namespace MELRAVAN.Common.Context
{
  using MELRAVAN.Common.Json.Credential;

  /// <summary>
  /// Restores and stages the per-workspace VPN-site choice kept in NormalData.SelectedVpnSiteByWorkspace.
  /// Both directions are keyed by the workspace id and match sites by site id.
  /// </summary>
  internal static class VpnSiteSelection
  {
    /// <summary>
    /// The persisted per-workspace pick, resolved back to a live record. Returns null when there is no persisted
    /// site, or the persisted site is absent from <paramref name="available"/>.
    /// </summary>
    internal static VpnGlobalInfoV3 ResolvePersisted(NormalData data, string workspaceId, IReadOnlyList<VpnGlobalInfo> available)
    {
      if (data == null) return null;
      if (string.IsNullOrEmpty(workspaceId)) return null;
      if (available == null) return null;
      // The lookup is by exact workspace id. A site id stored as empty counts as no choice.
      if (!data.SelectedVpnSiteByWorkspace.TryGetValue(workspaceId, out string persistedSiteId)) return null;
      if (string.IsNullOrEmpty(persistedSiteId)) return null;

      // Only V3 records carry a SiteId. Plain VpnGlobalInfo entries can never match, and the first
      // match by ordinal comparison wins.
      return available.FirstOrDefault(i => i is VpnGlobalInfoV3 v3 && string.Equals(v3.SiteId, persistedSiteId, StringComparison.Ordinal)) as VpnGlobalInfoV3;
    }

    /// <summary>
    /// Stages the pick by workspace. Returns true only when it actually changed, so an unchanged selection
    /// causes no write.
    /// </summary>
    internal static bool TryStage(NormalData data, string workspaceId, string vpnSiteId)
    {
      if (data == null) return false;
      if (string.IsNullOrEmpty(workspaceId)) return false;
      // An empty site id is refused, so this path can never clear a stored choice.
      if (string.IsNullOrEmpty(vpnSiteId)) return false;

      if (data.SelectedVpnSiteByWorkspace.TryGetValue(workspaceId, out string previous))
      {
        // The comparison is ordinal and case-sensitive, so the same site id with different casing
        // counts as a change and is saved.
        if (string.Equals(previous, vpnSiteId, StringComparison.Ordinal))
        {
          return false;
        }
      }

      data.SelectedVpnSiteByWorkspace[workspaceId] = vpnSiteId;
      return true;
    }
  }
}
