using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MELRAVAN.Daemon.Linux.Privilege;

// Runs the privileged helper through pkexec. The daemon spawns it, writes a JSON
// request to stdin, reads a JSON response from stdout, and maps pkexec's exit
// code (126 = user-dismissed prompt).
internal sealed class PrivilegedHelperClient : IPrivilegedHelper {
        /// <summary>
        /// Runs the helper through pkexec. The request goes to stdin as JSON and the response comes
        /// from stdout as JSON, with pkexec exit codes 126 and 127 mapped first.
        /// </summary>
        private const string DefaultHelperPath = "/usr/lib/BrariRia-Endpoint/BrariRia-Endpoint-PrivilegedHelper";
        private const string DevOverrideEnvVar = "UID_HELPER_DIRECT_PATH";

        /// <summary>
        /// Overall helper budget. pkexec's auth dialog can legitimately idle for a
        /// while before the user authenticates, so this is deliberately generous -
        /// it exists to reap a genuinely hung helper, not to pressure the prompt.
        /// </summary>
        internal const int HelperTimeoutMs = 60_000;

        public Task<HelperResult> InstallCertAsync(string certPem, string fingerprint)
            => InvokeAsync("cert-install", new Dictionary<string, string> {
                ["certPem"] = certPem,
                ["fingerprint"] = fingerprint
            });

        public Task<HelperResult> UninstallCertAsync(string fingerprint)
            => InvokeAsync("cert-uninstall", new Dictionary<string, string> {
                ["fingerprint"] = fingerprint
            });

        public Task<HelperResult> WireGuardUpAsync(string interfaceName, string configText, string siteName)
            => InvokeAsync("wg-up", new Dictionary<string, string> {
                ["interfaceName"] = interfaceName,
                ["configText"] = configText,
                ["siteName"] = siteName ?? string.Empty
            });

        public Task<HelperResult> WireGuardDownAsync(string interfaceName)
            => InvokeAsync("wg-down", new Dictionary<string, string> {
                ["interfaceName"] = interfaceName
            });

        public Task<HelperResult> SplitVpnUpAsync(string utunnelConfigJson)
            => InvokeAsync("split-up", new Dictionary<string, string> {
                ["utunnelConfig"] = utunnelConfigJson
            });

        public Task<HelperResult> SplitVpnDownAsync()
            => InvokeAsync("split-down", new Dictionary<string, string>());

        public Task<HelperResult> InstallWiredAuthAsync(string connectionName, string keyfileContent, string caCertContent)
            => InvokeAsync("wired-auth-install", new Dictionary<string, string> {
                ["connectionName"] = connectionName,
                ["keyfileContent"] = keyfileContent,
                ["caCertContent"] = caCertContent
            });

        public Task<HelperResult> UninstallWiredAuthAsync(string connectionName)
            => InvokeAsync("wired-auth-uninstall", new Dictionary<string, string> {
                ["connectionName"] = connectionName
            });

        public Task<HelperResult> ReconcileVpnDnsAsync()
            => InvokeAsync("dns-reconcile", new Dictionary<string, string>());

