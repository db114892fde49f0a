using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace MELRAVAN.Daemon.Linux.Handlers
{
    internal sealed class KillProcessHandler : IRequestHandler
    {
        // SECURITY: closed allowlist of process names the desktop app may ask the daemon
        // to kill.
        private static readonly string[] AllowedNames = new[]
        {
            "MELRAVAN.Avalonia",
        };

        // Canonical install path for the desktop app on Linux.
        internal const string InstalledAppPath = "/usr/lib/BrariRia-Endpoint/MELRAVAN.Avalonia";

        /// <summary>
        /// Always returns null, so the caller never learns whether any process was killed.
        /// </summary>
        public System.Collections.Generic.IDictionary<string, object> Handle(string dataJson)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(string.IsNullOrEmpty(dataJson) ? "{}" : dataJson);
                JsonElement root = doc.RootElement;

                if (!root.TryGetProperty("ProcessName", out JsonElement nameElement))
                {
                    Log.Warn("KillProcess: missing ProcessName");
                    return null;
                }

                // GetString throws if ProcessName is not a string or null; the outer catch logs it
                // and returns null.
                string name = nameElement.GetString();
                if (string.IsNullOrEmpty(name))
                {
                    Log.Warn("KillProcess: empty ProcessName");
                    return null;
                }

                // The match is exact and case-sensitive.
                if (Array.IndexOf(AllowedNames, name) < 0)
                {
                    Log.Warn("KillProcess: rejected name '" + name + "' (not in allowlist)");
                    return null;
                }

                // Check once per request whether a packaged install is present.
                bool packagedInstall = File.Exists(InstalledAppPath);

                // SECURITY: validate each matching process's executable path before
                // killing. Matching on name alone is spoofable. We compare against the
                // canonical install location when one exists; in dev / unpackaged
                // scenarios we fall back to name-only matching.
                foreach (Process process in Process.GetProcessesByName(name))
                {
                    using (process)
                    {
                        try
                        {
                            string processPath = null;
                            try
                            {
                                // Reading another process's MainModule can throw, for example on
                                // permission errors; processPath then stays null.
                                processPath = process.MainModule?.FileName;
                            }
                            catch (Exception pathEx)
                            {
                                Log.Warn($"KillProcess: cannot read MainModule for pid={process.Id}: {pathEx.Message}");
                            }

                            if (!ShouldKillProcessPath(processPath, packagedInstall))
                            {
                                Log.Warn($"KillProcess: pid={process.Id} path mismatch (not the installed binary), skipping");
                                continue;
                            }

                            Log.Info($"KillProcess: killing pid={process.Id} name={process.ProcessName}");
                            process.Kill();
                            // Waits up to 2 s for the process to exit, without checking whether it
                            // did; the loop moves on either way.
                            process.WaitForExit(2000);
                        }
                        catch (Exception ex)
                        {
                            Log.Error($"KillProcess: kill pid={process.Id} failed", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("KillProcess handler error", ex);
            }

            return null;
        }

        internal static bool ShouldKillProcessPath(string mainModulePath, bool packagedInstall)
        {
            if (!packagedInstall)
            {
                // Dev / unpackaged: no canonical install to validate against. Trust the
                // process name match.
                return true;
            }

            // In a packaged install, any process whose MainModule is NOT the canonical
            // install path is treated as foreign and skipped (e.g. /tmp/MELRAVAN.Avalonia).
            if (string.IsNullOrEmpty(mainModulePath))
            {
                // Path unreadable: trust the name match here.
                return true;
            }

            // An exact ordinal string match; a path reached through a symlink or a different
            // spelling will not match.
            return string.Equals(mainModulePath, InstalledAppPath, StringComparison.Ordinal);
        }
    }
}
