/*
 * Holds the wired-authentication credential for the Ethernet adapter found at construction and
 * keeps a matching profile installed through the platform network-auth service. RefreshInfo,
 * serialized by a semaphore, stops listening when HasResource is false; otherwise it reads the
 * certificate fingerprint, username and token from the global context into _authCred, updates
 * Connected and AuthSuccess, installs the profile when the recorded installed credential differs,
 * and subscribes to address changes. While subscribed, each change in the adapter's up state
 * recomputes AuthSuccess and raises OnEthernetChanged. The installed credential is recorded in the
 * current context, which is what later refreshes compare against.
 */
using Identity.Net.Utils;
using System.Net.NetworkInformation;
using MELRAVAN.Common;
using MELRAVAN.Common.Network;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.Feature.WiredAuth
{
    public class WiredAuthCred
    {
        public string CertFingerPrint { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// Value equality over all three fields, so a changed token (stored as Password) counts as
        /// a different credential and leads to a reinstall; a null string equals only null.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is not WiredAuthCred another)
                return false;

            return CertFingerPrint == another.CertFingerPrint
                   && Username == another.Username
                   && Password == another.Password;
        }

        public override int GetHashCode() => (CertFingerPrint, Username, Password).GetHashCode();

        public WiredAuthCred GetCopy()
        {
            return new WiredAuthCred()
            {
                CertFingerPrint = CertFingerPrint,
                Username = Username,
                Password = Password,
            };
        }

        public bool IsInvalid()
        {
            return CertFingerPrint.IsEmpty()
                   || Username.IsEmpty()
                   || Password.IsEmpty();
        }
    }

    internal class WiredAuthManager
    {
        /// <summary>
        /// Mutated in place by each refresh, so anything stored for later comparison has to be a
        /// copy.
        /// </summary>
        private WiredAuthCred _authCred = new();

        private string? _adpId;
        private string? _adpName;

        private bool _listening;
        private readonly SemaphoreSlim _sem = new(1, 1);

        public bool Connected;
        public bool AuthSuccess;
        public Action? OnEthernetChanged;

        public WiredAuthManager()
        {
            var adp = NetworkUtils.GetEthernetInterface();
            _adpId = adp?.Id?.Trim();
            _adpName = adp?.Name?.Trim();
        }

        public void RefreshInfo()
        {
            try
            {
                // Wait sits inside the try, so the finally releases the permit on every path,
                // including the early return below.
                _sem.Wait();

                if (!HasResource())
                {
                    if (_listening)
                        StopListen();
                    return;
                }

                var gc = PlatformServices.GlobalContext;
                _authCred.CertFingerPrint = gc?.GlobalCred?.WiredAuthInfo?.FingerPrint;
                _authCred.Username = gc?.UserCred?.WiredAuthInfo?.Username;
                _authCred.Password = gc?.UserCred?.Token;

                Connected = IsConnected();
                // Authentication is only queried when the link is up; a down link leaves
                // AuthSuccess false.
                AuthSuccess = Connected && IsAuthSuccess();

                // A missing installed credential compares unequal, so the first refresh attempts
                // an install.
                if (!IsCurProfileInstall())
                    SetProfile();

                if (!_listening)
                    StartListen();
            }
            catch (Exception e) { Logger.Error($"refresh port security info error: ", e, Logger.Tag.WIRED_AUTH); }
            finally { _sem.Release(); }
        }

        public bool HasResource()
        {
            return false;
        }

        private void SetProfile()
        {
            var naSvc = PlatformServices.NetworkAuth;
            if (naSvc is null)
            {
                Logger.Warn("INetworkAuthService not registered; skipping wired-auth profile install", Logger.Tag.WIRED_AUTH);
                return;
            }

            var result = naSvc.InstallProfile(_adpName, _authCred);
            Logger.Info($"install wired-auth profile result: {result?.IsSuccess}, {result?.Message}", Logger.Tag.WIRED_AUTH);
            // On failure nothing is recorded, so the next refresh tries again.
            if (result is not { IsSuccess: true })
                return;

            var curGc = PlatformServices.GlobalContext?.CurrentContext;
            // A copy is stored because _authCred keeps changing in place; storing the live object
            // would make IsCurProfileInstall true after the first install no matter what changed.
            if (curGc is not null)
                curGc.InstalledWiredAuthCred = _authCred.GetCopy();
        }

        public void ForceDisconnect()
        {
            RemoveProfile();
        }

        public void RemoveProfile()
        {
            if (_adpName.IsEmpty())
                return;

            var naSvc = PlatformServices.NetworkAuth;
            if (naSvc is null)
                return;

            var result = naSvc.RemoveProfile(_adpName);
            // The installed record is cleared only when removal succeeds, which makes the next
            // refresh install again.
            if (result is not { IsSuccess: true })
                return;

            var curGc = PlatformServices.GlobalContext?.CurrentContext;
            if (curGc is not null)
                curGc.InstalledWiredAuthCred = null;
        }

        private bool IsCurProfileInstall()
        {
            var curGc = PlatformServices.GlobalContext?.CurrentContext;
            return _authCred.Equals(curGc?.InstalledWiredAuthCred);
        }

        public bool IsAuthSuccess()
        {
            var naSvc = PlatformServices.NetworkAuth;
            return naSvc?.IsAuthSuccess(_adpId, _adpName) ?? false;
        }

        private bool IsConnected()
        {
            try
            {
                // Matches the adapter by Id ignoring case; a vanished adapter or a null _adpId
                // gives false.
                var ni = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => string.Equals(n.Id, _adpId, StringComparison.OrdinalIgnoreCase));
                return ni?.OperationalStatus == OperationalStatus.Up;
            }
            catch (Exception e) { Logger.Error("IsConnected check failed: ", e, Logger.Tag.WIRED_AUTH); }

            return false;
        }

        private void StartListen()
        {
            // Without an adapter id or a network monitor nothing subscribes and _listening stays
            // false, so the next refresh tries again.
            if (_adpId.IsEmpty()) return;

            var netMon = PlatformServices.NetworkMonitor;
            if (netMon is null)
                return;

            netMon.NetworkAddressChanged += OnNetworkAddressChanged;
            _listening = true;

            Logger.Info($"start listen Ethernet adapter connection", Logger.Tag.WIRED_AUTH);
        }

        private void StopListen()
        {
            if (!_listening)
                return;

            var netMon = PlatformServices.NetworkMonitor;
            if (netMon is null)
                return;

            netMon.NetworkAddressChanged -= OnNetworkAddressChanged;
            _listening = false;
        }

        private void OnNetworkAddressChanged(object? sender, EventArgs e)
        {
            try
            {
                var oriConnected = Connected;
                Connected = IsConnected();

                // Only transitions of the up state matter; address changes that keep the same
                // state are ignored.
                if (oriConnected == Connected)
                    return;

                Logger.Info($"Ethernet status changed: " +
                            $"from {(oriConnected ? "Connected" : "Disconnected")} " +
                            $"to {(Connected ? "Connected" : "Disconnected")}.",
                    Logger.Tag.WIRED_AUTH);

                AuthSuccess = Connected && IsAuthSuccess();
                OnEthernetChanged?.Invoke();
            }
            catch (Exception ex)
            {
                Logger.Error("OnEthernetConnectionChanged error: ", ex, Logger.Tag.WIRED_AUTH);
                // On failure the adapter is treated as down, so the next change that finds it up
                // counts as a transition.
                Connected = false;
            }
        }
    }
}
