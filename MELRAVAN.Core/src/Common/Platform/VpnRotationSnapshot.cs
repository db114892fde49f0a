namespace MELRAVAN.Common.Platform
{
    // Site state captured before a credential rotation overwrites it.
    public sealed class VpnRotationSnapshot
    {
        /// <summary>
        /// Init-only, so a snapshot cannot be changed once taken.
        /// </summary>
        public bool HasVpnAccess { get; init; }
        public bool MfaEnforced { get; init; }
        public bool IsNonIdpImport { get; init; }
    }
}
