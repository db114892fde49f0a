using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Flurl;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Utils;

namespace MELRAVAN.Common.Utils
{
    public class Processor
    {
        private enum LaunchType
        {
            File,
            URL
        }

        // Internal seam: tests override the URL launcher so no browser opens.
        internal static void SetLauncherForTesting(IProcessLauncher launcher) => _testLauncher = launcher;
        internal static void ResetLauncherForTesting() => _testLauncher = null;
        private static IProcessLauncher _testLauncher;
        private static IProcessLauncher Launcher => _testLauncher ?? new DefaultProcessLauncher();

        /// <summary>
        /// Start a new process
        /// </summary>
        /// <param name="parameter">file path or web url</param>
        public static void Start(string parameter)
        {
            // A string Flurl accepts as a URL is only used to pick the wording of the failure log;
            // the launch itself is the same shell execute either way.
            LaunchType launchType = Url.IsValid(parameter) ? LaunchType.URL : LaunchType.File;
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(parameter);
                // Shell execute lets a document or web address open in its associated program;
                // without it only executables could be started.
                startInfo.UseShellExecute = true;
                // The returned Process is disposed at once, and it can be null when an existing
                // process handled the request.
                using (Process.Start(startInfo))
                {
                }
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, so callers never see an exception from a
                // launch.
                Logger.Error($"Processor launch {(launchType == LaunchType.URL ? "web url failed: " : "file failed: ")}", e);
            }
        }

        /// <summary>
        /// Launch a browser only with a well-formed absolute https URL; anything else is rejected.
        /// </summary>
        /// <param name="url">Candidate url.</param>
        public static void StartWebUrl(string url)
        {
            // Each rejection is logged with its reason and the method returns without launching,
            // so callers get no error.
            if (string.IsNullOrWhiteSpace(url))
            {
                HostGateLog.Reject(HostGateLog.Gate.ProcessLaunch, "url", "empty-value", url);
                return;
            }
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                HostGateLog.Reject(HostGateLog.Gate.ProcessLaunch, "url", "not-absolute-uri", url);
                return;
            }
            // Only https passes; http, file, mailto and custom schemes all stop here.
            if (uri.Scheme != Uri.UriSchemeHttps)
            {
                HostGateLog.Reject(HostGateLog.Gate.ProcessLaunch, "url", "scheme-not-https", url);
                return;
            }
            // This stays as a second guard even though an https URI is never a file or UNC path.
            if (uri.IsUnc || uri.IsFile)
            {
                HostGateLog.Reject(HostGateLog.Gate.ProcessLaunch, "url", "unc-or-file", url);
                return;
            }
            try
            {
                // The normalized absolute form is launched, not the caller's raw text.
                Launcher.Launch(uri.AbsoluteUri);
            }
            catch (Exception e)
            {
                Logger.Error("Processor StartWebUrl failed: ", e);
            }
        }

        public static void Start(string fileName, string args)
        {
            try
            {
                // No shell execute here, so fileName has to name something the system can run
                // directly.
                Process.Start(fileName, args);
            }
            catch (Exception e)
            {
                Logger.Error($"process {fileName} start error: ", e);
            }
        }

        /// <summary>
        /// Start a Process async, prefer to use this method to start a new process
        /// </summary>
        /// <param name="parameter">file path or web url</param>
        public static void StartAsync(string parameter)
        {
            // The task is not awaited; Start logs its own errors, so none are lost unobserved.
            Task.Run(() => Start(parameter));
        }

        /// <summary>
        /// Starts a new process based on the provided ProcessStartInfo.
        /// </summary>
        /// <param name="processStartInfo">The ProcessStartInfo containing the details of the process to start.</param>
        public static void Start(ProcessStartInfo processStartInfo)
        {
            try
            {
                // The returned Process is not disposed here, unlike the single-string overload.
                Process.Start(processStartInfo);
            }
            catch (Exception e)
            {
                Logger.Error("Processor start processInfo failed: ", e);
            }
        }
    }
}
