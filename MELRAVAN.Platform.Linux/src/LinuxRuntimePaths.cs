using System;
using System.IO;
using System.Runtime.InteropServices;

namespace MELRAVAN.Platform.Linux
{
    public static class LinuxRuntimePaths
    {
        public const string ProductFolderName = "BrariRia-Endpoint";

        /// <summary>
        /// Resolves a per-user runtime directory, creating it if needed. Prefers
        /// XDG_RUNTIME_DIR; falls back to /run/user/&lt;uid&gt; (for environments like a root
        /// service that don't export it), then to a folder under XDG_CACHE_HOME.
        /// </summary>
        public static string ResolveRuntimeDir()
        {
            // /run/user/<uid> is the systemd-logind layout, used when XDG_RUNTIME_DIR is unset,
            // for example under a root service.
            return ResolveRuntimeDir(GetUid, uid => $"/run/user/{uid}");
        }

        // Seams: getUid wraps the getuid P/Invoke and runUserPath builds the
        // /run/user/<uid> fallback location.
        internal static string ResolveRuntimeDir(Func<int?> getUid, Func<int, string> runUserPath)
        {
            string? runtimeDir = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
            // An XDG_RUNTIME_DIR that points to a missing directory is ignored rather than
            // created.
            if (!string.IsNullOrWhiteSpace(runtimeDir) && Directory.Exists(runtimeDir))
            {
                return runtimeDir;
            }

            // A null uid, when libc or getuid cannot be bound, skips straight to the cache
            // fallback.
            int? uid = getUid();
            if (uid.HasValue)
            {
                string runUserPathValue = runUserPath(uid.Value);
                if (Directory.Exists(runUserPathValue))
                {
                    return runUserPathValue;
                }
            }

            string? cacheHome = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
            if (string.IsNullOrWhiteSpace(cacheHome))
            {
                // With XDG_CACHE_HOME unset, this gives ~/.cache/BrariRia-Endpoint.
                cacheHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache");
            }

            string fallback = Path.Combine(cacheHome, ProductFolderName);
            // Only this last fallback is created here; the first two locations are returned only
            // if they already exist. An exception from CreateDirectory propagates to the caller.
            Directory.CreateDirectory(fallback);
            return fallback;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int getuid();

        /// <summary>
        /// Binding errors are caught so non-glibc or non-Linux hosts get null instead of a crash.
        /// </summary>
        private static int? GetUid()
        {
            try
            {
                return getuid();
            }
            catch (DllNotFoundException)
            {
                return null;
            }
            catch (EntryPointNotFoundException)
            {
                return null;
            }
        }
    }
}
