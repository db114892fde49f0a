using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Identity.Net.Utils;
using MELRAVAN.Common;
using MELRAVAN.Common.Security;

namespace MELRAVAN.Feature.Unas
{
    public class UnasSmbData
    {
        // Command timeouts in milliseconds. CmdMountTimeout bounds the SMB session establishment,
        // which runs much longer than a local listing. CmdTimeout bounds the single-drive
        // lookups and the unmount. CmdListTimeout bounds each repeat of the wide "net use"
        // listing; TryGetAllSmbDriveNames and GetAllSmbDriveDatas can retry after a timeout or
        // an empty-output miss before giving up.
        private const int CmdMountTimeout = 10000;
        /// <summary>
        /// 3 s for single-letter queries and unmount, 8 s per listing attempt, 10 s for the mount.
        /// </summary>
        private const int CmdTimeout = 3000;
        private const int CmdListTimeout = 8000;

        // Repeats of the wide "net use" listing before a caller concludes the table could
        // not be read. Applied to both full-listing readers.
        private const int NetUseListAttempts = 2;

        public string Ip { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string DriveName { get; set; }
        public string Letter { get; set; }

        /// <summary>Live canonical UNC from `net use` (for example
        /// \\ip\PersonalDrive), filled in by <see cref="GetAllSmbDriveDatas"/>.</summary>
        public string NetworkDriveName { get; set; }

        /// <summary>Owning site id, written into the vault comment.</summary>
        public string SiteId { get; set; }

        /// <summary>Session workspace SID, written into the vault comment.</summary>
        public string WorkspaceSid { get; set; }

        // One vault entry per (ip, share).
        private string CredTarget => Ip + "\\" + DriveName;

        // Comment is exactly "MELRAVAN:ws=" + workspaceSid + ":unas=" + siteId, so the
        // credential says which workspace and UNAS site own it.
        public static string BuildVaultComment(string workspaceSid, string siteId)
            => "MELRAVAN:ws=" + workspaceSid + ":unas=" + siteId;

        private string Comment => BuildVaultComment(WorkspaceSid, SiteId);

#if WINDOWS
        // Windows only ("net use" and the Windows credential vault), and nothing calls these; on
        // Linux, LinuxDriveMountService mounts the drives from the data above.
        public bool SaveCredential()
        {
            if (TypeExtension.IsBlank(Ip) || TypeExtension.IsBlank(DriveName) || TypeExtension.IsBlank(Username))
                return false;

            Logger.Info(Logger.UnasLogger, "saving credential for " + CredTarget, "[UNAS]");
            if (!WindowsCredentialVault.Instance.Write(CredTarget, Username, Password, Comment))
                return false;
            // Success is confirmed by reading the entry back, not only by the write's result.
            return IsCredentialAdded();
        }

        public bool IsCredentialAdded()
        {
            if (TypeExtension.IsBlank(Ip) || TypeExtension.IsBlank(DriveName) || TypeExtension.IsBlank(Username))
                return false;

            return WindowsCredentialVault.Instance.Exists(CredTarget, Username);
        }

        public void DeleteCredential()
        {
            // Username is not required here because delete goes by target alone.
            if (TypeExtension.IsBlank(Ip) || TypeExtension.IsBlank(DriveName))
                return;

            Logger.Info(Logger.UnasLogger, "deleting credential for " + CredTarget, "[UNAS]");
            WindowsCredentialVault.Instance.Delete(CredTarget);
        }

        public bool Mount(out string error)
        {
            Logger.Info(Logger.UnasLogger, "mounting drive " + Ip + "\\" + DriveName, "[UNAS]");
            // Ip and DriveName go into a command line, so they should come from values that passed
            // UncSafety checks. /persistent:yes makes Windows restore the mapping at logon.
            Cmd cmd = new Cmd($"net use {Letter} \"\\\\{Ip}\\{DriveName}\" /persistent:yes", null);
            bool result = cmd.Run(CmdMountTimeout);
            error = cmd.Error;
            // Credentials are not passed on the command line; net use takes them from the vault
            // entry saved for this target.
            Logger.Info(Logger.UnasLogger, $"mount {Letter} {Ip}\\{DriveName} result={result} timeout={cmd.Timeout} elapsedMs={cmd.ElapsedMs} err='{error?.Trim()}'", "[UNAS]");
            return result;
        }

        public bool Unmount()
        {
            Logger.Info(Logger.UnasLogger, "unmounting drive " + Letter, "[UNAS]");
            Cmd cmd = new Cmd("net use " + Letter + " /delete /y", null);
            bool result = cmd.Run(CmdTimeout);
            Logger.Info(Logger.UnasLogger, $"unmount {Letter} result={result} timeout={cmd.Timeout} elapsedMs={cmd.ElapsedMs} err='{cmd.Error?.Trim()}'", "[UNAS]");
            return result;
        }

        private string GetSmbInfo()
        {
            Cmd cmd = new Cmd("net use " + Letter, null);
            // The result is not checked; callers judge the outcome from the returned output.
            cmd.Run(CmdTimeout);
            string error = cmd.Error;

            if (cmd.Timeout)
                Logger.Warn(Logger.UnasLogger, $"net use {Letter}: timed out after {cmd.ElapsedMs}ms", "[UNAS]");
            else if (!string.IsNullOrEmpty(error))
                Logger.Warn(Logger.UnasLogger, $"net use {Letter}: error='{error.Trim()}' elapsedMs={cmd.ElapsedMs}", "[UNAS]");
            else
            {
                string status = ExtractStatus(cmd.Output);
                Logger.Info(Logger.UnasLogger, $"net use {Letter}: status={status} elapsedMs={cmd.ElapsedMs}", "[UNAS]");
            }

            return cmd.Output;
        }

        /// <summary>
        /// Machine-wide enumeration of live mounts that carry a drive letter.
        /// </summary>
        /// <param name="names">The \\IP\Share remote of every lettered mount in the table.</param>
        /// <returns>True iff the listing was read; false means the read is unusable.</returns>
        public static bool TryGetAllSmbDriveNames(out List<string> names)
        {
            names = new List<string>();
            // False here means the table could not be read, which differs from an empty result.
            if (!TryRunNetUseListing(out string output, out long elapsedMs))
                return false;

            // Only lettered rows match; the capture stops at whitespace, so a share name that
            // contains a space comes back cut short.
            const string pattern = @"[A-Z]:\s+(\\\\\S+\\\S+)";
            MatchCollection matches = Regex.Matches(output, pattern);
            if (matches == null || matches.Count == 0)
            {
                Logger.Info(Logger.UnasLogger, $"net use: no mounted drives elapsedMs={elapsedMs}", "[UNAS]");
                // No matches still counts as a successful read, with an empty list.
                return true;
            }

            foreach (Match match in matches)
            {
                names.Add(match.Groups[1].Value);
            }

            Logger.Info(Logger.UnasLogger, $"net use: {names.Count} mount(s) [{string.Join(", ", names)}] elapsedMs={elapsedMs}", "[UNAS]");
            return true;
        }

        /// <summary>
        /// Runs the wide "net use" listing, repeating it after a timeout or an empty output.
        /// elapsedMs describes the last attempt.
        /// </summary>
        /// <returns>True with the listing in <paramref name="output"/>; false when no attempt produced one.</returns>
        private static bool TryRunNetUseListing(out string output, out long elapsedMs)
        {
            output = null;
            elapsedMs = 0;

            for (int attempt = 1; attempt <= NetUseListAttempts; attempt++)
            {
                Cmd cmd = new Cmd("net use", null);
                cmd.Run(CmdListTimeout);
                elapsedMs = cmd.ElapsedMs;

                // Both a timeout and blank output use up an attempt; any non-blank output is
                // accepted at once, even if it holds no mounts.
                if (cmd.Timeout)
                {
                    Logger.Warn(Logger.UnasLogger, $"net use: timed out after {cmd.ElapsedMs}ms (attempt {attempt}/{NetUseListAttempts})", "[UNAS]");
                }
                else if (TypeExtension.IsBlank(cmd.Output))
                {
                    Logger.Info(Logger.UnasLogger, $"net use: empty output, error='{cmd.Error?.Trim()}' elapsedMs={cmd.ElapsedMs} (attempt {attempt}/{NetUseListAttempts})", "[UNAS]");
                }
                else
                {
                    output = cmd.Output;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns all current lettered SMB mounts as a list of UnasSmbData objects.
        /// </summary>
        /// <returns>list of UnasSmbData objects representing the currently mounted SMB drives, or null if the listing could not be read or no drives are found</returns>
        public static List<UnasSmbData> GetAllSmbDriveDatas()
        {
            if (!TryRunNetUseListing(out string output, out long elapsedMs))
                return null;

            // Unlike TryGetAllSmbDriveNames, an empty table gives null here, the same as a failed
            // read.
            const string pattern = @"([A-Z]:)\s+(\\\\\S+\\\S+)";
            MatchCollection matches = Regex.Matches(output, pattern);
            if (matches == null || matches.Count == 0)
            {
                Logger.Info(Logger.UnasLogger, $"net use: no mounted drives elapsedMs={elapsedMs}", "[UNAS]");
                return null;
            }

            var entryList = new List<UnasSmbData>();
            foreach (Match match in matches)
            {
                entryList.Add(new UnasSmbData { Letter = match.Groups[1].Value, NetworkDriveName = match.Groups[2].Value });
            }

            string names  = string.Join(", ", entryList.ConvertAll(d => d.Letter + "=" + d.NetworkDriveName));
            Logger.Info(Logger.UnasLogger, $"net use: {entryList.Count} mount(s) [{names}] elapsedMs={elapsedMs}", "[UNAS]");

            return entryList;
        }

        /// <summary>
        /// Drive→letter lookup by share name and IP, from a single "net use" listing.
        /// </summary>
        /// <param name="name">Share name (e.g. PersonalDrive).</param>
        /// <param name="ip">UNAS device IP.</param>
        /// <param name="letter">Out param: drive letter (e.g. "Z:") when the drive is mounted.</param>
        /// <returns>True if a matching mount was found; false otherwise.</returns>
        public static bool GetMountedLetter(string name, string ip, out string letter)
        {
            letter = null;
            if (string.IsNullOrEmpty(ip) || string.IsNullOrEmpty(name))
            {
                return false;
            }

            Cmd cmd = new Cmd("net use", null);
            // A single attempt with the short timeout, with no retry as the listing readers do.
            cmd.Run(CmdTimeout);

            if (cmd.Timeout)
            {
                Logger.Warn(Logger.UnasLogger, $"net use lookup {ip}\\{name}: timed out after {cmd.ElapsedMs}ms", "[UNAS]");
                return false;
            }
            if (TypeExtension.IsBlank(cmd.Output))
            {
                Logger.Info(Logger.UnasLogger, $"net use lookup {ip}\\{name}: empty output, error='{cmd.Error?.Trim()}' elapsedMs={cmd.ElapsedMs}", "[UNAS]");
                return false;
            }

            // Both values are escaped so dots in the IP match literally; the trailing \s+ stops
            // \\ip\Share from matching \\ip\Share2.
            string pattern = $@"([A-Z]:)\s+\\\\{Regex.Escape(ip)}\\{Regex.Escape(name)}\s+";
            Match match = Regex.Match(cmd.Output, pattern);
            if (!match.Success)
            {
                Logger.Info(Logger.UnasLogger, $"net use lookup {ip}\\{name}: not mounted elapsedMs={cmd.ElapsedMs}", "[UNAS]");
                return false;
            }

            letter = match.Groups[1].Value;
            Logger.Info(Logger.UnasLogger, $"net use lookup {ip}\\{name}: letter={letter} elapsedMs={cmd.ElapsedMs}", "[UNAS]");
            return true;
        }
        
        /// <summary>
        /// Parses the Status value from a "net use &lt;letter&gt;" detail response.
        /// Used purely for logging; never gates mount behaviour.
        /// Returns "&lt;empty&gt;" when there is no output and "&lt;unknown&gt;" when no
        /// Status value is found.
        /// </summary>
        private static string ExtractStatus(string output)
        {
            if (string.IsNullOrEmpty(output))
                return "<empty>";

            // This assumes English net use output; other UI languages will give "<unknown>".
            Match m = Regex.Match(output, @"Status\s+(\S+)");
            if (!m.Success)
                return "<unknown>";

            return m.Groups[1].Value;
        }

        public bool IsConnected()
        {
            string output = GetSmbInfo();
            if (TypeExtension.IsBlank(output))
                return false;

            // Any timeout, error or non-English output reads as not connected.
            const string pattern = @"Status\s+OK";
            return Regex.IsMatch(output, pattern);
        }
#endif
    }
}
