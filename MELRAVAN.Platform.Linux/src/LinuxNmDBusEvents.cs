/*
 * Watches NetworkManager over the system D-Bus and turns its signals into .NET events about Wi-Fi,
 * and also offers a few request/reply calls on active connections and saved profiles. StartAsync
 * opens the connection, registers five signal matches and then lists the devices to seed a set of
 * Wi-Fi device paths. The device-added, device-removed and state-changed handlers share that set
 * and filter on it. Public lookups start the object on demand, and handlers check the disposed
 * flag before raising events. Failures are logged and swallowed, so callers get empty, null or
 * no-op results rather than exceptions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;

namespace MELRAVAN.Platform.Linux;

/// <summary>
/// Each outgoing call is built by a Build method that writes a method-call header and its
/// arguments, and each reply or signal body is parsed by a static Read function passed to the
/// connection.
/// </summary>
public sealed class LinuxNmDBusEvents : IAsyncDisposable
{
    private const string NmService = "org.freedesktop.NetworkManager";
    private const string NmRootPath = "/org/freedesktop/NetworkManager";
    private const string NmInterface = NmService;
    private const string NmDeviceInterface = "org.freedesktop.NetworkManager.Device";
    private const string NmDeviceWirelessInterface = "org.freedesktop.NetworkManager.Device.Wireless";
    private const string NmActiveConnInterface = "org.freedesktop.NetworkManager.Connection.Active";
    private const string NmSettingsConnInterface = "org.freedesktop.NetworkManager.Settings.Connection";
    private const string DBusPropertiesInterface = "org.freedesktop.DBus.Properties";

    internal const string NmWirelessConnectionType = "802-11-wireless";
    /// <summary>
    /// NetworkManager reports the device type as 2 for Wi-Fi. Only device state 100 counts as
    /// connected, so every other state, including intermediate ones, reads as not connected.
    /// </summary>
    internal const uint NmDeviceTypeWifi = 2;
    internal const uint NmDeviceStateActivated = 100;
    internal const uint NmDeviceStateDisconnected = 30;

    private Connection? _conn;
    /// <summary>
    /// Both flags are volatile because the signal handlers and the fast path in StartAsync read
    /// them without taking the start gate.
    /// </summary>
    private volatile bool _started;
    private volatile bool _disposed;
    /// <summary>
    /// Used as a concurrent set; the byte value is ignored. Discovery and OnDeviceAddedAsync add to
    /// it, the DeviceRemoved handler removes from it, and the StateChanged handler reads it,
    /// possibly on different threads.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _wifiDevicePaths = new ConcurrentDictionary<string, byte>();
    /// <summary>
    /// Serializes StartAsync and DisposeAsync so a start cannot overlap a dispose or another start.
    /// </summary>
    private readonly SemaphoreSlim _startGate = new SemaphoreSlim(1, 1);

    public event Action<bool>? WirelessEnabledChanged;
    public event Action<bool>? NetworkingEnabledChanged;
    public event Action<bool>? WifiAdapterChanged;
    public event Action<bool>? WifiConnectionStateChanged;
    public event Action? WifiScanCompleted;

    public bool IsStarted => _started;

    public async Task<bool> StartAsync()
    {
        // Checked here without the lock for speed, then checked again under the gate because
        // another caller may have finished starting while this one waited.
        if (_started) return true;

        await _startGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_started) return true;
            // Once disposed, the object never starts again, so later lookups return their empty
            // results.
            if (_disposed) return false;

            _conn = new Connection(Address.System);
            await _conn.ConnectAsync().ConfigureAwait(false);

            // Subscriptions are registered before discovery, so a device that appears during
            // discovery still arrives through DeviceAdded. TryAdd ignores a path that is already
            // known.
            await SubscribeNmPropertiesChangedAsync().ConfigureAwait(false);
            await SubscribeDeviceAddedAsync().ConfigureAwait(false);
            await SubscribeDeviceRemovedAsync().ConfigureAwait(false);
            await SubscribeDeviceStateChangedAsync().ConfigureAwait(false);
            await SubscribeWirelessPropertiesChangedAsync().ConfigureAwait(false);
            // Discovery catches its own errors, so start still succeeds with an empty or partial
            // device set if enumeration fails.
            await DiscoverWifiDevicesAsync().ConfigureAwait(false);

            // Set only after every subscription succeeded; handlers and lookups rely on a non-null
            // connection once this is true.
            _started = true;
            MELRAVAN.Common.Logger.Info("LinuxNmDBusEvents: started; subscribed to NetworkManager signals", "[WIFI]");
            return true;
        }
        catch (Exception ex)
        {
            MELRAVAN.Common.Logger.Warn("LinuxNmDBusEvents: startup failed; events will stay dormant", ex, "[WIFI]");
            // Tearing the connection down while both flags stay false lets a later public call
            // retry StartAsync from scratch.
            DisposeConnection();
            return false;
        }
        finally
        {
            _startGate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _startGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Repeated calls return early, so disposing twice is harmless.
            if (_disposed) return;
            _disposed = true;
            DisposeConnection();
            // Handlers already queued may still run, but they test _disposed and return without
            // raising events.
            _started = false;
        }
        finally
        {
            _startGate.Release();
        }
    }

    private void DisposeConnection()
    {
        try
        {
            // An already-disposed connection is ignored silently; any other dispose error is only
            // logged. The finally block always leaves _conn null.
            _conn?.Dispose();
        }
        catch (ObjectDisposedException) { }
        catch (Exception ex)
        {
            MELRAVAN.Common.Logger.Warn("LinuxNmDBusEvents: D-Bus connection dispose failed", ex, "[WIFI]");
        }
        finally
        {
            _conn = null;
        }
    }

    #region Pure extraction helpers

    /// <summary>
    /// Null means there is nothing to report: a different interface, no dictionary, no
    /// WirelessEnabled key, or a value that is not a boolean. For example, interface
    /// "org.freedesktop.NetworkManager" with {"WirelessEnabled": true} gives true, while the same
    /// dictionary under the Device interface gives null.
    /// </summary>
    internal static bool? ExtractWirelessEnabled(string interfaceName, IDictionary<string, VariantValue>? changed)
    {
        if (!string.Equals(interfaceName, NmInterface, StringComparison.Ordinal)) return null;
        if (changed is null) return null;
        if (!changed.TryGetValue("WirelessEnabled", out var value)) return null;
        try { return value.GetBool(); }
        catch (InvalidCastException) { return null; }
    }

    /// <summary>
    /// Only whether LastScan is present matters to the caller. Its numeric value is never compared,
    /// so any reported change of LastScan counts as a finished scan.
    /// </summary>
    internal static long? ExtractLastScan(string interfaceName, IDictionary<string, VariantValue>? changed)
    {
        if (!string.Equals(interfaceName, NmDeviceWirelessInterface, StringComparison.Ordinal)) return null;
        if (changed is null) return null;
        if (!changed.TryGetValue("LastScan", out var value)) return null;
        try { return value.GetInt64(); }
        catch (InvalidCastException) { return null; }
    }

    internal static bool? ExtractNetworkingEnabled(string interfaceName, IDictionary<string, VariantValue>? changed)
    {
        if (!string.Equals(interfaceName, NmInterface, StringComparison.Ordinal)) return null;
        if (changed is null) return null;
        if (!changed.TryGetValue("NetworkingEnabled", out var value)) return null;
        try { return value.GetBool(); }
        catch (InvalidCastException) { return null; }
    }

    internal static bool IsWifiDeviceType(uint nmDeviceType) => nmDeviceType == NmDeviceTypeWifi;

    internal static bool IsConnectedState(uint nmState) => nmState == NmDeviceStateActivated;

    /// <summary>
    /// True only when exactly one side is the activated state. Old 30 and new 100 gives true and
    /// reports connected; old 100 and new 70 gives true and reports disconnected; old 50 and new 70
    /// gives false, so nothing is raised.
    /// </summary>
    internal static bool IsConnectedBoundaryCrossing(uint oldState, uint newState)
        => IsConnectedState(newState) != IsConnectedState(oldState);

    #endregion

    #region D-Bus subscription

    private async Task SubscribeNmPropertiesChangedAsync()
    {
        // Limited to the root object's path, so these PropertiesChanged signals carry
        // NetworkManager's own global properties.
        var match = new MatchRule
        {
            Type = MessageType.Signal,
            Sender = NmService,
            Path = NmRootPath,
            Interface = DBusPropertiesInterface,
            Member = "PropertiesChanged"
        };

        await _conn!.AddMatchAsync(match, ReadPropertiesChanged, (ex, value, rs, hs) =>
        {
            if (ex is not null) { MELRAVAN.Common.Logger.Warn("NM props-changed handler error", ex, "[WIFI]"); return; }
            if (_disposed) return;
            // One signal may change both properties, so each is extracted separately. Each invoke
            // has its own try so a throwing subscriber cannot block the other event.
            var ws = ExtractWirelessEnabled(value.Interface, value.Changed);
            if (ws is not null)
            {
                try { WirelessEnabledChanged?.Invoke(ws.Value); }
                catch (Exception h) { MELRAVAN.Common.Logger.Warn("WirelessEnabledChanged handler threw", h, "[WIFI]"); }
            }
            var ne = ExtractNetworkingEnabled(value.Interface, value.Changed);
            if (ne is not null)
            {
                try { NetworkingEnabledChanged?.Invoke(ne.Value); }
                catch (Exception ex2) { MELRAVAN.Common.Logger.Warn("NetworkingEnabledChanged handler threw", ex2, "[WIFI]"); }
            }
        }, null, null, false, true).ConfigureAwait(false);
    }

    private async Task SubscribeDeviceAddedAsync()
    {
        var match = new MatchRule
        {
            Type = MessageType.Signal,
            Sender = NmService,
            Path = NmRootPath,
            Interface = NmInterface,
            Member = "DeviceAdded"
        };

        await _conn!.AddMatchAsync(match, ReadObjectPath, (ex, path, rs, hs) =>
        {
            if (ex is not null) { MELRAVAN.Common.Logger.Warn("NM DeviceAdded handler error", ex, "[WIFI]"); return; }
            if (_disposed) return;
            // Fire-and-forget, because the device type needs another D-Bus round trip.
            // OnDeviceAddedAsync catches its own exceptions, so the discarded task does not fault
            // unobserved.
            _ = OnDeviceAddedAsync(path);
        }, null, null, false, true).ConfigureAwait(false);
    }

    private async Task SubscribeDeviceRemovedAsync()
    {
        var match = new MatchRule
        {
            Type = MessageType.Signal,
            Sender = NmService,
            Path = NmRootPath,
            Interface = NmInterface,
            Member = "DeviceRemoved"
        };

        await _conn!.AddMatchAsync(match, ReadObjectPath, (ex, path, rs, hs) =>
        {
            if (ex is not null) { MELRAVAN.Common.Logger.Warn("NM DeviceRemoved handler error", ex, "[WIFI]"); return; }
            if (_disposed) return;
            // Only tracked Wi-Fi paths react, so removal of any other device is ignored. The
            // adapter event reports whether any Wi-Fi device remains, then a disconnect is always
            // raised.
            if (_wifiDevicePaths.TryRemove(path, out _))
            {
                var anyWifiLeft = !_wifiDevicePaths.IsEmpty;
                try { WifiAdapterChanged?.Invoke(anyWifiLeft); }
                catch (Exception h) { MELRAVAN.Common.Logger.Warn("WifiAdapterChanged handler threw", h, "[WIFI]"); }
                try { WifiConnectionStateChanged?.Invoke(false); }
                catch (Exception h) { MELRAVAN.Common.Logger.Warn("WifiConnectionStateChanged (device-removed) handler threw", h, "[WIFI]"); }
            }
        }, null, null, false, true).ConfigureAwait(false);
    }

    private async Task SubscribeDeviceStateChangedAsync()
    {
        // No Path is set, so this matches StateChanged from every device; the handler keeps only
        // paths in the Wi-Fi set.
        var match = new MatchRule
        {
            Type = MessageType.Signal,
            Sender = NmService,
            Interface = NmDeviceInterface,
            Member = "StateChanged"
        };

        await _conn!.AddMatchAsync(match, ReadDeviceStateChanged, (ex, value, rs, hs) =>
        {
            if (ex is not null) { MELRAVAN.Common.Logger.Warn("NM device-state handler error", ex, "[WIFI]"); return; }
            if (_disposed) return;
            // Paths are compared against the set, so a Wi-Fi device missed by discovery or
            // DeviceAdded never produces connection events.
            if (!_wifiDevicePaths.ContainsKey(value.DevicePath)) return;
            if (!IsConnectedBoundaryCrossing(value.OldState, value.NewState)) return;
            try { WifiConnectionStateChanged?.Invoke(IsConnectedState(value.NewState)); }
            catch (Exception ex2) { MELRAVAN.Common.Logger.Warn("WifiConnectionStateChanged handler threw", ex2, "[WIFI]"); }
        }, null, null, false, true).ConfigureAwait(false);
    }

    private async Task SubscribeWirelessPropertiesChangedAsync()
    {
        // Arg0 matches the first signal argument, the interface name, so only wireless-device
        // property changes arrive, from any device path whether tracked or not.
        var match = new MatchRule
        {
            Type = MessageType.Signal,
            Sender = NmService,
            Interface = DBusPropertiesInterface,
            Member = "PropertiesChanged",
            Arg0 = NmDeviceWirelessInterface
        };

        await _conn!.AddMatchAsync(match, ReadPropertiesChanged, (ex, value, rs, hs) =>
        {
            if (ex is not null) { MELRAVAN.Common.Logger.Warn("NM wireless-props-changed handler error", ex, "[WIFI]"); return; }
            if (_disposed) return;
            var lastScan = ExtractLastScan(value.Interface, value.Changed);
            if (lastScan is not null)
            {
                try { WifiScanCompleted?.Invoke(); }
                catch (Exception h) { MELRAVAN.Common.Logger.Warn("WifiScanCompleted handler threw", h, "[WIFI]"); }
            }
        }, null, null, false, true).ConfigureAwait(false);
    }

    #endregion

    #region Device enumeration

    private async Task DiscoverWifiDevicesAsync()
    {
        try
        {
            var paths = await CallGetDevicesAsync().ConfigureAwait(false);
            foreach (var path in paths)
            {
                // Devices are queried one at a time. If one call throws, the loop stops, but paths
                // already added stay in the set.
                var type = await CallGetDeviceTypeAsync(path).ConfigureAwait(false);
                if (IsWifiDeviceType(type))
                {
                    _wifiDevicePaths.TryAdd(path, 0);
                }
            }
            if (_wifiDevicePaths.Count > 0)
            {
                MELRAVAN.Common.Logger.Info($"LinuxNmDBusEvents: discovered {_wifiDevicePaths.Count} wifi device(s)", "[WIFI]");
            }
        }
        catch (Exception ex)
        {
            MELRAVAN.Common.Logger.Warn("LinuxNmDBusEvents: device discovery failed", ex, "[WIFI]");
        }
    }

    private async Task OnDeviceAddedAsync(string path)
    {
        try
        {
            var type = await CallGetDeviceTypeAsync(path).ConfigureAwait(false);
            if (!IsWifiDeviceType(type)) return;

            // TryAdd returns false for a path already known, for instance one found at start, so
            // no duplicate adapter event is raised.
            if (_wifiDevicePaths.TryAdd(path, 0))
            {
                try { WifiAdapterChanged?.Invoke(true); }
                catch (Exception h) { MELRAVAN.Common.Logger.Warn("WifiAdapterChanged handler threw", h, "[WIFI]"); }
            }
        }
        catch (Exception ex)
        {
            MELRAVAN.Common.Logger.Warn("OnDeviceAddedAsync(" + path + ") failed", ex, "[WIFI]");
        }
    }

    private async Task<List<string>> CallGetDevicesAsync()
    {
        var msg = BuildGetDevicesCall();
        return await _conn!.CallMethodAsync(msg, ReadObjectPathArray).ConfigureAwait(false);
    }

    private MessageBuffer BuildGetDevicesCall()
    {
        using var writer = _conn!.GetMessageWriter();
        // GetDevices takes no arguments, so the header carries no signature and the body is empty.
        writer.WriteMethodCallHeader(NmService, NmRootPath, NmInterface, "GetDevices");
        return writer.CreateMessage();
    }

    private async Task<uint> CallGetDeviceTypeAsync(string devicePath)
    {
        var msg = BuildGetDeviceTypeCall(devicePath);
        return await _conn!.CallMethodAsync(msg, ReadVariantUInt32).ConfigureAwait(false);
    }

    private MessageBuffer BuildGetDeviceTypeCall(string devicePath)
    {
        using var writer = _conn!.GetMessageWriter();
        // Properties.Get takes two strings, the interface name and the property name. The reply is
        // a single variant, unwrapped by ReadVariantUInt32.
        writer.WriteMethodCallHeader(
            destination: NmService,
            path: devicePath,
            @interface: DBusPropertiesInterface,
            member: "Get",
            signature: "ss");
        writer.WriteString(NmDeviceInterface);
        writer.WriteString("DeviceType");
        return writer.CreateMessage();
    }

    #endregion

    #region Active-connection / profile lookups

    public async Task<List<(string Id, string ActiveConnectionPath)>> GetActiveWirelessConnectionsAsync()
    {
        var result = new List<(string, string)>();
        try
        {
            // Starts on demand; if start fails, an empty list comes back.
            if (!_started && !await StartAsync().ConfigureAwait(false)) return result;
            if (_disposed || _conn is null) return result;

            // ActiveConnections on the root object is a variant holding an array of object paths.
            var activePaths = await _conn.CallMethodAsync(BuildGetRootActiveConnectionsCall(), ReadVariantObjectPathArray).ConfigureAwait(false);
            foreach (var path in activePaths)
            {
                // "/" stands for no object in NetworkManager paths, so it is skipped along with
                // empty entries.
                if (string.IsNullOrEmpty(path) || path == "/") continue;
                // Type is read before Id, so non-wireless connections cost one round trip instead
                // of two.
                var type = await _conn.CallMethodAsync(BuildGetActiveConnPropCall(path, "Type"), ReadVariantString).ConfigureAwait(false);
                if (!string.Equals(type, NmWirelessConnectionType, StringComparison.Ordinal)) continue;
                var id = await _conn.CallMethodAsync(BuildGetActiveConnPropCall(path, "Id"), ReadVariantString).ConfigureAwait(false);
                if (string.IsNullOrEmpty(id)) continue;
                result.Add((id, path));
            }
        }
        catch (Exception ex)
        {
            MELRAVAN.Common.Logger.Warn("LinuxNmDBusEvents: GetActiveWirelessConnections failed", ex, "[WIFI]");
        }
        return result;
    }

    public async Task DeactivateConnectionAsync(string activeConnPath)
    {
        try
        {
            if (string.IsNullOrEmpty(activeConnPath) || activeConnPath == "/") return;
            if (!_started && !await StartAsync().ConfigureAwait(false)) return;
            if (_disposed || _conn is null) return;
            await _conn.CallMethodAsync(BuildDeactivateConnectionCall(activeConnPath)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            MELRAVAN.Common.Logger.Warn("LinuxNmDBusEvents: DeactivateConnection failed", ex, "[WIFI]");
        }
    }

    private MessageBuffer BuildDeactivateConnectionCall(string activeConnPath)
    {
        using var writer = _conn!.GetMessageWriter();
        // The signature "o" declares one object-path argument, written next.
        writer.WriteMethodCallHeader(NmService, NmRootPath, NmInterface, "DeactivateConnection", "o", MessageFlags.None);
        writer.WriteObjectPath(activeConnPath);
        return writer.CreateMessage();
    }

    public async Task<string?> GetActiveConnectionSettingsPathAsync(string activeConnPath)
    {
        try
        {
            if (string.IsNullOrEmpty(activeConnPath) || activeConnPath == "/") return null;
            if (!_started && !await StartAsync().ConfigureAwait(false)) return null;
            if (_disposed || _conn is null) return null;
            var settingsPath = await _conn.CallMethodAsync(BuildGetActiveConnPropCall(activeConnPath, "Connection"), ReadVariantObjectPath).ConfigureAwait(false);
            // An empty or "/" settings path is returned as null, so callers only ever see a usable
            // path or null.
            return string.IsNullOrEmpty(settingsPath) || settingsPath == "/" ? null : settingsPath;
        }
        catch (Exception ex)
        {
            MELRAVAN.Common.Logger.Warn("LinuxNmDBusEvents: GetActiveConnectionSettingsPath failed", ex, "[WIFI]");
            return null;
        }
    }

    public async Task DeleteConnectionProfileAsync(string settingsConnPath)
    {
        try
        {
            if (string.IsNullOrEmpty(settingsConnPath) || settingsConnPath == "/") return;
            if (!_started && !await StartAsync().ConfigureAwait(false)) return;
            if (_disposed || _conn is null) return;
            await _conn.CallMethodAsync(BuildDeleteConnectionProfileCall(settingsConnPath)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            MELRAVAN.Common.Logger.Warn("LinuxNmDBusEvents: DeleteConnectionProfile failed", ex, "[WIFI]");
        }
    }

    private MessageBuffer BuildDeleteConnectionProfileCall(string settingsConnPath)
    {
        using var writer = _conn!.GetMessageWriter();
        // Delete is called on the settings object itself and takes no arguments.
        writer.WriteMethodCallHeader(NmService, settingsConnPath, NmSettingsConnInterface, "Delete");
        return writer.CreateMessage();
    }

    private MessageBuffer BuildGetRootActiveConnectionsCall()
    {
        using var writer = _conn!.GetMessageWriter();
        writer.WriteMethodCallHeader(
            destination: NmService,
            path: NmRootPath,
            @interface: DBusPropertiesInterface,
            member: "Get",
            signature: "ss");
        // On the root object the interface name equals the service name, so NmService is passed as
        // the interface argument.
        writer.WriteString(NmService);
        writer.WriteString("ActiveConnections");
        return writer.CreateMessage();
    }

    private MessageBuffer BuildGetActiveConnPropCall(string activeConnPath, string property)
    {
        using var writer = _conn!.GetMessageWriter();
        writer.WriteMethodCallHeader(
            destination: NmService,
            path: activeConnPath,
            @interface: DBusPropertiesInterface,
            member: "Get",
            signature: "ss");
        writer.WriteString(NmActiveConnInterface);
        writer.WriteString(property);
        return writer.CreateMessage();
    }

    #endregion

    #region Reader functions

    /// <summary>
    /// The body is the interface name followed by a string-to-variant dictionary. Any later
    /// arguments of PropertiesChanged are not read.
    /// </summary>
    private static (string Interface, IDictionary<string, VariantValue> Changed) ReadPropertiesChanged(Message message, object? state)
    {
        var reader = message.GetBodyReader();
        var iface = reader.ReadString();
        var dict = (IDictionary<string, VariantValue>)reader.ReadDictionaryOfStringToVariantValue();
        return (iface, dict);
    }

    private static string ReadObjectPath(Message message, object? state) => message.GetBodyReader().ReadObjectPathAsString();

    private static List<string> ReadObjectPathArray(Message message, object? state)
    {
        var reader = message.GetBodyReader();
        var paths = reader.ReadArrayOfObjectPath();
        var result = new List<string>(paths.Length);
        // Each object path is converted to its string form so callers and the path set compare
        // plain strings.
        foreach (var p in paths) result.Add(p.ToString());
        return result;
    }

    private static uint ReadVariantUInt32(Message message, object? state)
    {
        var reader = message.GetBodyReader();
        var variant = reader.ReadVariantValue();
        return variant.GetUInt32();
    }

    private static List<string> ReadVariantObjectPathArray(Message message, object? state)
    {
        var reader = message.GetBodyReader();
        var variant = reader.ReadVariantValue();
        // The variant wraps an array; Count and GetItem walk its elements in order.
        var result = new List<string>(variant.Count);
        for (int i = 0; i < variant.Count; i++)
        {
            result.Add(variant.GetItem(i).GetObjectPathAsString());
        }
        return result;
    }

    private static string ReadVariantString(Message message, object? state) => message.GetBodyReader().ReadVariantValue().GetString();

    private static string ReadVariantObjectPath(Message message, object? state) => message.GetBodyReader().ReadVariantValue().GetObjectPathAsString();

    /// <summary>
    /// The body holds new state, old state and reason, read in that order. The device path comes
    /// from the message header because the emitting device object sends the signal.
    /// </summary>
    private static (uint NewState, uint OldState, uint Reason, string DevicePath) ReadDeviceStateChanged(Message message, object? state)
    {
        var reader = message.GetBodyReader();
        var newState = reader.ReadUInt32();
        var oldState = reader.ReadUInt32();
        var reason = reader.ReadUInt32();
        // A missing path becomes an empty string, which is never in the Wi-Fi set, so such a
        // signal is dropped.
        var path = message.PathAsString ?? string.Empty;
        return (newState, oldState, reason, path);
    }

    #endregion
}
