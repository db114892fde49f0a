/*
 * Application settings. Install and log paths and the device's name, fingerprint, manufacturer and
 * model are read-only. Startup launch, update checks, WiFi and VPN auto-connect, split VPN debug
 * logging, VPN MTU and language are read-write.
 */
namespace MELRAVAN.Common.Platform
{
    public interface IAppConfig
    {
        string InstallationPath { get; } // Local App Data, where UI and Daemon are installed

        string LogPath { get; }

        bool LaunchAtStartup
        {
            get; set;
        }

        bool AutoCheckUpdate
        {
            get; set;
        }

        bool AutoReconnectWifi
        {
            get; set;
        }

        bool AutoConnectWifiOnStartup
        {
            get; set;
        }

        bool AutoConnectVpnOnStartup
        {
            get; set;
        }

        bool SplitVpnDebugLog
        {
            get; set;
        }

        /// <summary>
        /// The interface sets no range for this int, so any bound is left to the implementation.
        /// </summary>
        int VpnMtu
        {
            get; set;
        }

        string Language
        {
            get;
            set;
        }

        string DeviceName
        {
            get;
        }

        string FingerPrint
        {
            get;
        }

        string Manufacturer
        {
            get;
        }

        string Model
        {
            get;
        }

        /// <summary>
        /// Read-only, so this interface only reports whether secrets are protected.
        /// </summary>
        bool SecretsAreProtected
        {
            get;
        }
    }
}
