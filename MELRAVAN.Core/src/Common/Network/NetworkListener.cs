/*
 * Tracks gateway IPs from the platform network monitor and publishes two signals: OnNetworkChanged
 * when either gateway address changes, and OnNetworkAvailabilityChanged when effective
 * availability flips. Address-change events are debounced by two seconds, so a burst of them leads
 * to one re-read of the gateways. Effective availability is true while any managed WiFi transition
 * is open or a gateway exists, so callers wrap a deliberate reconnect in
 * BeginManagedWifiTransition and EndManagedWifiTransition to keep it from looking like an outage.
 * GetInstance returns a lazily created singleton unless a test override is set.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Identity.Net.Utils;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.Common.Network
{
    internal class NetworkListener : INetworkListener
    {
        private static readonly object _objLock = new object();
        private static NetworkListener _networkListener = null;
        private static INetworkListener _testOverride;

        public string WlanGatewayIp { get; set; }
        public string EthernetGatewayIp { get; set; }

        public Action OnNetworkChanged { get; set; }

        private CancellationTokenSource _cts = new CancellationTokenSource();

        // Effective network availability = managed transition counter OR raw cable state.
        private readonly object _availLock = new object();
        /// <summary>
        /// Count of Begin calls not yet matched by a completed End; the decrement is guarded so it
        /// never goes below zero.
        /// </summary>
        private int _managedWifiTransitions = 0;
        private bool _rawNetworkAvailable = true;
        /// <summary>
        /// Last value reported through OnNetworkAvailabilityChanged, or the initial true; fresh
        /// results are compared against it so the event fires only on a change.
        /// </summary>
        private bool _effectiveNetworkAvailable = true;

        private const int DebounceMs = 2000;

        // True while a managed WiFi reconnect is in progress or a gateway is present.
        public bool IsNetworkAvailable
        {
            get { lock (_availLock) { return _managedWifiTransitions > 0 || _rawNetworkAvailable; } }
        }

        // Fired on transitions of the effective availability (true -> false, false -> true).
        // Managed transitions and raw cable drops both feed into this event.
        public Action<bool> OnNetworkAvailabilityChanged { get; set; }

        private NetworkListener()
        {
            var monitor = PlatformServices.NetworkMonitor;
            if (monitor != null)
            {
                monitor.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
            }
            else
            {
                Logger.Warn(
                    "INetworkMonitor not registered - network change events disabled, gateway IPs unavailable",
                    "[COMMON]"
                );
            }
            // Gateways are read off the constructing thread, so until this finishes both IPs are
            // null and availability still reports its default of true.
            Task.Run(() =>
            {
                WlanGatewayIp = monitor?.GetWlanGatewayIp();
                EthernetGatewayIp = monitor?.GetEthernetGatewayIp();
                lock (_availLock)
                {
                    _rawNetworkAvailable = HasUnderlay(WlanGatewayIp, EthernetGatewayIp);
                    _effectiveNetworkAvailable = _managedWifiTransitions > 0 || _rawNetworkAvailable;
                }
            });
        }

        /// <summary>
        /// The unlocked read serves the common case cheaply, and the second check inside the lock
        /// stops two racing first callers from building two listeners.
        /// </summary>
        public static INetworkListener GetInstance()
        {
            if (_testOverride != null)
            {
                return _testOverride;
            }
            if(_networkListener != null)
            {
                return _networkListener;
            }
            lock(_objLock)
            {
                if(_networkListener == null)
                {
                    _networkListener = new NetworkListener();
                }
            }
            return _networkListener;
        }

        // Test-only: swap the instance returned by GetInstance() without touching the production singleton.
        internal static void SetInstanceForTesting(INetworkListener instance) => _testOverride = instance;
        internal static void ResetInstanceForTesting() => _testOverride = null;

        /// <summary>
        /// Lists the WLAN gateway first, then Ethernet, skipping any the IsEmpty check rejects; the
        /// log joins them with ", " or prints "null" when there are none.
        /// </summary>
        public System.Collections.Generic.List<string> GetGatewayIps()
        {
            var list = new System.Collections.Generic.List<string>();
            if (!WlanGatewayIp.IsEmpty()) list.Add(WlanGatewayIp);
            if (!EthernetGatewayIp.IsEmpty()) list.Add(EthernetGatewayIp);
            Logger.Info(
                "get gateway ips: " + (list.Any() ? list.Aggregate((first, second) => first + ", " + second) : "null"),
                "[COMMON]"
            );
            return list;
        }

        // True when either gateway differs from its previous value.
        internal static bool GatewaysChanged(string oldWlan, string oldEth, string newWlan, string newEth)
        {
            // Null and empty count as equal, so a gateway going from null to "" is not a change;
            // any other difference, compared ordinally, is.
            return !string.Equals(oldWlan ?? string.Empty, newWlan ?? string.Empty, StringComparison.Ordinal)
                || !string.Equals(oldEth  ?? string.Empty, newEth  ?? string.Empty, StringComparison.Ordinal);
        }

        internal static bool HasUnderlay(string wlanGw, string ethGw)
        {
            return !string.IsNullOrEmpty(wlanGw) || !string.IsNullOrEmpty(ethGw);
        }

        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            // Cancelling the previous token stops its continuation if the delay has not yet
            // elapsed, so only the last event of a burst re-reads the gateways.
            _cts.Cancel();
            _cts = new CancellationTokenSource();
            Task.Delay(DebounceMs).ContinueWith(task =>
            {
                var monitor = PlatformServices.NetworkMonitor;
                var newWlan = monitor?.GetWlanGatewayIp();
                var newEth  = monitor?.GetEthernetGatewayIp();
                // Compared against the stored values before they are overwritten below, or no
                // change could be detected.
                bool triggered = GatewaysChanged(WlanGatewayIp, EthernetGatewayIp, newWlan, newEth);
                bool rawAvailable = HasUnderlay(newWlan, newEth);
                WlanGatewayIp = newWlan;
                EthernetGatewayIp = newEth;
                Logger.Info($"network changed, current network status: wlan gw = {newWlan?.Replace(".", "_")}, " +
                    $"ethernet gw = {newEth?.Replace(".", "_")}, changed = {triggered}, raw available = {rawAvailable}",
                    "[COMMON]");
                // The gateways are stored before handlers run, so a handler reading WlanGatewayIp
                // or EthernetGatewayIp sees the new values; OnNetworkChanged also fires before the
                // availability event.
                if (triggered)
                {
                    OnNetworkChanged?.Invoke();
                }
                SetRawAvailability(rawAvailable);
            }, _cts.Token);
        }

        private void SetRawAvailability(bool raw)
        {
            lock (_availLock) { _rawNetworkAvailable = raw; }
            RecomputeAndFireAvailability();
        }

        /// <summary>
        /// The flag is compared and updated under the lock so each transition fires once, while the
        /// handler runs outside the lock. Example: raw false with no open transitions gives false;
        /// if true was the last value reported, handlers receive false once.
        /// </summary>
        private void RecomputeAndFireAvailability()
        {
            bool newEffective;
            bool fire;
            lock (_availLock)
            {
                newEffective = _managedWifiTransitions > 0 || _rawNetworkAvailable;
                fire = newEffective != _effectiveNetworkAvailable;
                if (fire) _effectiveNetworkAvailable = newEffective;
            }
            if (fire) OnNetworkAvailabilityChanged?.Invoke(newEffective);
        }

        // Increment the managed-WiFi-transition counter BEFORE initiating a managed reconnect.
        // Pairs with EndManagedWifiTransition. Concurrent calls are counted; availability is held
        // true until the last outstanding transition has ended and the debounce settles.
        public void BeginManagedWifiTransition()
        {
            // Example: the cable is gone and effective is false; the counter goes from 0 to 1,
            // effective becomes true and handlers receive true.
            lock (_availLock) { _managedWifiTransitions++; }
            RecomputeAndFireAvailability();
        }

        // Decrement the managed-WiFi-transition counter AFTER the managed reconnect completes.
        // A ~2 s debounce lets the OS network-change event settle before re-evaluating,
        // capturing the new gateway IPs, and recomputing availability.
        public void EndManagedWifiTransition()
        {
            // The decrement waits for the delay, so availability stays true while the network
            // settles; if the last transition ends with no gateway, handlers then receive false.
            // No token is passed, so a later address-change event does not cancel this.
            Task.Delay(DebounceMs).ContinueWith(_ =>
            {
                var monitor = PlatformServices.NetworkMonitor;
                var newWlan = monitor?.GetWlanGatewayIp();
                var newEth = monitor?.GetEthernetGatewayIp();
                WlanGatewayIp = newWlan;
                EthernetGatewayIp = newEth;
                lock (_availLock)
                {
                    if (_managedWifiTransitions > 0) _managedWifiTransitions--;
                    _rawNetworkAvailable = HasUnderlay(newWlan, newEth);
                }
                RecomputeAndFireAvailability();
            }, TaskScheduler.Default);
        }
    }
}
