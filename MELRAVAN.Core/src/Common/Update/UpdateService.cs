/*
 * Checks a remote firmware service for a newer published build and returns up to date, available
 * (with version and download link) or failed. A policy gate runs first. Automatic checks then run
 * at most once per process through a static flag, while manual checks always proceed. The lookup
 * is retried once when it yields null, versions are compared as System.Version, and only automatic
 * checks raise the update notification.
 */
using System;
using System.Threading.Tasks;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Json;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.Setting;
using MELRAVAN.Common.Utils;

namespace MELRAVAN.Common.Update
{
    /// <summary>
    /// "Is there a newer build published?" check. The automatic check runs at most once per
    /// process: the first automatic caller claims <see cref="_autoCheckedThisLaunch"/>; later
    /// automatic callers return <see cref="UpdateCheckResult.UpToDate"/> without touching the network.
    /// </summary>
    public sealed class UpdateService : IUpdateService
    {
        /// <summary>
        /// Static, so every instance shares it, and it is never reset during the process.
        /// </summary>
        private static bool _autoCheckedThisLaunch;

        public async Task<UpdateCheckResult> CheckAsync(bool isAuto)
        {
            bool mdmAllowsCheck = UpdateHelper.IsCheckUpdateAllowed(
                Config.IsEnforced(ConfigOptions.CheckUpdate),
                PlatformServices.AppConfig?.AutoCheckUpdate ?? false);
            // A blocked check reports up to date rather than failed, so callers show no update.
            if (!mdmAllowsCheck)
            {
                Logger.Debug("[UPDATE] check blocked by MDM enforcement", Logger.Tag.DEFAULT);
                return UpdateCheckResult.UpToDate();
            }

            if (isAuto)
            {
                if (_autoCheckedThisLaunch)
                {
                    Logger.Debug("[UPDATE] auto check already ran this launch; skipping", Logger.Tag.DEFAULT);
                    return UpdateCheckResult.UpToDate();
                }

                // Set before the network call, so a failed automatic check still uses up the
                // launch's one attempt.
                _autoCheckedThisLaunch = true;
            }

            // With no global context, the channel falls back to value 0 of ChannelEnv.
            ChannelEnv channel = (ChannelEnv)((int?)PlatformServices.GlobalContext?.GetChannelEnv() ?? 0);

            // FetchDownloadLink reads the record's data-link, which for Linux is a .deb.
            FirmwareLatestResponse info = await UIDHttp.CheckLatestVersion("linux", channel, "brariria-endpoint-desktop-app-deb");
            // Null means no response. One immediate retry follows, and if that also yields null
            // the result is Failed.
            if (info == null)
            {
                Logger.Info("[UPDATE] firmware check got no response (timeout / transport); retrying on a fresh connection", Logger.Tag.DEFAULT);
                info = await UIDHttp.CheckLatestVersion("linux", channel, "brariria-endpoint-desktop-app-deb");
            }

            if (info == null)
            {
                Logger.Warn("[UPDATE] firmware check returned no usable result after retry", Logger.Tag.DEFAULT);
                return UpdateCheckResult.Failed();
            }

            // A response without a valid record counts as up to date, not failed.
            if (!info.IsValid())
            {
                Logger.Info("[UPDATE] firmware API returned no record; treating as up to date", Logger.Tag.DEFAULT);
                return UpdateCheckResult.UpToDate();
            }

            string latestRaw = info.FetchVersion();
            if (!IsNewerAvailable(FileHelper.GetVersion(), latestRaw))
            {
                Logger.Info($"[UPDATE] up to date (current={FileHelper.GetVersion()}, latest={latestRaw})", Logger.Tag.DEFAULT);
                return UpdateCheckResult.UpToDate(latestRaw);
            }

            Logger.Info("[UPDATE] update available: " + latestRaw, Logger.Tag.DEFAULT);

            if (isAuto)
            {
                PlatformServices.Notifications?.ShowUpdateAvailable(latestRaw);
            }

            string link = info.FetchDownloadLink();
            // A missing link is replaced by a fixed download page, so an Available result always
            // carries a link.
            if (string.IsNullOrEmpty(link))
            {
                Logger.Warn("[UPDATE] firmware record has no data link; using download portal fallback", Logger.Tag.DEFAULT);
                link = "https://download.example/?app=DESKTOP-IDENTITY-STANDARD-LINUX";
            }

            Logger.Info("[UPDATE] download link resolved: " + link, Logger.Tag.DEFAULT);
            return UpdateCheckResult.Available(latestRaw, link);
        }

        internal static bool IsNewerAvailable(Version current, string latestRaw)
        {
            if (current == null || string.IsNullOrWhiteSpace(latestRaw))
            {
                return false;
            }

            if (!Version.TryParse(latestRaw, out Version latest))
            {
                return false;
            }

            return latest > current;
        }
    }
}
