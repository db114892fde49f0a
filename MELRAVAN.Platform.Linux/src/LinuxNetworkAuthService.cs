using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MELRAVAN.Common;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.Pipes;
using MELRAVAN.Feature.WiredAuth;
using Identity.Net;

namespace MELRAVAN.Platform.Linux
{
    /// <summary>
    /// Linux wired 802.1X backend for <see cref="INetworkAuthService"/>. Profiles
    /// are NetworkManager keyfiles named
    /// <c>BrariRia-Endpoint-WiredAuth-&lt;sanitized&gt;</c>, bound to the Ethernet NIC
    /// with <c>interface-name=</c> and written or removed by the privileged helper.
    /// <see cref="IsAuthSuccess"/> reads the device state through <c>nmcli</c>.
    /// </summary>
    public sealed class LinuxNetworkAuthService : INetworkAuthService
    {
        private const string NmcliBinary = "nmcli";
        private const string ConnectionNamePrefix = "BrariRia-Endpoint-WiredAuth";
        private const string CaCertDir = "/usr/local/share/ca-certificates";
        private const string CaCertPrefix = "BrariRia-Endpoint-";
        private const int NmcliTimeoutMs = 15000;

        /// <summary>
        /// Tri-state cache: -1 means not yet probed, 0 means nmcli is missing, 1 means it is
        /// present. The probe is not locked, so two threads may both run it, and both store the
        /// same result.
        /// </summary>
        private volatile int _availability = -1;

        public bool IsSupported() => IsAvailable();

        public Result InstallProfile(string adapterName, WiredAuthCred cred)
        {
            if (!IsAvailable())
            {
                return new Result(ResultCode.INTERNAL_ERR, "nmcli not available", null);
            }
            if (string.IsNullOrEmpty(adapterName))
            {
                return new Result(ResultCode.INTERNAL_ERR, "missing adapter name", null);
            }
            if (cred == null || cred.IsInvalid())
            {
                return new Result(ResultCode.INTERNAL_ERR, "invalid wired-auth cred", null);
            }
            // NetworkManager .nmconnection keyfiles are INI; a newline or NUL in
            // identity/password/interface-name would let a caller inject extra
            // keys or sections, so the keyfile values are rejected here.
            if (HasUnsafeKeyfileValue(adapterName)
                || HasUnsafeKeyfileValue(cred.Username)
                || HasUnsafeKeyfileValue(cred.Password))
            {
                return new Result(ResultCode.INTERNAL_ERR, "wired-auth profile has invalid characters", null);
            }

            // Wired 802.1X relies on the endpoint's pinned CA cert.
            // Validation=None would neuter EAP-peer identity validation; we fail
            // closed instead and let the caller wait until cert-install lands.
            var caPath = ResolveCaCertPath(cred.CertFingerPrint);
            // Both a malformed fingerprint and a missing file end the install before any keyfile
            // is written, so no profile is left pointing at a CA path that does not exist.
            if (caPath == null || !File.Exists(caPath))
            {
                Logger.Warn("InstallProfile: CA cert not installed at expected path; run cert-install first", Logger.Tag.WIRED_AUTH);
                return new Result(ResultCode.INTERNAL_ERR, "CA cert not installed", null);
            }

            string connectionName = ConnectionName(adapterName);
            // The keyfile is built only after every value has passed the newline and NUL check
            // above. BuildKeyfileContent escapes backslashes, tabs and a leading space in the
            // identity and password. As on the Wi-Fi path, the keyfile names the connection's own
            // CA file, which the helper writes from CaCertContent.
            string keyfileContent = BuildKeyfileContent(connectionName, adapterName, cred, LinuxWifiService.EapCaCertPath(connectionName));

            var resp = WiredAuthIpcData.Send(new WiredAuthIpcData
            {
                Install = true,
                ConnectionName = connectionName,
                KeyfileContent = keyfileContent,
                CaCertContent = File.ReadAllText(caPath)
            });
            if (!resp.Item1)
            {
                return new Result(ResultCode.INTERNAL_ERR, "helper install failed", null);
            }

            // A newly loaded Ethernet connection is not activated until the link
            // transitions. If the cable is already plugged in at install time, no further
            // link event will fire, so bring the connection up explicitly.
            TryBringUp(connectionName);

            return new Result(ResultCode.SUCCESS);
        }

