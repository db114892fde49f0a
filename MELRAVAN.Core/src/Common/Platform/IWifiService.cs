/*
 * Managed WiFi: resource, config and backend checks, connection state and SSID, scanning with a
 * cached result, and connect, disconnect and cancel. It also gives radio and adapter state, with
 * events for connection, radio, adapter and scan state changes.
 */
using System;
using System.Threading.Tasks;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Error;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Network;
using Identity.Net;

namespace MELRAVAN.Common.Platform
{
    public interface IWifiService
    {
        bool HasWifiResource();

        void DisconnectOnRemoveCred(string siteId);

        bool HasException();
        bool Connected { get; }
        string Ssid { get; }
        event Action<bool, string> OnWifiConnectionChanged;

        event Action<bool> NotifyWifiRadioChanged;

        /// <summary>Fires with the scan state: true when a site scan starts, false when it completes.</summary>
        event Action<bool> ScanStateChanged;

        event Action<bool> NotifyWifiAdapterChanged;

        void UpdateWifiData();

        (bool IsAvailable, bool IsAdapterAvailable, bool IsRadioOn, bool ShouldEnable) GetVisibilityState();
        bool IsWifiConfigProperly();

        bool IsWifiBackendUnavailable();

        bool IsCurSiteWifiConnected();
        bool IsWifiAvailable();
        bool IsConnectedToCurrentSsid();

        /// <summary>
        /// An async probe, unlike the synchronous IsConnectedToCurrentSsid.
        /// </summary>
        Task<bool> ProbeManagedWifiConnectedAsync();

        /// <summary>
        /// The return says whether a cached scan result exists, and found holds it.
        /// </summary>
        bool TryGetCachedScanResult(out bool found);
        bool IsWifiAdapterAvailable();
        bool IsRadioOn();

        Task<bool> Scan();
        Task<Result> Connect();
        Task Disconnect();
        void CancelConnect();

        void TurnOnWifi();

        string GetConnectedSsid();
        string ConnectedSiteId { get; }

    }
}
