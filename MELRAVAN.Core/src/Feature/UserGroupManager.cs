/*
 * Decides whether a user is in any of a resource's groups, first by a direct match of group ids
 * and then through the UpIds of each of the user's groups as found in the full group list; only
 * that one level of UpIds is checked, and the second overload lets a flag skip the check and
 * answer true.
 */
using MELRAVAN.Common;
using MELRAVAN.Common.Json.Credential;

namespace MELRAVAN.Feature
{
    internal static class UserGroupManager
    {
        public static  bool IsUserUnderResourceGroup(List<string> userGroups, List<string> resourceGroups, List<UserGroupInfo> allGroups)
        {
            try
            {
                if (userGroups == null || userGroups.Count == 0) return false;
                if (resourceGroups == null || resourceGroups.Count == 0) return false;

                if (userGroups.Intersect(resourceGroups).Any()) return true;
                if (allGroups == null || allGroups.Count == 0) return false;

                foreach (var group in userGroups)
                {
                    // Entries with a null Id never match, and a user group missing from allGroups
                    // is simply passed over.
                    var res = allGroups.Find(g => g?.Id?.Equals(group) ?? false);
                    if (res?.UpIds == null || res.UpIds.Count == 0) continue;
                    if (res.UpIds.Intersect(resourceGroups).Any()) return true;
                }

                return false;
            }
            catch (Exception e)
            {
                Logger.Error("check if user under resource group error: ", e, Logger.Tag.CRED);
                return false;
            }
        }

        public static bool IsUserUnderResourceGroup(bool isByUser, List<string> userGroups, List<string> resourceGroups, List<UserGroupInfo> allGroups)
        {
            if (isByUser)
                return true;

            return IsUserUnderResourceGroup(userGroups, resourceGroups, allGroups);
        }
    }
}
