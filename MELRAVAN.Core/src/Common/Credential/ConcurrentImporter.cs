/*
 * Imports a credential either over the LAN or through a remote console connection, racing a LAN
 * readiness check against the remote connect and taking whichever path the race and settings
 * allow. Import is the entry point: it goes straight to the remote importer when only remote
 * import is enabled, and otherwise runs ImportCore. ImportCore records in _useRemoteImport whether
 * it fell through to the remote path. Import's finally block passes that flag and the outcome to
 * the remote importer's CompleteImport.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MELRAVAN.Common.ConsoleConnection;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.Common.Credential
{
    internal class ConcurrentImporter
    {
        private LanImporter _lanImporter;
        private RemoteImporter _remoteImporter;

        /// <summary>
        /// Set only when ImportCore falls through to the remote path, so it stays false after a LAN
        /// return or an exception thrown before that point.
        /// </summary>
        private bool _useRemoteImport = false;

        public ConcurrentImporter(string code, (string, string) pubKeys)
        {
            _lanImporter = new LanImporter(code, pubKeys);
            _remoteImporter = new RemoteImporter(code, pubKeys);
        }

        private async Task<bool> ImportCore()
        {
            // Both tasks start at once on the thread pool; WhenAny returns as soon as either ends,
            // and does not throw even if that task faulted.
            var lanCheckTask = Task.Run(_lanImporter.CheckIfCanImport);
            var remoteConnectTask = Task.Run(_remoteImporter.ConnectConsole);
            await Task.WhenAny(lanCheckTask, remoteConnectTask);
            // With forced LAN import, or when the remote connect ended first without a connection,
            // the LAN check is awaited to completion so the remote path cannot win the race.
            if ((_lanImporter.IsForceLanImport() || remoteConnectTask is { IsCompletedSuccessfully: true, Result: false })
                && !lanCheckTask.IsCompleted)
            {
                await lanCheckTask;
            }

            // The LAN check can still be running here only when forced LAN is off and the remote
            // connect either succeeded with true or faulted; in that case the LAN result is
            // ignored.
            if (lanCheckTask.IsCompleted)
            {
                Logger.Info("can lan import: " + lanCheckTask.Result, "[CREDENTIAL]");
                if (lanCheckTask.Result)
                {
                    return await _lanImporter.DownloadCredential();
                }
                else if (_lanImporter.IsForceLanImport())
                {
                    // A forced LAN import whose check failed gives up here without trying the
                    // remote path.
                    _lanImporter.LoadCredWifiRequired();
                    await Task.Delay(500);
                    return false;
                }
            }

            _useRemoteImport = true;
            ImportCredStats importCredStats = PlatformServices.ImportContext?.ImportCredStats;
            if (importCredStats != null)
            {
                importCredStats.IsLan = false;
            }
            // Blocks the calling thread rather than awaiting, because the remote connect may still
            // be running after the race.
            SpinWait.SpinUntil(() => remoteConnectTask.IsCompleted);
            if (!_remoteImporter.ConsoleConnected)
            {
                return false;
            }
            return _remoteImporter.DownloadCredential();
        }

        public async Task<bool> Import()
        {
            if (FileHelper.IsOnlyRemoteImportEnable())
            {
                return _remoteImporter.Import();
            }

            var success = false;
            Logger.Info("start concurrent lan and remote import...", "[CREDENTIAL]");
            try
            {
                success = await ImportCore();
                return success;
            }
            catch (Exception e)
            {
                Logger.Error("concurrent import error: ", e, "[CREDENTIAL]");
                return false;
            }
            finally 
            {
                // Runs on every exit from the try block; if ImportCore threw, success is still
                // false because the assignment never ran.
                _remoteImporter.CompleteImport(success, _useRemoteImport);
            }
        }
    }
}
