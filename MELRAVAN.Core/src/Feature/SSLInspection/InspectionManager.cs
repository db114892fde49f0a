/*
 * Keeps the SSL inspection certificate from the global credentials installed on this machine and
 * reports its fingerprint to the console. CheckCertInstallState runs one check at a time. When the
 * certificate is missing, the check writes it to a file, sends an install request and
 * force-reports. When it is present, the check reports only if the reported fingerprint differs
 * from the installed one. Reporting tries the LAN console first and then a remote connection, each
 * throttled by its own interval timer unless forced. Installed and reported fingerprints live in
 * the shared global context, which is how later checks detect a pending report.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Identity.Net.Utils;

using MELRAVAN.Common;
using MELRAVAN.Common.Network;
using MELRAVAN.Common.ConsoleConnection;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.Pipes;

namespace MELRAVAN.Feature.SSLInspection
{
    class InspectionManager
    {
        /// <summary>
        /// A count of one lets a single check run at a time, and WaitOne blocks the calling thread
        /// until the running check releases it in its finally block.
        /// </summary>
        private Semaphore _sem = new Semaphore(1, 1);

        private InspectionManager() {}

        /// <summary>
        /// The first test is a lock-free fast path, and the second test inside the lock keeps two
        /// racing first callers from creating two instances.
        /// </summary>
        public static InspectionManager GetInstance()
        {
            if (_inspectManager != null)
            {
                return _inspectManager;
            }

            lock (_objLock)
            {
                if (_inspectManager == null)
                {
                    _inspectManager = new InspectionManager();
                }
            }

            return _inspectManager;
        }

        public bool HasSslResource()
        {
            var gc = PlatformServices.GlobalContext;
            // If the helper finds any of these settings invalid, the user has no SSL resource;
            // past this check the code dereferences them directly.
            if (TypeExtension.IsInvalid(new object[] { gc?.GlobalCred?.SslInspection, gc?.UserCred?.SslInspection, gc?.GlobalCred?.SslInspection?.FingerPrint }))
            {
                return false;
            }
            
            // Assignment to all users or to this user grants the resource without a group check,
            // and otherwise group membership decides.
            if ((gc.GlobalCred.SslInspection.AllUsers || gc.UserCred.SslInspection.IsByUser))
            {
                return true;
            }

            return UserGroupManager.IsUserUnderResourceGroup(gc.UserCred.Groups,
                gc.GlobalCred.SslInspection.Groups, gc.GlobalCred.UserGroups);
        }

        private async Task CheckIfInstall()
        {
            var gc = PlatformServices.GlobalContext;
            var fingerprint = gc?.GlobalCred?.SslInspection?.FingerPrint;
            var installed = IsCertInstalled(fingerprint);
            // InstalledCertFinger holds the fingerprint only while the certificate is present and
            // is null otherwise, so CheckIfReport compares against the real state.
            if (gc != null) { gc.InstalledCertFinger = installed ? fingerprint : null; }
            if (installed)
            {
                await CheckIfReport();
                return;
            }

            Logger.Info("need to install ssl inspection cert", "[SSL]");
            var cert = gc?.GlobalCred?.SslInspection?.Certificate;
            // The forced report runs even if installation fails, in which case it carries the
            // now-null InstalledCertFinger.
            installed = InstallCert(cert, fingerprint);
            if (gc != null) { gc.InstalledCertFinger = installed ? fingerprint : null; }

            await Report(true);
        }

        private async Task CheckIfReport()
        {
            var gc = PlatformServices.GlobalContext;
            var reportedFingerprint = gc?.ReportedCertFinger;
            var installedFingerprint = gc?.InstalledCertFinger;
            if (reportedFingerprint == null && installedFingerprint == null)
            {
                return;
            }

            // Reported "AB" with installed "AB" skips the report. Reported null with installed
            // "AB" reports, and so does reported "AB" with installed null after the certificate is
            // gone.
            if (reportedFingerprint?.Equals(installedFingerprint) == true)
            {
                return;
            }

            Logger.Info("need to report certificate install state", "[SSL]");
            // This report is not forced, so either timer may skip its path until its interval
            // passes.
            await Report(false);
        }

        public async Task CheckCertInstallState()
        {
            try
            {
                _sem.WaitOne();
                await CheckIfInstall();
            }
            catch (Exception ex)
            {
                Logger.Error("check if install cert error, ", ex, "[SSL]");
            }
            finally
            {
                _sem.Release();
            }
        }

        public bool IsCertInstalled()
        {
            return IsCertInstalled(PlatformServices.GlobalContext?.GlobalCred?.SslInspection?.FingerPrint);
        }

        private bool IsCertInstalled(string fingerprint)
        {
            if (fingerprint.IsEmpty())
            {
                return false;
            }
            // Normalizes "ab:cd:ef" to "ABCDEF" before asking the certificate manager.
            fingerprint = fingerprint.Replace(":", "").ToUpper();
            return PlatformServices.CertificateManager?.IsCertInstalled(fingerprint) ?? false;
        }

        private bool InstallCert(string cert, string fingerprint)
        {
            // The install request takes a file path, so the certificate text is written to the app
            // data folder and deleted once the request returns.
            var path = System.IO.Path.Combine(FileHelper.GetStandardAppDataPath(), "BrariRia SSL Certificate.cer");
            System.IO.File.WriteAllText(path, cert);
            var installed = CertInstallData.SendCertInstallRequest(new CertInstallData() { Install = true, Path = path, FingerPrint = fingerprint });
            System.IO.File.Delete(path);
            return installed;
        }

        private async Task Report(bool forceReport)
        {
            Logger.Info("report cert installed...", "[SSL]");
            if (await ReportCore(forceReport))
            {
                // in case of report failed, wait for next time
                var gc = PlatformServices.GlobalContext;
                if (gc != null) { gc.ReportedCertFinger = gc.InstalledCertFinger; }
            }
        }

        private async Task<bool> ReportCore(bool forceReport)
        {
            // Both paths send a one-item list holding this installed fingerprint.
            var fingerprint = PlatformServices.GlobalContext?.InstalledCertFinger;

            // The remote path is tried only when the LAN path is unusable, throttled or fails.
            if (await ReportViaLAN(forceReport, fingerprint))
            {
                return true;
            }

            if (await ReportViaRemote(forceReport, fingerprint))
            {
                return true;
            }

            Logger.Warn("try report installed certs failed", "[SSL]");
            return false;
        }

        /// <summary>
        /// A true result from CheckIfNotRefresh skips the LAN report, and the force flag is passed
        /// through to that check.
        /// </summary>
        private readonly RefreshIntervalTimer _lanReportTimer = new RefreshIntervalTimer("ssl lan report", Constants.SSL_REPORT_LAN_INTERVAL_LIMIT);
        private async Task<bool> ReportViaLAN(bool force, string fingerprint)
        {
            var gc = PlatformServices.GlobalContext;
            var lda = gc?.GetCurrentLocalAccessData();
            var deviceId = gc?.ImportCredDeviceId;
            // The LAN route needs both the local access data and the imported device id.
            if (TypeExtension.IsInvalid(new object[] { lda, deviceId }) || lda.IsInvalid())
            {
                return false;
            }

            if (_lanReportTimer.CheckIfNotRefresh(force))
            {
                return false;
            }

            // The request goes to lda.ip with lda.token only when the console is reachable over
            // the LAN.
            if (!await LocalConnector.CheckIfUnderConsoleLAN(lda))
            {
                return false;
            }

            var api = PlatformServices.UidApi;
            if (api == null)
            {
                return false;
            }

            var res = await api.PostSslCertInstalled(lda.ip, deviceId, lda.token, new List<string>() { fingerprint });
            Logger.Info("report installed certs via LAN result: " + res?.msg, "[SSL]");
            // A null response counts as failure.
            return res?.IsSuccess ?? false;
        }
        
        private readonly RefreshIntervalTimer _remoteReportTimer = new RefreshIntervalTimer("ssl remote report", Constants.SSL_REPORT_REMOTE_INTERVAL_LIMIT);
        private async Task<bool> ReportViaRemote(bool force, string fingerprint)
        {
            var deviceId = PlatformServices.GlobalContext?.ImportCredDeviceId;
            if (deviceId.IsEmpty())
            {
                return false;
            }

            if (_remoteReportTimer.CheckIfNotRefresh(force))
            {
                return false;
            }

            // Opening an IdentityUser connection needs a user token, so an empty one ends the
            // remote attempt.
            var userToken = await UserTokenManager.Instance.GetUserTokenId();
            if (userToken.IsEmpty())
            {
                return false;
            }

            var connector = new RemoteConnector(userToken, ConnectionType.IdentityUser);
            try
            {
                if (!await connector.Connect())
                {
                    return false;
                }

                var url = UrlController.GetCertInstalledProxyUrl();
                var requestData = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    deviceId = deviceId,
                    fingerprints = new List<string>() { fingerprint },
                });
                Logger.Debug($"remorte report, url: {url}, deviceId: {deviceId}, fingerprint: {fingerprint}", "[SSL]");
                if (!connector.SendMsg(url, requestData, 20000))
                {
                    return false;
                }

                // After a successful send, the reply body is read from LastRequestResult and
                // parsed as a JSON result.
                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonResult<string>>(connector.LastRequestResult);
                Logger.Info($"report installed certs via remote {result}", "[SSL]");
                return result?.IsSuccess ?? false;
            }
            catch (Exception ex)
            {
                Logger.Error("report installed certs via remote error: ", ex, "[SSL]");
                return false;
            }
            finally
            {
                // Runs on every exit once the connector exists, including early returns and caught
                // errors.
                await connector.Disconnect();
            }
        }

        /// <summary>
        /// Guards the lazy singleton creation in GetInstance.
        /// </summary>
        private static readonly object _objLock = new();
        private static InspectionManager _inspectManager = null;
    }
}
