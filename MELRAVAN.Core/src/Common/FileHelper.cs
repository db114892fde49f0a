/*
 * Resolves the per-user and install-relative directories the app writes to. It keeps small feature
 * switches as empty marker files in the per-user data root, and an option is on exactly while its
 * file exists. Path getters ask the registered path provider first and otherwise fall back to XDG
 * paths on Linux or Windows paths elsewhere. It also prepares log files so other processes can
 * read them, prunes rotated log backups down to a fixed count, and reports fixed version and
 * product strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Json;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.Common
{
    public class FileHelper
    {
        /// <summary>
        /// Number of newest rotated backups that PruneRotatedAgentLogs leaves in place.
        /// </summary>
        internal const int AgentLogBackupsKept = 3;

        /// <summary>
        /// Memo for GetVersion, null until its first call.
        /// </summary>
        private static Version _Version = null;

        /// <summary>
        /// The current user's roaming application-data directory.
        /// </summary>
        private static string GetLegacyAppDataPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }

        public static string GetLegacyStandardAppDataPath()
        {
            // A fixed subfolder of the roaming directory that does not depend on the path provider
            // used by GetStandardAppDataPath.
            return System.IO.Path.Combine(GetLegacyAppDataPath(), "BrariRia Identity Standard");
        }

        /// <summary>
        /// Per-user standard app-data root. Delegates to the active
        /// <see cref="IPathProvider"/>, falling back to the platform default when none is set.
        /// </summary>
        public static string GetStandardAppDataPath()
        {
            IPathProvider provider = SafeGetPathProvider();
            if (provider != null)
            {
                return provider.StandardAppDataPath;
            }
            // No path provider registered yet: compute the platform default directly.
            return ComputeStandardAppDataPathFallback();
        }

        /// <summary>
        /// Per-user app-log root. Same routing as
        /// <see cref="GetStandardAppDataPath"/>.
        /// </summary>
        public static string GetAppDataLogPath()
        {
            IPathProvider provider = SafeGetPathProvider();
            if (provider != null)
            {
                return provider.AppDataLogPath;
            }
            return ComputeAppDataLogPathFallback();
        }

        private static IPathProvider SafeGetPathProvider()
        {
            try
            {
                // Only InvalidOperationException from the provider lookup becomes null, so the
                // OS-based fallback runs before a provider is registered. Any other exception
                // reaches the caller.
                return PlatformServices.PathProvider;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        private static string ComputeStandardAppDataPathFallback()
        {
            // Every OS other than Linux, macOS included, gets the Windows layout.
            if (OperatingSystem.IsLinux())
            {
                return XdgPaths.AppDataHome;
            }
            return WindowsPaths.AppDataHome;
        }

        private static string ComputeAppDataLogPathFallback()
        {
            if (OperatingSystem.IsLinux())
            {
                return XdgPaths.AppLogPath;
            }
            return WindowsPaths.AppLogPath;
        }

        // Log directory under the installation path; relative when the app config is not bound yet.
        public static String GetServiceLogPath()
        {
            // With no app config, Combine yields the bare "Log", which is resolved against the
            // process's current directory.
            return Path.Combine(PlatformServices.AppConfig?.InstallationPath ?? string.Empty, "Log");
        }

        /// <summary>
        /// Cache files live under the per-user data root.
        /// </summary>
        public static String GetCachePath()
        {
            // Only builds the path; nothing is created on disk.
            return System.IO.Path.Combine(GetStandardAppDataPath(), "data");
        }

        /// <summary>
        /// Cache directory for downloaded icons, sibling to <c>data/</c>.
        /// </summary>
        public static String GetIconsPath()
        {
            return System.IO.Path.Combine(GetStandardAppDataPath(), "icons");
        }

        public static Boolean IsDebugWiFiEapTypeExist()
        {
            // As with the other switches, only the marker's presence matters and its content is
            // never read.
            return File.Exists(System.IO.Path.Combine(GetStandardAppDataPath(), "ms_chap_v2.enable"));
        }

        public static String GetInstallSplitAgentDir()
        {
            return Path.Combine(PlatformServices.AppConfig?.InstallationPath ?? string.Empty, "utunnel");
        }

        public static String GetAppdataSplitAgentDir()
        {
            // Unlike the other getters, this one creates the directory, with any missing parents,
            // before returning it.
            string dir = System.IO.Path.Combine(GetStandardAppDataPath(), "utunnel");
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Pre-creates a log file so that it stays readable by other processes. An existing
        /// file that the current process cannot read is replaced. Best-effort: never throws.
        /// </summary>
        public static void EnsureUserReadableLogFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                // A bare file name has no directory part, so no directory is created and the file
                // lands in the current directory.
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                if (File.Exists(path))
                {
                    if (IsReadableByCurrentProcess(path)) return; // live file -- readable, leave as is
                    // Unreadable file: delete and recreate it below.
                    File.Delete(path);
                }
                // Dispose closes the new handle at once, so the log writer that opens the file
                // later is not blocked.
                File.Create(path).Dispose();
                if (OperatingSystem.IsLinux())
                {
                    // Let group and other processes read the log file.
                    File.SetUnixFileMode(path, UnixFileMode.OtherRead | UnixFileMode.GroupRead | UnixFileMode.UserWrite | UnixFileMode.UserRead);
                }
            }
            catch (Exception e)
            {
                // Every failure ends here as a warning, including an unreadable file that cannot
                // be deleted.
                Logger.Warn("pre-create user-readable log file " + path + " failed: " + e.Message, Logger.Tag.VPN);
            }
        }

        private static bool IsReadableByCurrentProcess(string path)
        {
            try
            {
                // Sharing ReadWrite lets the probe succeed while another process still has the
                // file open for writing.
                using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return true;
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Permission denial is the only case that counts as unreadable, and only then is
                // the file deleted and recreated.
                return false;
            }
            catch (IOException)
            {
                // Locked by another writer, but not a permission problem.
                return true;
            }
        }

        /// <summary>
        /// Deletes rotated backups of the given log (<stem>-yyyy-MM-ddTHH-mm-ss.fff.log),
        /// keeping the newest <see cref="AgentLogBackupsKept"/>. Only files of that exact
        /// shape next to the live log are touched, so other <stem>-*.log files survive.
        /// </summary>
        public static void PruneRotatedAgentLogs(string liveLogPath)
        {
            if (string.IsNullOrEmpty(liveLogPath))
            {
                return;
            }
            try
            {
                string dir = Path.GetDirectoryName(liveLogPath);
                // For "logs/agent.log" the stem is "agent", so only "agent-<stamp>.log" files in
                // "logs" are candidates.
                string stem = Path.GetFileNameWithoutExtension(liveLogPath);
                if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(stem) || !Directory.Exists(dir))
                {
                    return;
                }
                List<string> names = new List<string>();
                // Only the top level of the directory is listed. The names go to
                // SelectStaleAgentLogBackups, which never touches the disk.
                foreach (string path in Directory.EnumerateFiles(dir))
                {
                    string name = Path.GetFileName(path);
                    if (!string.IsNullOrEmpty(name))
                    {
                        names.Add(name);
                    }
                }
                foreach (string stale in SelectStaleAgentLogBackups(names, stem, AgentLogBackupsKept))
                {
                    string target = Path.Combine(dir, stale);
                    // Each deletion is attempted on its own, so one locked or protected backup
                    // does not stop the rest.
                    try
                    {
                        File.Delete(target);
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    {
                        Logger.Warn("prune rotated agent log " + stale + " failed: " + e.Message, Logger.Tag.VPN);
                    }
                }
            }
            catch (Exception e)
            {
                // Reached for failures outside single deletions, such as enumerating the
                // directory.
                Logger.Warn("prune rotated agent logs for " + Path.GetFileName(liveLogPath) + " failed: " + e.Message, Logger.Tag.VPN);
            }
        }

        /// <summary>
        /// Picks rotated backups ("&lt;stem&gt;-&lt;rotation-stamp&gt;.log") to delete, keeping
        /// the newest <paramref name="keep"/> by the fixed-width ISO stamp's lexicographic
        /// (= chronological) order. Exact-shape match only.
        /// </summary>
        internal static IReadOnlyList<string> SelectStaleAgentLogBackups(IEnumerable<string> fileNames, string stem, int keep)
        {
            List<string> removed = new List<string>();
            if (fileNames == null || string.IsNullOrEmpty(stem))
            {
                return removed;
            }
            // Regex.Escape makes characters like '.' in the stem literal. The anchors reject
            // "agent.log", "agent-old.log" and any extra text around the stamp.
            Regex pattern = new Regex(
                "^" + Regex.Escape(stem) + @"-[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}-[0-9]{2}-[0-9]{2}\.[0-9]{3}\.log$",
                RegexOptions.CultureInvariant);
            foreach (string name in fileNames)
            {
                if (!string.IsNullOrEmpty(name) && pattern.IsMatch(name))
                {
                    removed.Add(name);
                }
            }
            // An ordinal sort followed by a reverse puts the newest first, because the stamp's
            // fixed-width digits order the same way as time.
            removed.Sort(StringComparer.Ordinal);
            removed.Reverse();
            // A negative keep counts as zero. For example, five matches with keep 3 are sorted
            // newest first, RemoveRange drops the first three, and the two oldest are returned for
            // deletion. Three matches return an empty list.
            int first = Math.Max(keep, 0);
            // Empty when not over the kept count.
            if (removed.Count <= first)
            {
                removed.Clear();
                return removed;
            }
            removed.RemoveRange(0, first);
            return removed;
        }

        public static Version GetVersion()
        {
            if (_Version != null)
            {
                return _Version;
            }

            // Cached after the first call. The literals are duplicated in GetVersionString, so a
            // version change must update both methods.
            _Version = Version.Parse(OperatingSystem.IsLinux() ? "1.1.7.28" : "4.0.0.298");

            return _Version;
        }

        /// <summary>
        /// Current app version string for the running platform.
        /// </summary>
        public static String GetVersionString()
        {
            // Returns the raw literal, exactly the text that GetVersion parses.
            return OperatingSystem.IsLinux() ? "1.1.7.28" : "4.0.0.298";
        }

        public static String GetProductName()
        {
            return "BrariRia Endpoint";
        }

        public static void DeleteFile(String filePath)
        {
            try
            {
                // A missing file is a no-op and any exception is swallowed, so callers cannot tell
                // whether the file is gone.
                if (!File.Exists(filePath))
                {
                    return;
                }
                File.Delete(filePath);
            }
            catch (Exception e)
            {
            }
        }

        public static Boolean IsLogEnable()
        {
            // The same marker that EnableLog toggles and that Logger checks before each Debug
            // write.
            return File.Exists(System.IO.Path.Combine(GetStandardAppDataPath(), "dLog.enable"));
        }

        public static void EnableLog(Boolean enable)
        {
            EnableOption(enable, "dLog.enable");
        }

        private static Boolean IsOptionEnable(string fileName)
        {
            return File.Exists(System.IO.Path.Combine(GetStandardAppDataPath(), fileName));
        }

        /// <summary>
        /// Idempotent toggle: enabling an enabled option or disabling a disabled one does nothing.
        /// Nothing here creates the data root, so creating a marker throws if that directory does
        /// not exist.
        /// </summary>
        private static void EnableOption(Boolean enable, string fileName)
        {
            if (enable)
            {
                if (IsOptionEnable(fileName))
                {
                    return;
                }
                // Close releases the handle right away so later checks and deletes of the marker
                // are not blocked.
                System.IO.File.Create(System.IO.Path.Combine(GetStandardAppDataPath(), fileName)).Close();
            }
            else
            {
                if (!IsOptionEnable(fileName))
                {
                    return;
                }
                System.IO.File.Delete(System.IO.Path.Combine(GetStandardAppDataPath(), fileName));
            }
        }

        public static Boolean IsMdmEnable()
        {
            return IsOptionEnable("dMdm.enable");
        }

        public static void EnableMdm(Boolean enable)
        {
            EnableOption(enable, "dMdm.enable");
        }

        // Fetches the cloud environment, could be "stg", "dev" or "prd"
        public static CloudEnv GetCloudEnv()
        {
            // The stg marker wins when both the stg and dev markers exist. With neither, prd is
            // used.
            if (IsUnasStgEnable())
            {
                return CloudEnv.stg;
            }
            else if (IsUnasDevEnable())
            {
                return CloudEnv.dev;
            }
            else
            {
                return CloudEnv.prd;
            }
        }

        public static Boolean IsUnasStgEnable()
        {
            return IsOptionEnable("dUnasStg.enable");
        }

        public static Boolean IsUnasDevEnable()
        {
            return IsOptionEnable("dUnasDev.enable");
        }

        // Set UNAS test Environment maybe "prd" or "stg" or "dev"
        public static void ChangeUnasEnvDebug(string env)
        {
            // Keeps at most one environment marker. "prd" removes both, "stg" and "dev" remove the
            // other marker and create their own, and any other string changes nothing.
            if (env == "prd")
            {
                DeleteFile(System.IO.Path.Combine(GetStandardAppDataPath(), "dUnasStg.enable"));
                DeleteFile(System.IO.Path.Combine(GetStandardAppDataPath(), "dUnasDev.enable"));
            }
            else if (env == "stg")
            {
                DeleteFile(System.IO.Path.Combine(GetStandardAppDataPath(), "dUnasDev.enable"));
                System.IO.File.Create(System.IO.Path.Combine(GetStandardAppDataPath(), "dUnasStg.enable")).Close();
            }
            else if (env == "dev")
            {
                DeleteFile(System.IO.Path.Combine(GetStandardAppDataPath(), "dUnasStg.enable"));
                System.IO.File.Create(System.IO.Path.Combine(GetStandardAppDataPath(), "dUnasDev.enable")).Close();
            }
        }

        public static Boolean IsOnlyRemoteImportEnable()
        {
            return IsOptionEnable("dOnlyRemoteImport.enable");
        }

        public static void EnableOnlyRemoteImportEnable(Boolean enable)
        {
            EnableOption(enable, "dOnlyRemoteImport.enable");
        }

        /// <summary>
        /// Equality here means the same length and the same last-write time; contents are never
        /// read. A missing file on either side returns false.
        /// </summary>
        public static Boolean CompareFile(string srcPath, string dstPath)
        {
            if (!File.Exists(srcPath) || !File.Exists(dstPath))
            {
                return false;
            }
            System.IO.FileInfo fi1 = new System.IO.FileInfo(srcPath);
            System.IO.FileInfo fi2 = new System.IO.FileInfo(dstPath);
            if (fi1.Length != fi2.Length)
            {
                return false;
            }
            if (fi1.LastWriteTime != fi2.LastWriteTime)
            {
                return false;
            }
            return true;
        }
    }
}
