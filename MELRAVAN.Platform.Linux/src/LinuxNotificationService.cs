/*
 * Shows Linux desktop notifications by running notify-send as a child process, one per toast. The
 * Show methods resolve a localized title and body through ResolveString, using an inline fallback,
 * and pass them to Notify with an urgency. Notify checks HasNoticeAccess, builds the argument list
 * in BuildArgs and waits up to five seconds for the process. Two toasts are rate-limited: each
 * keeps its own last-shown tick, which ShouldShowThrottled checks. The instance holds mutable
 * state: the last availability result and those two ticks.
 */
using System;
using System.Diagnostics;
using System.IO;
using MELRAVAN.Common;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.Platform.Linux
{
    public sealed class LinuxNotificationService : INotificationService
    {
        private const string NotifySendBinary = "notify-send";
        /// <summary>
        /// Minimum gap between two service-unavailable toasts. It is measured from the last toast
        /// actually shown, because suppressed calls leave the tick unchanged.
        /// </summary>
        private const long ServiceUnavailableThrottleMs = 5000;
        /// <summary>
        /// Null until the first service-unavailable toast is shown, which lets the first call
        /// through unconditionally.
        /// </summary>
        private long? _lastServiceUnavailableTick;
        /// <summary>
        /// One minute between DNS-not-applied toasts, a much longer window than the five-second
        /// service-unavailable one.
        /// </summary>
        private const long VpnDnsNotAppliedThrottleMs = 60000;
        private long? _lastVpnDnsNotAppliedTick;
        /// <summary>
        /// Tri-state cache of the last PATH check: -1 not yet checked, 0 missing, 1 found. Starting
        /// at -1 makes the first check that finds notify-send missing log the warning.
        /// </summary>
        private int _availability = -1;

        public bool HasNoticeAccess()
        {
            // PATH is rescanned on every call, not cached, so notify-send installed while the app
            // runs is picked up by the next toast.
            bool avail = LocateBinary(NotifySendBinary) != null;
            int newAvailability = avail ? 1 : 0;
            // Logs only when the result changes, so repeated toasts while notify-send is missing
            // warn once. If it appears and then disappears again, the warning is logged again.
            if (newAvailability != _availability)
            {
                if (newAvailability == 0)
                {
                    Logger.Warn("LinuxNotificationService: notify-send not found in PATH; toasts will be no-ops (install libnotify-bin / libnotify4 to enable)", "[SETTINGS]");
                }
                _availability = newAvailability;
            }
            return avail;
        }

        public void ShowSessionExpired(string siteId)
        {
            Logger.Info("LinuxNotificationService: session-expired toast (site=" + siteId + ")", "[COMMON]");
            string title = ResolveString("windows_toast.session_expired.title", "Session Expired");
            string body = ResolveString("windows_toast.session_expired.body", "Sign in to continue using BrariRia Endpoint");
            // Critical urgency also selects the error icon in BuildArgs.
            Notify(title, body, NotifyUrgency.Critical);
        }

        public void ShowVpnSessionExpired(string siteId)
        {
            Logger.Info($"LinuxNotificationService: vpn-session-expired toast (site={siteId})", "[COMMON]");
            string title = ResolveString("windows_toast.vpn_session_expired.title", "VPN session expired");
            string body = ResolveString("windows_toast.vpn_session_expired.body", "Sign in again to stay connected and keep your traffic protected.");
            Notify(title, body, NotifyUrgency.Critical);
        }

        public void ShowVpnSessionExpiring(string siteId)
        {
            Logger.Info("LinuxNotificationService: vpn-session-expiring toast (site=" + siteId + ")", "[COMMON]");
            string title = ResolveString("windows_toast.vpn_session_expiring.title", "VPN session expires soon");
            string body = ResolveString("windows_toast.vpn_session_expiring.body", "Reauthenticate to stay connected and keep your traffic protected.");
            // Normal urgency, because this is an advance warning, unlike the expired and revoked
            // toasts, which are critical.
            Notify(title, body, NotifyUrgency.Normal);
        }

        public void ShowVpnSignInToConnect(string siteId)
        {
            Logger.Info("LinuxNotificationService: vpn-sign-in toast (site=" + siteId + ")", "[COMMON]");
            string title = ResolveString("windows_toast.vpn_auto_connect_sign_in.title", "Sign in to connect to VPN");
            string body = ResolveString("windows_toast.vpn_auto_connect_sign_in.body", "Sign in to start a VPN session and keep your traffic protected.");
            Notify(title, body, NotifyUrgency.Normal);
        }

        public void ShowVpnAccessRevoked(string siteId)
        {
            Logger.Info($"LinuxNotificationService: vpn-access-revoked toast (site={siteId})", "[COMMON]");
            string title = ResolveString("windows_toast.vpn_access_revoked.title", "VPN access revoked by administrator");
            string body = ResolveString("windows_toast.vpn_access_revoked.body", "Contact your administrator to restore access.");
            Notify(title, body, NotifyUrgency.Critical);
        }

        public void ShowVpnDisconnectFailed(string siteId)
        {
            Logger.Info("LinuxNotificationService: vpn-disconnect-failed toast (site=" + siteId + ")", "[COMMON]");
            string title = ResolveString("windows_toast.vpn_disconnect_failed.title", "VPN disconnect failed");
            string body = ResolveString("windows_toast.vpn_disconnect_failed.body", "BrariRia Endpoint couldn't confirm the VPN disconnected - it may still be active.");
            Notify(title, body, NotifyUrgency.Critical);
        }

        public void FocusMainWindow(string siteId)
        {
            Logger.Info("LinuxNotificationService: focus-main-window requested (site=" + siteId + ")", "[COMMON]");
        }

        public void ShowUnasSmbSuccess(int count)
        {
            string title = ResolveString("windows_toast.unas_smb.title", "Auto Drive Integration");
            // FormatDriveCount yields "a drive" for 1 or less and, for example, "3 drives" for 3;
            // that text fills the {0} slot.
            string countStr = FormatDriveCount(count);
            // If the resolved text has no {0} placeholder, string.Format ignores the extra
            // argument and the count is simply dropped.
            string body = string.Format(ResolveString("windows_toast.unas_smb.success", "Successfully mounted {0}."), countStr);
            Notify(title, body, NotifyUrgency.Normal);
        }

        public void ShowUnasSmbFail(int count)
        {
            string title = ResolveString("windows_toast.unas_smb.title", "Auto Drive Integration");
            string countStr = FormatDriveCount(count);
            string body = string.Format(ResolveString("windows_toast.unas_smb.fail", "Unable to mount {0}. Please try again later or contact your admin for assistance."), countStr);
            Notify(title, body, NotifyUrgency.Critical);
        }

        public void ShowUnasSmbLimit()
        {
            string title = ResolveString("windows_toast.unas_smb.title", "Auto Drive Integration");
            string body = ResolveString("windows_toast.unas_smb.limit", "Drive mount limit reached.");
            Notify(title, body, NotifyUrgency.Normal);
        }

        public void ShowUnasDependencyMissing(string message)
        {
            string title = ResolveString("windows_toast.unas_smb.title", "Auto Drive Integration");
            // The caller's message is only the fallback: when the resource key resolves to
            // non-empty text, that text is shown and the message is ignored.
            string fallback = string.IsNullOrWhiteSpace(message)
                ? "Network drive integration needs GVFS, install it."
                : message;
            string body = ResolveString("dashboard.unas_smb.dependency_missing.detail", fallback);
            Notify(title, body, NotifyUrgency.Critical);
        }

        public void ShowVpnDependencyMissing(string message, bool reinstallApp)
        {
            string title = ResolveString("windows_toast.vpn_dependency_missing.title", "VPN Unavailable");
            // reinstallApp chooses both the default text and the resource key below, so the key
            // and the default describe the same remedy.
            string fallback = string.IsNullOrWhiteSpace(message)
                ? (reinstallApp
                    ? "A required VPN component is missing. Reinstall BrariRia Endpoint."
                    : "VPN needs the WireGuard tools, install them.")
                : message;
            string body = ResolveString(
                reinstallApp ? "dashboard.vpn.dependency_missing.detail.reinstall" : "dashboard.vpn.dependency_missing.detail",
                fallback);
            Notify(title, body, NotifyUrgency.Critical);
        }

        public void ShowScreenShareDependencyMissing(string message, bool mediaPluginsMissing)
        {
            string title = ResolveString("windows_toast.screenshare_dependency_missing.title", "Screen Share Unavailable");
            // mediaPluginsMissing chooses both the default text and the resource key, as the VPN
            // variant does with reinstallApp.
            string fallback = string.IsNullOrWhiteSpace(message)
                ? (mediaPluginsMissing
                    ? "Screen sharing needs the GStreamer PipeWire and H.264 encoder plugins, install them."
                    : "Screen sharing needs the desktop screen-sharing portal and PipeWire, install them.")
                : message;
            string body = ResolveString(
                mediaPluginsMissing ? "dashboard.screenshare.dependency_missing.detail.media" : "dashboard.screenshare.dependency_missing.detail",
                fallback);
            Notify(title, body, NotifyUrgency.Critical);
        }

        public void ShowCredentialStorageInsecure(string message)
        {
            string title = ResolveString("windows_toast.credential_insecure.title", "Secure Storage Unavailable");
            string fallback = string.IsNullOrWhiteSpace(message)
                ? "No system keyring is available, so credentials can't be stored securely. Install a keyring (e.g. gnome-keyring)."
                : message;
            string body = ResolveString("dashboard.credential.insecure.detail", fallback);
            Notify(title, body, NotifyUrgency.Critical);
        }

        public void ShowUpdateAvailable(string version)
        {
            Logger.Info("LinuxNotificationService: update-available toast (version=" + version + ")", "[COMMON]");
            string title = ResolveString("update.available", "Update Available");
            // A null version becomes an empty string, so the toast reads "BrariRia Endpoint  is
            // now available." rather than throwing.
            string body = string.Format(ResolveString("update.version_available", "BrariRia Endpoint {0} is now available."), version ?? string.Empty);
            Notify(title, body, NotifyUrgency.Normal);
        }

        public void ShowServiceUnavailable()
        {
            // TickCount64 counts milliseconds since boot and is unaffected by wall-clock changes,
            // so adjusting the system time neither shortens nor extends the throttle.
            long now = Environment.TickCount64;
            // Example: a toast shown at tick 10000, then a call at 13000, gives a gap of 3000 <
            // 5000, so the call returns. A call at 15000 gives 5000 >= 5000 and passes.
            if (!ShouldShowThrottled(_lastServiceUnavailableTick, now, ServiceUnavailableThrottleMs))
            {
                return;
            }
            // Recorded before Notify, so the window starts even when notify-send is missing or
            // fails.
            _lastServiceUnavailableTick = now;
            Logger.Warn("LinuxNotificationService: background-service-unavailable toast", "[SETTINGS]");
            string title = ResolveString("notification.service_unavailable.title", "Background service unavailable");
            string body = ResolveString("notification.service_unavailable.body", "BrariRia Endpoint couldn't reach its background service, so the action didn't complete. Try again - if it keeps failing, restart BrariRia Endpoint.");
            Notify(title, body, NotifyUrgency.Critical);
        }

        public void ShowVpnDnsNotApplied()
        {
            long now = Environment.TickCount64;
            // Same scheme with a 60000 ms window: after a toast at tick 0, calls return until tick
            // 60000.
            if (!ShouldShowThrottled(_lastVpnDnsNotAppliedTick, now, VpnDnsNotAppliedThrottleMs))
            {
                return;
            }
            _lastVpnDnsNotAppliedTick = now;
            Logger.Warn("LinuxNotificationService: vpn-dns-not-applied toast", "[VPN]");
            string title = ResolveString("windows_toast.vpn_dns_not_applied.title", "VPN connected without DNS");
            string body = ResolveString("windows_toast.vpn_dns_not_applied.body", "The VPN is connected, but its DNS settings could not be applied. Internal addresses may not resolve and DNS is not routed through the VPN. Enable systemd-resolved (or another DNS resolver) and reconnect.");
            Notify(title, body, NotifyUrgency.Critical);
        }

        // Returns true when a throttled notification should be shown now: no previous notification, or the
        // throttle window has elapsed.
        internal static bool ShouldShowThrottled(long? lastTick, long nowTick, long windowMs)
        {
            // unchecked lets the subtraction wrap instead of throwing if the project is compiled
            // with overflow checking. The comparison is >=, so a gap exactly equal to windowMs
            // shows the toast.
            return lastTick == null || unchecked(nowTick - lastTick.Value) >= windowMs;
        }

        private void Notify(string title, string body, NotifyUrgency urgency)
        {
            // Returns quietly when notify-send is missing; any warning comes from HasNoticeAccess.
            if (!HasNoticeAccess()) return;

            try
            {
                // Process.Start resolves the bare notify-send name through PATH itself; the path
                // LocateBinary found serves only as an existence check.
                using (Process? process = Process.Start(BuildArgs(title, body, urgency)))
                {
                    if (process == null)
                    {
                        Logger.Warn("LinuxNotificationService: notify-send Process.Start returned null", "[COMMON]");
                        return;
                    }
                    // Don't block the caller for long; kill if it hangs (notification daemon dead, etc.)
                    if (!process.WaitForExit(5000))
                    {
                        // The whole process tree is killed after the five-second wait. A failed
                        // kill is only logged, and the using block still disposes the process
                        // handle.
                        try { process.Kill(entireProcessTree: true); } catch (Exception killEx) { Logger.Warn("notify-send kill failed: " + killEx.Message, "[COMMON]"); }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures to start or wait are logged and swallowed here, so callers of the Show
                // methods do not see toast failures.
                Logger.Error("LinuxNotificationService: notify-send invocation failed", ex, "[COMMON]");
            }
        }

        /// <summary>
        /// Fixed argument order: app name, urgency and icon options, then title and body as the two
        /// positional arguments. A null becomes an empty string so the body never shifts into the
        /// title position.
        /// </summary>
        internal static ProcessStartInfo BuildArgs(string title, string body, NotifyUrgency urgency)
        {
            // Use ArgumentList (not a joined string) so quotes/newlines in the text are passed verbatim.
            return new ProcessStartInfo(NotifySendBinary)
            {
                RedirectStandardOutput = false,
                RedirectStandardError = false,
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList =
                {
                    "--app-name", "BrariRia Endpoint",
                    "--urgency", UrgencyToken(urgency),
                    "--icon", IconForUrgency(urgency),
                    title ?? string.Empty,
                    body ?? string.Empty
                }
            };
        }

        /// <summary>
        /// Low and Critical map to their own tokens; Normal and any other enum value fall through
        /// to "normal".
        /// </summary>
        internal static string UrgencyToken(NotifyUrgency u) => u switch
        {
            NotifyUrgency.Low => "low",
            NotifyUrgency.Critical => "critical",
            _ => "normal"
        };

        /// <summary>
        /// Only Critical gets the error icon; Low and Normal share the information icon.
        /// </summary>
        internal static string IconForUrgency(NotifyUrgency u) => u switch
        {
            NotifyUrgency.Critical => "dialog-error",
            _ => "dialog-information"
        };

        /// <summary>
        /// Returns the first PATH entry that contains a file with this name, searching in PATH
        /// order. It tests existence only, not the execute bit, and skips empty entries from
        /// doubled separators. Example: PATH "/usr/local/bin::/usr/bin" checks
        /// /usr/local/bin/notify-send, then /usr/bin/notify-send.
        /// </summary>
        internal static string? LocateBinary(string name)
        {
            string? pathEnv = Environment.GetEnvironmentVariable("PATH");
            if (string.IsNullOrEmpty(pathEnv)) return null;
            // Uses ';' on Windows hosts and ':' elsewhere, matching each OS's PATH format.
            char sep = OperatingSystem.IsWindows() ? ';' : ':';
            foreach (string dir in pathEnv.Split(sep, StringSplitOptions.RemoveEmptyEntries))
            {
                string candidate = Path.Combine(dir, name);
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }

        // Resolve a localized string from the shared Identity.Net.Resource store, returning
        // the fallback when the key is missing or the lookup fails. Matching the Windows
        // toast wording keeps platform notifications consistent.
        private static string ResolveString(string key, string fallback)
        {
            try
            {
                string resolved = Identity.Net.Resource.GetString(key);
                // An empty result counts as missing, so a blank translation falls back to the
                // inline text instead of producing an empty toast.
                return !string.IsNullOrEmpty(resolved) ? resolved : fallback;
            }
            catch (Exception ex)
            {
                Logger.Warn($"LinuxNotificationService: resource '{key}' lookup failed: {ex.Message}", "[COMMON]");
                return fallback;
            }
        }

        private static string FormatDriveCount(int count)
        {
            // Zero and negative counts also yield "a drive"; only counts of 2 or more get a
            // number, for example 2 gives "2 drives".
            return count <= 1 ? "a drive" : $"{count} drives";
        }
    }
}
