namespace MELRAVAN.Common.Update
{
    /// <summary>
    /// Outcome of an "is there a newer build published?" check. Carries the resolved
    /// <see cref="Status"/> plus the version / download URL when available.
    /// </summary>
    public sealed class UpdateCheckResult
    {
        public UpdateStatus Status { get; }
        public string LatestVersion { get; }
        public string DownloadUrl { get; }

        /// <summary>
        /// Private so results come only from the three factories, each fixing which fields may be
        /// set.
        /// </summary>
        private UpdateCheckResult(UpdateStatus status, string latestVersion, string downloadUrl)
        {
            Status = status;
            LatestVersion = latestVersion;
            DownloadUrl = downloadUrl;
        }

        public static UpdateCheckResult UpToDate(string latestVersion = null)
        {
            // Also used when a check is blocked or skipped, so UpToDate does not prove the network
            // was queried.
            return new UpdateCheckResult(UpdateStatus.UpToDate, latestVersion, null);
        }

        public static UpdateCheckResult Available(string latestVersion, string downloadUrl)
        {
            return new UpdateCheckResult(UpdateStatus.UpdateAvailable, latestVersion, downloadUrl);
        }

        /// <summary>
        /// Version and link are always null on failure.
        /// </summary>
        public static UpdateCheckResult Failed()
        {
            return new UpdateCheckResult(UpdateStatus.Failed, null, null);
        }
    }
}
