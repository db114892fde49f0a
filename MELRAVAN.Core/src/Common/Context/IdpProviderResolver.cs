/*
 * Merges identity-provider values: Resolve treats an incoming None as no new information and keeps
 * the existing value, and ShouldBackfill is true only when all four conditions hold.
 */
using MELRAVAN.Common.Json;

namespace MELRAVAN.Common.Context;

internal static class IdpProviderResolver
{
    internal static DirectoryType Resolve(DirectoryType existing, DirectoryType incoming)
    {
        if (incoming == DirectoryType.None)
            return existing;
        return incoming;
    }

    internal static bool ShouldBackfill(bool isOrg, DirectoryType persisted, bool hasOrgDomain, bool alreadyAttempted)
    {
        return isOrg &&
               persisted == DirectoryType.None &&
               hasOrgDomain &&
               !alreadyAttempted;
    }
}
