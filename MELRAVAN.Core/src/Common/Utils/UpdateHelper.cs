using System;
using System.Collections.Generic;
using System.IO;
using MELRAVAN.Common.Utils;
using Identity.Net.Time;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.Setting;

namespace MELRAVAN.Common.Utils
{
    class UpdateHelper
    {
        private static long _lastCheckUpdateTime;
        public static void AutoCheckUpdate(object sender, EventArgs e)
        {
            if (PlatformServices.AppConfig?.AutoCheckUpdate != true)
            {
                return;
            }
            var timestamp = TimeHelper.GetTimestampSec();
            // At most one automatic check per 24 hours (86400 seconds). The timestamp is held only
            // in memory, so a restart allows a check right away.
            if (timestamp - _lastCheckUpdateTime < Constants.CHECK_UPDATE_INTERVAL)
            {
                return;
            }
            _lastCheckUpdateTime = timestamp;
            CheckUpdate(true);
        }

        internal static bool IsCheckUpdateAllowed(bool isEnforced, bool isCheckUpdateEnabled)
        {
            // When the option is not enforced, manual checks are always allowed; when it is
            // enforced, the enforced value decides.
            return !isEnforced || isCheckUpdateEnabled;
        }

        public static void CheckUpdate(bool isAuto = false)
        {
            // The AppConfig value is used here, not Config.Get, so this relies on AppConfig
            // mirroring the enforced value.
            if (!IsCheckUpdateAllowed(Config.IsEnforced(ConfigOptions.CheckUpdate), PlatformServices.AppConfig?.AutoCheckUpdate ?? false))
            {
                Logger.Debug("[UPDATE] Update check blocked by MDM enforcement");
                return;
            }

            string? updaterPath = GetUpdaterPath();
            if (updaterPath == null)
                return;

            string ustArgs = BuildUpdateArguments(isAuto);
            Processor.Start(updaterPath, ustArgs);
        }

        private static string BuildUpdateArguments(bool isAuto)
        {
            // Pass this client's channel and cloud env to the updater explicitly.
            var args = new List<string>();
            if (isAuto)
            {
                args.Add("--only-available");
            }
            // A missing context maps to enum value 0.
            ChannelEnv channelEnv = (ChannelEnv)(PlatformServices.GlobalContext?.GetChannelEnv() ?? 0);
            if (channelEnv != ChannelEnv.Release)
            {
                args.Add($"--channel={channelEnv}");
            }
            CloudEnv cloudEnv = FileHelper.GetCloudEnv();
            if (cloudEnv != CloudEnv.prd)   // omit (keep updater default) for Prod
            {
                args.Add($"--cloud={cloudEnv}");
            }
            // Space-joined with no quoting; the values come from enum names, which contain no
            // spaces. The result may be empty.
            return string.Join(" ", args);
        }

        /// <summary>
        /// Returns the deployed <c>IdentityUpdater.exe</c> path under the install dir, or null when the
        /// install path is unknown or the updater is missing — the caller then skips the update check.
        /// </summary>
        private static string? GetUpdaterPath()
        {
            string? installPath = PlatformServices.AppConfig?.InstallationPath;
            if (string.IsNullOrEmpty(installPath))
            {
                Logger.Warn("[UPDATE] Installation path unknown - skipping update check");
                return null;
            }

            string? updaterPath = ResolveUpdaterPath(installPath, File.Exists);
            if (updaterPath == null)
                Logger.Warn("[UPDATE] IdentityUpdater.exe is not installed next to the app - skipping update check");
            return updaterPath;
        }

        /// <summary>
        /// Pure install-dir layout resolution. Returns the updater path only when it exists; null on a
        /// missing install dir or a partial install.
        /// </summary>
        internal static string? ResolveUpdaterPath(string? installPath, Func<string, bool> fileExists)
        {
            if (string.IsNullOrEmpty(installPath))
                return null;
            // The updater must sit directly in the install directory.
            string updaterPath = Path.Combine(installPath, "IdentityUpdater.exe");
            if (!fileExists(updaterPath))
                return null;
            return updaterPath;
        }
    }
}