        private static void TryBringUp(string connectionName)
        {
            try
            {
                // `nmcli connection up` activates the installed keyfile connection.
                var up = RunBringUp(connectionName);
                if (!up.Success)
                {
                    // Not fatal: NetworkManager will still autoconnect on the next link event.
                    Logger.Info($"InstallProfile: keyfile installed; immediate bring-up did not activate "
                                + $"(exit={up.ExitCode}); deferring to NetworkManager autoconnect", Logger.Tag.WIRED_AUTH);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("InstallProfile: bring-up after keyfile install threw; deferring to NetworkManager autoconnect", ex, Logger.Tag.WIRED_AUTH);
            }
        }

        public Result RemoveProfile(string adapterName)
        {
            if (string.IsNullOrEmpty(adapterName))
            {
                return new Result(ResultCode.INTERNAL_ERR, "missing adapter name", null);
            }
            // The name must be derived exactly as in InstallProfile, or the helper would be asked
            // to remove a connection that was never created.
            string connectionName = ConnectionName(adapterName);
            var resp = WiredAuthIpcData.Send(new WiredAuthIpcData
            {
                Install = false,
                ConnectionName = connectionName,
                KeyfileContent = string.Empty
            });
            if (!resp.Item1)
            {
                return new Result(ResultCode.INTERNAL_ERR, "helper uninstall failed", null);
            }
            return new Result(ResultCode.SUCCESS);
        }

        // adapterId is unused; the state is keyed off the interface name and
        // the connection must be active with the expected connection name.
        public bool IsAuthSuccess(string adapterId, string adapterName)
        {
            if (!IsAvailable())
            {
                return false;
            }
            if (string.IsNullOrEmpty(adapterName))
            {
                return false;
            }
            try
            {
                var run = RunNmcli(BuildShowDeviceArgs(adapterName));
                if (!run.Success)
                {
                    return false;
                }
                // Both conditions must hold: a device connected through some other profile does
                // not count as authenticated.
                return ParseAuthState(run.Stdout, ConnectionName(adapterName));
            }
            catch (Exception ex)
            {
                Logger.Warn("LinuxNetworkAuthService.IsAuthSuccess failed", ex, Logger.Tag.WIRED_AUTH);
                return false;
            }
        }

        /// <summary>
        /// Construct the connection name for the given adapter. Internal for
        /// tests that need to assert the naming convention without duplicating it.
        /// </summary>
        internal static string ConnectionName(string adapterName)
        {
            // Distinct adapter names can collide after sanitizing, for example "eth 0" and "eth.0"
            // both give "BrariRia-Endpoint-WiredAuth-eth_0".
            return ConnectionNamePrefix + "-" + Sanitize(adapterName);
        }

        /// <summary>
        /// Build the absolute path of the installed CA anchor whose PEM the 802.1x profile sends.
        /// Convention: <c>/usr/local/share/ca-certificates/BrariRia-Endpoint-&lt;FP&gt;.crt</c>,
        /// where <paramref name="fingerprint"/> is the uppercase hex SHA-1 without any
        /// separators. Returns null if the fingerprint is empty or malformed.
        /// </summary>
        internal static string? ResolveCaCertPath(string? fingerprint)
        {
            if (string.IsNullOrEmpty(fingerprint))
            {
                return null;
            }
            // Colons and spaces are stripped and the value is uppercased, so "ab:cd:..." and
            // "ABCD..." resolve to the same file. Only the 40-hex-digit form of a SHA-1 is
            // accepted.
            var trimmed = fingerprint.Replace(":", string.Empty).Replace(" ", string.Empty).ToUpperInvariant();
            if (trimmed.Length != 40)
            {
                return null;
            }
            foreach (var ch in trimmed)
            {
                if (!IsHex(ch))
                {
                    return null;
                }
            }
            return Path.Combine(CaCertDir, CaCertPrefix + trimmed + ".crt");
        }

        /// <summary>
        /// Render a NetworkManager keyfile body. Internal for tests so the on-disk format
        /// can be asserted without writing a real file.
        /// </summary>
        internal static string BuildKeyfileContent(string connectionName, string adapterName, WiredAuthCred cred, string caCertPath)
        {
            var sb = new StringBuilder();
            sb.AppendLine("[connection]");
            sb.AppendLine($"id={connectionName}");
            // A fresh uuid is generated on each call, so reinstalling the same adapter writes a
            // keyfile with a new uuid under the same id.
            sb.AppendLine($"uuid={Guid.NewGuid()}");
            sb.AppendLine("type=ethernet");
            // The raw adapter name is written here, not the sanitized form. Only the id uses
            // Sanitize, so binding follows the real interface name.
            sb.AppendLine($"interface-name={adapterName}");
            sb.AppendLine("autoconnect=true");
            sb.AppendLine();
            sb.AppendLine("[ethernet]");
            sb.AppendLine();
            sb.AppendLine("[802-1x]");
            // The trailing semicolon is the keyfile list separator for the eap value.
            sb.AppendLine("eap=peap;");
            sb.AppendLine($"identity={EscapeKeyfileValue(cred.Username)}");
            sb.AppendLine("phase2-auth=mschapv2");
            sb.AppendLine($"password={EscapeKeyfileValue(cred.Password)}");
            sb.AppendLine($"ca-cert={caCertPath}");
            sb.AppendLine();
            sb.AppendLine("[ipv4]");
            sb.AppendLine("method=auto");
            sb.AppendLine();
            sb.AppendLine("[ipv6]");
            sb.AppendLine("method=auto");
            return sb.ToString();
        }

        internal static ProcessStartInfo BuildBringUpArgs(string connectionName)
        {
            var psi = NewPsi();
            psi.ArgumentList.Add("connection");
            psi.ArgumentList.Add("up");
            psi.ArgumentList.Add(connectionName);
            return psi;
        }

        internal static ProcessStartInfo BuildShowDeviceArgs(string adapterName)
        {
            var psi = NewPsi();
            psi.ArgumentList.Add("-t");
            psi.ArgumentList.Add("-f");
            psi.ArgumentList.Add("GENERAL.STATE,GENERAL.CONNECTION");
            psi.ArgumentList.Add("device");
            psi.ArgumentList.Add("show");
            psi.ArgumentList.Add(adapterName);
            return psi;
        }

        /// <summary>
        /// Parse <c>nmcli -t -f GENERAL.STATE,GENERAL.CONNECTION device show &lt;iface&gt;</c>
        /// output. Returns true only when the state is connected and the connection name
        /// equals <paramref name="expectedConnectionName"/>.
        /// </summary>
        internal static bool ParseAuthState(string output, string expectedConnectionName)
        {
            if (string.IsNullOrEmpty(output))
            {
                return false;
            }
            bool sawActive = false;
            bool connectionMatches = false;
            // Each line is trimmed, so CRLF output and trailing spaces still match. If a key
            // appears more than once, any matching line sets its flag.
            foreach (var raw in output.Split('\n'))
            {
                var line = raw.Trim();
                if (string.IsNullOrEmpty(line))
                {
                    continue;
                }
                if (line.StartsWith("GENERAL.STATE:", StringComparison.Ordinal))
                {
                    var value = line.Substring("GENERAL.STATE:".Length).Trim();
                    // nmcli emits "100 (connected)"; treat the numeric prefix as the authority.
                    if (value.StartsWith("100", StringComparison.Ordinal))
                    {
                        sawActive = true;
                    }
                }
                else if (line.StartsWith("GENERAL.CONNECTION:", StringComparison.Ordinal))
                {
                    var value = line.Substring("GENERAL.CONNECTION:".Length).Trim();
                    if (string.Equals(value, expectedConnectionName, StringComparison.Ordinal))
                    {
                        connectionMatches = true;
                    }
                }
            }
            return sawActive && connectionMatches;
        }

        /// <summary>
        /// Allowlist-sanitize an adapter name into a safe NetworkManager <c>id=</c>.
        /// Keeps <c>[A-Za-z0-9_-]</c>, replaces each run of other characters with a
        /// single underscore, and falls back to <c>"unknown"</c> if the result is empty.
        /// </summary>
        internal static string Sanitize(string? s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "unknown";
            }
            var sb = new StringBuilder(s.Length);
            bool lastUnderscore = false;
            foreach (var ch in s)
            {
                if (ch >= 'A' && ch <= 'Z' || ch >= 'a' && ch <= 'z' || ch >= '0' && ch <= '9' || ch == '-' || ch == '_')
                {
                    sb.Append(ch);
                    lastUnderscore = false;
                }
                else if (!lastUnderscore)
                {
                    sb.Append('_');
                    lastUnderscore = true;
                }
            }
            // This is reached when the input had characters but none were kept, which cannot
            // happen because any disallowed run emits an underscore. The check only guards the
            // empty-builder case.
            return sb.Length == 0 ? "unknown" : sb.ToString();
        }

