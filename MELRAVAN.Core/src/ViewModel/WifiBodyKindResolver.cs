namespace MELRAVAN.ViewModel
{
    /// <summary>
    /// Decides which body the Wi-Fi settings tab shows: the normal list body,
    /// or a persistent guidance state when the backend dependency is missing.
    /// </summary>
    internal static class WifiBodyKindResolver
    {
        /// <summary>
        /// Returns <see cref="WifiBodyKind.DependencyMissing"/> only when a resource
        /// snapshot is present and the dependency is missing; otherwise Normal.
        /// </summary>
        public static WifiBodyKind Compute(bool hasResource, bool dependencyMissing)
        {
            // Without a resource snapshot the missing-dependency guidance is never shown, even
            // when the dependency is missing.
            return hasResource && dependencyMissing
                ? WifiBodyKind.DependencyMissing
                : WifiBodyKind.Normal;
        }

        /// <summary>
        /// The backend dependency (nmcli) counts as missing only when nothing is
        /// managed-connected.
        /// </summary>
        public static bool IsBackendDependencyMissing(bool nmcliMissing, bool managedConnected)
        {
            // An active managed connection shows the backend is working, so a missing nmcli does
            // not trigger the guidance then.
            return nmcliMissing && !managedConnected;
        }
    }
}
