#nullable enable

namespace MELRAVAN.Common.Setting
{
    using System.Collections.Generic;
    using System.Linq;
    using Identity.Net.Security;
    using MELRAVAN.Common.Context;

    /// <summary>
    /// Removes cached workspaces violating MDM <c>OrgDomain</c> enforcement after the credentials are imported.
    /// </summary>
    internal static class StartupEnforcementFilter
    {
        /// <summary>
        /// Shared static state with no locking; it holds the result of the latest run until it is
        /// consumed.
        /// </summary>
        private static List<string>? _pendingRemovedNames;

        /// <summary>
        /// Returns the workspace names removed by the most-recent gated startup eval and clears the cache.
        /// Empty list when nothing was removed or no eval has run.
        /// </summary>
        public static List<string> ConsumePendingRemovedNames()
        {
            // Reading clears the list, so a second call returns an empty list.
            List<string> result = _pendingRemovedNames ?? new List<string>();
            _pendingRemovedNames = null;
            return result;
        }

        /// <summary>
        /// Walks the in-memory <c>ContextDict</c>, removing any site whose cached org domain does not match
        /// the MDM-enforced value. No-op before the import completes.
        /// </summary>
        public static List<string> ApplyAndReturnRemovedNames()
        {
            // Before the import the dictionary isn't filled yet, so running early would miss
            // cached sites.
            if (!GlobalContext.Instance.IsImported)
                return new List<string>();

            // A snapshot is taken first so removals don't change the dictionary while it is being
            // enumerated.
            var snapshots = GlobalContext.Instance.ContextDict
                .Select(kv => (
                    SiteId: kv.Key,
                    OrgDomain: PickCachedOrgDomain(kv.Value),
                    Name: PickDisplayName(kv.Value, kv.Key)))
                .ToList();
            bool isEnforced = Config.IsEnforced(ConfigOptions.OrgDomain);
            string? rawEnforced = Config.Get(ConfigOptions.OrgDomain);

            List<string> idsToRemove = SelectIdsToRemove(snapshots, isEnforced, rawEnforced);

            // Display label for the removed sites.
            // Resolution chain: cached DataContext.GlobalCred.WorkspaceName → cached IdpInfo.OrgName → siteId.
            var nameById = snapshots.ToDictionary(s => s.SiteId, s => s.Name);
            var removedNames = new List<string>();
            foreach (string id in idsToRemove)
            {
                // The site may already have been removed since the snapshot was taken.
                if (!GlobalContext.Instance.ContextDict.ContainsKey(id))
                    continue;
                string displayName = nameById[id];
                try
                {
                    // The credential is removed before the cache entry. A failure on one site is
                    // logged and the loop moves on, and that site is not reported as removed.
                    GlobalContext.Instance.RemoveCredential(id, true);
                    CredentialCache.RemoveSite(id);
                    removedNames.Add(displayName);
                }
                catch (System.Exception ex)
                {
                    Logger.Error("[ORG-ENFORCE] remove failed site=" + Desensitizer.GetDesenValue(id, true) + ": ", ex, "[CREDENTIAL]");
                }
            }

            // Null is stored instead of an empty list; ConsumePendingRemovedNames returns an empty
            // list either way.
            _pendingRemovedNames = removedNames.Count > 0 ? removedNames : null;

            return removedNames;
        }

        /// <summary>
        /// Pure selection logic — no GlobalContext / Config reads. Returns the ids of sites whose check
        /// is neither Match nor NotEnforced.
        /// </summary>
        internal static List<string> SelectIdsToRemove(
            IEnumerable<(string SiteId, string? OrgDomain, string? Name)> sites,
            bool isEnforced,
            string? rawEnforced)
        {
            var removed = new List<string>();
            foreach (var s in sites)
            {
                var result = OrgDomainEnforcement.CheckStartupOrgDomainCore(s.OrgDomain, isEnforced, rawEnforced, s.SiteId, s.Name);
                // CandidateUnknown removes the site too, so a cached site with no org domain is
                // dropped while enforcement is on.
                if (result == OrgDomainEnforcement.Result.Match || result == OrgDomainEnforcement.Result.NotEnforced)
                    continue;
                removed.Add(s.SiteId);
            }
            return removed;
        }

        private static string? PickCachedOrgDomain(DataContext ctx)
        {
            // Same priority as the pre-save check: IdP domain first, then the invite domain.
            string? idp = ctx?.InviteData?.IdpInfo?.OrgDomain;
            if (!string.IsNullOrWhiteSpace(idp)) return idp;
            return ctx?.InviteData?.OrgDomain;
        }

        private static string PickDisplayName(DataContext ctx, string siteId)
        {
            string workspaceName = ctx?.GlobalCred?.WorkspaceName ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(workspaceName)) return workspaceName;
            string orgName = ctx?.InviteData?.IdpInfo?.OrgName ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(orgName)) return orgName;
            return siteId;
        }
    }
}
