using System;
using System.IO;

namespace MELRAVAN.Common.Platform
{
    // Centralized path assembly for BrariRia Identity Standard's on-disk
    // locations.
    public static class WindowsPaths
    {
        // Set to a local, fully-qualified path to redirect the data root.
        // Absent/invalid -> default.
        public const string DataHomeOverrideEnvVar = "MELRAVAN_DATA_HOME";

        // Root for all of the app-managed data. DEFAULT: %LOCALAPPDATA%/BrariRia/
        // BrariRia Identity Standard. OVERRIDE (MELRAVAN_DATA_HOME set to a valid local
        // path): that path instead.
        public static string AppDataHome => ResolveOverrideRoot() ?? DefaultAppDataHome();

        /// <summary>
        /// Used whenever the override variable is unset or rejected.
        /// </summary>
        private static string DefaultAppDataHome()
            => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrariRia",
                "BrariRia Identity Standard");

        // LOCAL-ABSOLUTE only: UNC (\\server\...) and relative paths fall back to the
        // default.
        internal static string ResolveOverrideRoot()
        {
            var raw = Environment.GetEnvironmentVariable(DataHomeOverrideEnvVar);
            if (string.IsNullOrWhiteSpace(raw)) return null;

            try
            {
                // Checked before GetFullPath, which would otherwise resolve a relative value
                // against the working directory.
                if (!Path.IsPathFullyQualified(raw)) return null; // relative -> invalid
                var full = Path.GetFullPath(raw);                 // normalize
                // Checked after normalising, so UNC forms are rejected once GetFullPath has
                // resolved them.
                if (full.StartsWith(@"\\", StringComparison.Ordinal)) return null; // UNC -> invalid
                // Any exception from the path APIs also yields null, which selects the default
                // root.
                return full;
            }
            catch (Exception) { return null; }
        }

        // Startup helper: an active override (or an invalid one) leaves a visible trace in the log.
        public static void WarnIfOverrideActive()
        {
            var raw = Environment.GetEnvironmentVariable(DataHomeOverrideEnvVar);
            if (string.IsNullOrWhiteSpace(raw)) return;

            // Reaching this line means the variable is set, so null from here means it was set but
            // invalid.
            var root = ResolveOverrideRoot();
            if (root != null)
                Logger.Warn($"MELRAVAN_DATA_HOME active: data root redirected to '{root}' (not the default %LOCALAPPDATA% store)", "[SYSTEM]");
            else
                Logger.Warn($"MELRAVAN_DATA_HOME is set but invalid (must be a local, fully-qualified path); ignoring and using the default data root", "[SYSTEM]");
        }

        // App log dir.
        public static string AppLogPath => Path.Combine(AppDataHome, "Log");
    }
}