        private static bool IsHex(char ch) =>
            ch >= '0' && ch <= '9' || ch >= 'A' && ch <= 'F';

        /// <summary>
        /// Escape a string value for a keyfile line: backslashes and tabs are escaped, and a
        /// leading space is written as <c>\s</c> so the parser does not trim it.
        /// </summary>
        internal static string EscapeKeyfileValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            var sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '\\')
                {
                    sb.Append("\\\\");
                }
                else if (c == '\t')
                {
                    sb.Append("\\t");
                }
                else if (c == ' ' && i == 0)
                {
                    sb.Append("\\s");
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reject bytes that would let a value escape its keyfile line (embedded CR/LF)
        /// or break the keyfile string semantics (embedded NUL). The .nmconnection parser
        /// treats these as record terminators, so a crafted identity/password could otherwise
        /// land as a brand-new key or even a whole new section.
        /// </summary>
        internal static bool HasUnsafeKeyfileValue(string value)
        {
            // An empty value passes this check; InstallProfile rejects an empty adapter name
            // earlier, and credential emptiness is left to cred.IsInvalid.
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '\n' || c == '\r' || c == '\0')
                {
                    return true;
                }
            }
            return false;
        }

        private bool IsAvailable()
        {
            if (_availability >= 0)
            {
                return _availability == 1;
            }
            // The result is cached for the life of the instance, so installing nmcli later takes
            // effect only when a new service instance is created.
            _availability = LinuxProcessUtil.LocateBinary(NmcliBinary) != null ? 1 : 0;
            if (_availability == 0)
            {
                Logger.Warn("LinuxNetworkAuthService: nmcli not found in PATH; wired 802.1X disabled "
                            + "(install network-manager / NetworkManager to enable)", Logger.Tag.WIRED_AUTH);
            }
            return _availability == 1;
        }

        private static ProcessStartInfo NewPsi()
        {
            return new ProcessStartInfo(NmcliBinary)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
        }

        private static NmcliRun RunNmcli(ProcessStartInfo psi)
        {
            using var proc = Process.Start(psi);
            if (proc == null)
            {
                return new NmcliRun(false, -1, string.Empty);
            }
            // Both pipes are drained before waiting, so a chatty nmcli cannot block on a full pipe
            // buffer and hang until the timeout.
            var stdoutTask = proc.StandardOutput.ReadToEndAsync();
            var stderrTask = proc.StandardError.ReadToEndAsync();
            if (!proc.WaitForExit(NmcliTimeoutMs))
            {
                TryKill(proc);
                // On timeout the run counts as failed with exit code -1, and whatever stdout was
                // already read is still returned.
                return new NmcliRun(false, -1, SafeRead(stdoutTask));
            }
            // stderr is read only to finish draining it; its text is discarded.
            SafeRead(stderrTask);
            var stdout = SafeRead(stdoutTask);
            return new NmcliRun(proc.ExitCode == 0, proc.ExitCode, stdout);
        }

        private static NmcliRun RunBringUp(string connectionName)
        {
            return RunNmcli(BuildBringUpArgs(connectionName));
        }

        private static string SafeRead(Task<string> task)
        {
            try
            {
                return task.GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Logger.Warn("LinuxNetworkAuthService: nmcli pipe read failed", ex, Logger.Tag.WIRED_AUTH);
                return string.Empty;
            }
        }

        private static void TryKill(Process p)
        {
            try
            {
                // The whole tree is killed, so helpers started by nmcli do not outlive the
                // timeout.
                p.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException) { /* already exited */ }
            catch (Exception ex)
            {
                Logger.Warn("LinuxNetworkAuthService: nmcli kill failed", ex, Logger.Tag.WIRED_AUTH);
            }
        }

        private readonly record struct NmcliRun(bool Success, int ExitCode, string Stdout);
    }
}