        /// <summary>
        /// Never throws for spawn, timeout or pipe errors; each one comes back as a failed
        /// HelperResult.
        /// </summary>
        private async Task<HelperResult> InvokeAsync(string subcommand, IDictionary<string, string> args) {
            // Arguments travel over stdin rather than argv, so certificates, keys and configs stay
            // out of the process list.
            byte[] requestBytes = JsonSerializer.SerializeToUtf8Bytes(args);

            var (executable, argv) = BuildInvocation(subcommand);

            var psi = new ProcessStartInfo(executable) {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (var arg in argv) psi.ArgumentList.Add(arg);

            Process p;
            try {
                // Spawn failure, such as a missing pkexec, is reported as a result and not thrown.
                p = Process.Start(psi)!;
            } catch (System.ComponentModel.Win32Exception ex) {
                return new HelperResult(false, "helper spawn failed: " + ex.Message, false);
            }
            if (p is null) return new HelperResult(false, "Process.Start returned null for " + executable, false);

            using (p) {
                // Overall deadline for the helper.
                using var cts = new CancellationTokenSource(HelperTimeoutMs);
                // Hoisted so the timeout path can still drain the capture once the helper
                // has been killed. Null until the capture tasks are started.
                Task<string>? stdoutTask = null;
                Task<string>? stderrTask = null;
                try {
                    // Start both capture reads BEFORE writing the request body, so a full
                    // stdout/stderr pipe cannot deadlock against the request write.
                    stdoutTask = p.StandardOutput.ReadToEndAsync(cts.Token);
                    stderrTask = p.StandardError.ReadToEndAsync(cts.Token);

                    await p.StandardInput.BaseStream.WriteAsync(requestBytes, cts.Token);
                    await p.StandardInput.BaseStream.FlushAsync(cts.Token);
                    // Closing stdin signals end of request; a helper reading to end of input would
                    // otherwise wait forever.
                    p.StandardInput.Close();

                    // The token gives the wait a true deadline; cancellation ends up in
                    // the timeout path below.
                    await p.WaitForExitAsync(cts.Token);

                    string stdout = await stdoutTask;
                    string stderr = await stderrTask;
                    if (!string.IsNullOrEmpty(stderr))
                        Log.Info("helper " + subcommand + " stderr: " + stderr.TrimEnd());

                    // pkexec convention: 126 = user-dismissed auth dialog, 127 = unauthorized.
                    if (p.ExitCode == 126) {
                        return new HelperResult(false, "user cancelled authorization", UserDeclined: true);
                    }
                    if (p.ExitCode == 127) {
                        return new HelperResult(false, "not authorized to perform this action", UserDeclined: false);
                    }

                    return ParseStdout(stdout, subcommand);
                } catch (OperationCanceledException) {
                    // Timed out: kill the helper together with its children.
                    try {
                        // Killing the whole tree also ends the helper that pkexec started, not
                        // just pkexec.
                        p.Kill(entireProcessTree: true);
                    } catch (Exception killEx) {
                        Log.Warn("helper kill failed: " + killEx.Message);
                    }
                    // Bounded wait so the child is reaped; the timeout return is ignored.
                    try {
                        p.WaitForExit(2_000);
                    } catch (Exception waitEx) {
                        Log.Warn("helper post-kill wait failed: " + waitEx.Message);
                    }
                    // Log whatever the helper managed to write before it was killed.
                    var stdout = await DrainAfterTimeoutAsync(stdoutTask);
                    var stderr = await DrainAfterTimeoutAsync(stderrTask);
                    if (!string.IsNullOrEmpty(stderr))
                        Log.Info("helper " + subcommand + " (timed out) stderr: " + stderr.TrimEnd());
                    if (!string.IsNullOrEmpty(stdout))
                        Log.Info("helper " + subcommand + " (timed out) stdout: " + stdout.TrimEnd());
                    return new HelperResult(false, "helper invocation timed out", UserDeclined: false);
                } catch (Exception ex) {
                    Log.Error("helper " + subcommand + " invocation error", ex);
                    return new HelperResult(false, "helper invocation error: " + ex.GetType().Name + ": " + ex.Message, UserDeclined: false);
                }
            }
        }

        // Drain of a capture task that the timeout path has already given up on.
        // Returns the captured text, or string.Empty if the capture was cancelled
        // or failed on the pipe.
        private static async Task<string> DrainAfterTimeoutAsync(Task<string>? capture) {
            if (capture is null) return string.Empty;
            try {
                return await capture;
            } catch (OperationCanceledException) {
                return string.Empty;
            } catch (IOException) {
                return string.Empty;
            }
        }

        /// <summary>
        /// The helper path is fixed unless UID_HELPER_DIRECT_PATH names another (a development
        /// build); only the subcommand varies, and it comes from this class's own literals.
        /// </summary>
        private static (string Executable, string[] Args) BuildInvocation(string subcommand) {
            string helperPath = Environment.GetEnvironmentVariable(DevOverrideEnvVar);
            // Resolve pkexec to an existing absolute path so it is found even when the
            // service PATH lacks its directory. Falls back to bare "pkexec" PATH
            // resolution only when none of the absolute candidates exist on this host.
            return (ResolvePkexecPath(), [string.IsNullOrEmpty(helperPath) ? DefaultHelperPath : helperPath, subcommand]);
        }

        // Absolute locations probed for pkexec before falling back to PATH resolution.
        private static readonly string[] PkexecPaths = ["/usr/bin/pkexec", "/bin/pkexec"];

        private static string ResolvePkexecPath() {
            foreach (var candidate in PkexecPaths) {
                if (File.Exists(candidate)) return candidate;
            }

            // Final fallback: PATH resolution.
            return "pkexec";
        }

        /// <summary>
        /// Only a JSON boolean true counts as success; a missing field or a string "true" is
        /// failure.
        /// </summary>
        private static HelperResult ParseStdout(string? stdout, string subcommand) {
            if (string.IsNullOrWhiteSpace(stdout)) {
                return new HelperResult(false, subcommand + ": helper produced no output", UserDeclined: false);
            }
            try {
                using var doc = JsonDocument.Parse(stdout);
                var root = doc.RootElement;
                bool success = root.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True;
                string message = root.TryGetProperty("message", out var m) ? (m.GetString() ?? string.Empty) : string.Empty;
                return new HelperResult(success, message, UserDeclined: false);
            } catch (JsonException ex) {
                return new HelperResult(false, subcommand + ": malformed helper output: " + ex.Message, UserDeclined: false);
            }
        }
    }
