using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;
using MELRAVAN.Common;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.Platform.Linux;

/// <summary>
/// Linux <see cref="ISessionMonitor"/> backed by D-Bus signals from systemd-logind
/// (<c>org.freedesktop.login1</c>).
///
/// <para>
/// The monitor only hooks the session-lock lifecycle of the calling
/// process's login session:
/// </para>
///
/// <list type="bullet">
///   <item><description>
///     <c>Lock</c>          (<c>org.freedesktop.login1.Session</c>) —
///                          fires <see cref="SessionLocked"/>.
///   </description></item>
///   <item><description>
///     <c>Unlock</c>        (<c>org.freedesktop.login1.Session</c>) —
///                          fires <see cref="SessionUnlocked"/>.
///   </description></item>
///   <item><description>
///     <c>PropertiesChanged</c>
///     (<c>org.freedesktop.DBus.Properties</c>, with
///     <c>Arg0='org.freedesktop.login1.Session'</c>) — fires
///     <see cref="ConsoleConnected"/> when <c>Active</c> transitions to
///     <c>true</c>.
///   </description></item>
/// </list>
/// </summary>
public sealed class LinuxSessionMonitor : ISessionMonitor, IAsyncDisposable
{
    /// <summary>
    /// Signal matches use this well-known name as Sender, so only messages from logind are
    /// delivered.
    /// </summary>
    internal const string LogindService = "org.freedesktop.login1";
    internal const string LogindManagerPath = "/org/freedesktop/login1";
    internal const string ManagerInterface = "org.freedesktop.login1.Manager";
    internal const string SessionInterface = "org.freedesktop.login1.Session";
    internal const string UserInterface = "org.freedesktop.login1.User";
    internal const string DBusPropertiesInterface = "org.freedesktop.DBus.Properties";

    private Connection? _conn;
    private readonly SemaphoreSlim _startGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// These fields are volatile because signal callbacks run off the start thread and read
    /// _sessionPath and _disposed without taking the gate.
    /// </summary>
    private volatile string? _sessionPath;
    private volatile bool _started;
    private volatile bool _disposed;

    public event EventHandler? SessionLocked;
    public event EventHandler? SessionUnlocked;
    public event EventHandler? ConsoleConnected;

    public bool IsStarted => _started;
    public string? SessionPath => _sessionPath;

    /// <summary>
    /// Connect to the system D-Bus and subscribe to lock/unlock/active-change
    /// signals for the calling process's login session. Idempotent — repeated
    /// calls return immediately once the monitor is started.
    ///
    /// <para>
    /// Sequence inside (any failure is logged and leaves the monitor dormant,
    /// returning false):
    /// </para>
    ///
    /// <list type="number">
    ///   <item><description>
    ///     Connect to <see cref="Address.System"/>.
    ///   </description></item>
    ///   <item><description>
    ///     Resolve the session object path via
    ///     <c>GetSessionByPID</c> with this process's PID, falling back to the
    ///     user's display session.
    ///   </description></item>
    ///   <item><description>
    ///     Register matches against
    ///     <c>Lock</c> / <c>Unlock</c> / <c>PropertiesChanged</c>.
    ///     The connection stays alive until <c>DisposeAsync</c> is called.
    ///   </description></item>
    /// </list>
    /// </summary>
    public async Task<bool> StartAsync()
    {
        // This lock-free fast path is re-checked under the gate, so two concurrent callers never
        // open two connections.
        if (_started)
        {
            return true;
        }

        await _startGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_started)
            {
                return true;
            }

            // After DisposeAsync the monitor cannot be restarted; StartAsync returns false.
            if (_disposed)
            {
                return false;
            }

            _conn = new Connection(Address.System);
            await _conn.ConnectAsync().ConfigureAwait(false);

            var sessionPath = await ResolveSessionPathAsync().ConfigureAwait(false);
            _sessionPath = sessionPath;

            // A missing session path would yield match rules with no Path, so the connection is
            // dropped instead of subscribing to every session.
            if (string.IsNullOrEmpty(_sessionPath))
            {
                Logger.Warn(
                    "LinuxSessionMonitor: could not resolve current session via GetSessionByPID; " +
                    "events will stay dormant",
                    "[SYSTEM]");
                DisposeConnection();
                return false;
            }

            // Each subscription is added in order. If a later one throws, the catch disposes the
            // connection, and that also removes any earlier matches.
            await SubscribeLockAsync().ConfigureAwait(false);
            await SubscribeUnlockAsync().ConfigureAwait(false);
            await SubscribePropertiesChangedAsync().ConfigureAwait(false);

            // _started is set only after all three matches succeed, so IsStarted never reports a
            // half-subscribed monitor.
            _started = true;
            Logger.Info("LinuxSessionMonitor: started; subscribed to logind signals on " + _sessionPath, "[SYSTEM]");
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn(
                $"LinuxSessionMonitor: startup failed ({ex.GetType().Name}: {ex.Message}); " +
                "events will stay dormant",
                "[SYSTEM]");
            // A failed start leaves _started false and _conn null, so a later StartAsync can try
            // again.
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
        // Taking the gate makes dispose wait for any StartAsync in progress, so a connection
        // cannot be opened after dispose has run.
        await _startGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            DisposeConnection();
            // Callbacks that are already queued still check _disposed, so no event is raised after
            // this point.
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
            // This runs under the start gate, or from StartAsync inside it, so _conn is never
            // disposed while another thread is assigning it.
            _conn?.Dispose();
        }
        catch (ObjectDisposedException)
        {
            // Already disposed elsewhere — no-op.
        }
        catch (Exception ex)
        {
            Logger.Warn("LinuxSessionMonitor: D-Bus connection dispose failed", ex, "[SYSTEM]");
        }
        finally
        {
            _conn = null;
        }
    }

    /// <summary>
    /// Extract the <c>Active</c> property from a D-Bus
    /// <c>PropertiesChanged</c> dictionary, ignoring all other properties.
    /// Pure function exposed for unit testing.
    /// </summary>
    internal static bool? ExtractActive(string interfaceName, IDictionary<string, VariantValue>? changed)
    {
        // Ordinal comparison is used because D-Bus interface names are case-sensitive identifiers.
        if (!string.Equals(interfaceName, SessionInterface, StringComparison.Ordinal))
        {
            return null;
        }
        if (changed == null)
        {
            return null;
        }
        // A PropertiesChanged signal that does not carry Active, for example one that changes only
        // IdleHint, yields null and fires no event.
        if (!changed.TryGetValue("Active", out var activeValue))
        {
            return null;
        }
        try
        {
            // A variant that is not a boolean throws InvalidCastException, which is treated as no
            // value rather than false.
            return activeValue.GetBool();
        }
        catch (InvalidCastException)
        {
            return null;
        }
    }

    private async Task SubscribeLockAsync()
    {
        var rule = new MatchRule
        {
            Type = MessageType.Signal,
            Sender = LogindService,
            Path = _sessionPath!,
            Interface = SessionInterface,
            Member = "Lock"
        };

        await _conn!.AddMatchAsync(
            rule,
            ReadEmpty,
            (ex, _value, _rs, _hs) =>
            {
                if (ex != null)
                {
                    Logger.Warn("logind Lock handler error: " + ex.Message, "[SYSTEM]");
                    return;
                }
                // A signal already queued when dispose runs may still arrive, so it is dropped
                // here.
                if (_disposed) { return; }
                // Exceptions from subscribers are caught so that a throwing handler cannot break
                // the D-Bus dispatch loop.
                try { SessionLocked?.Invoke(this, EventArgs.Empty); }
                catch (Exception ex2) { Logger.Warn("SessionLocked handler threw: " + ex2.Message, "[SYSTEM]"); }
            },
            emitOnCapturedContext: false).ConfigureAwait(false);
    }

    private async Task SubscribeUnlockAsync()
    {
        var rule = new MatchRule
        {
            Type = MessageType.Signal,
            Sender = LogindService,
            Path = _sessionPath!,
            Interface = SessionInterface,
            Member = "Unlock"
        };

        await _conn!.AddMatchAsync(
            rule,
            ReadEmpty,
            (ex, _value, _rs, _hs) =>
            {
                if (ex != null)
                {
                    Logger.Warn("logind Unlock handler error: " + ex.Message, "[SYSTEM]");
                    return;
                }
                if (_disposed) { return; }
                try { SessionUnlocked?.Invoke(this, EventArgs.Empty); }
                catch (Exception ex2) { Logger.Warn("SessionUnlocked handler threw: " + ex2.Message, "[SYSTEM]"); }
            },
            emitOnCapturedContext: false).ConfigureAwait(false);
    }

    private async Task SubscribePropertiesChangedAsync()
    {
        var rule = new MatchRule
        {
            Type = MessageType.Signal,
            Sender = LogindService,
            Path = _sessionPath!,
            Interface = DBusPropertiesInterface,
            Member = "PropertiesChanged",
            Arg0 = SessionInterface
        };

        // PropertiesChanged body: (s interface_name, a{sv} changed, as invalidated)
        await _conn!.AddMatchAsync(
            rule,
            ReadPropertiesChanged,
            (ex, value, _rs, _hs) =>
            {
                if (ex != null)
                {
                    Logger.Warn("logind PropertiesChanged handler error: " + ex.Message, "[SYSTEM]");
                    return;
                }
                if (_disposed) { return; }

                var (interfaceName, changed) = value;
                var active = ExtractActive(interfaceName, changed);
                // Only a change to true fires the event; Active becoming false, or being absent,
                // is ignored.
                if (active == true)
                {
                    try { ConsoleConnected?.Invoke(this, EventArgs.Empty); }
                    catch (Exception ex2) { Logger.Warn("ConsoleConnected handler threw: " + ex2.Message, "[SYSTEM]"); }
                }
            },
            emitOnCapturedContext: false).ConfigureAwait(false);
    }

    /// <summary>
    /// Resolve the login-context session object path for this process.
    /// Per logind API:
    /// <c>Manager.GetSessionByPID(uint pid) -&gt; object path</c>, called with
    /// this process's PID via <see cref="Environment.ProcessId"/>.
    ///
    /// Fallback path — if that yields nothing, resolve the calling user's
    /// display session via <c>Manager.GetUser</c> and the user's
    /// <c>Display</c> property.
    /// </summary>
    private async Task<string?> ResolveSessionPathAsync()
    {
        // The process ID is non-negative, so the cast to uint keeps its value.
        var pid = (uint)Environment.ProcessId;

        // Primary: GetSessionByPID with our own PID.
        try
        {
            var resolved = BuildGetSessionByPidCall(pid);
            // GetSessionByPID fails with a D-Bus error when the process is not in a session, for
            // example when started from a service unit. That error is caught below and the UID
            // fallback is tried.
            var path = await _conn!.CallMethodAsync<string>(
                resolved,
                ReadObjectPath,
                null).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(path))
            {
                return path;
            }
        }
        catch (Exception ex)
        {
            Logger.Info(
                $"LinuxSessionMonitor: GetSessionByPID(pid={pid}) returned no session " +
                $"({ex.Message}); falling back to UID-based lookup",
                "[SYSTEM]");
        }

        // Fallback by UID:
        //   1. Call Manager.GetUser(uint uid) -> object path of the user
        //   2. Call org.freedesktop.DBus.Properties.Get(User iface, "Display") on that
        //      user -> (so session_id, display_session_path)
        //   3. If display_session_path is non-empty and not "/", return it.
        try
        {
            var uid = TryGetUid();
            if (uid == null)
            {
                Logger.Warn(
                    "LinuxSessionMonitor: getuid() unavailable; cannot resolve session",
                    "[SYSTEM]");
                return null;
            }

            // Step 1: GetUser(uid) -> user object path
            var getUserCall = BuildGetUserCall((uint)uid);
            var userPath = await _conn!.CallMethodAsync<string>(
                getUserCall,
                ReadObjectPath,
                null).ConfigureAwait(false);
            if (string.IsNullOrEmpty(userPath))
            {
                Logger.Warn(
                    $"LinuxSessionMonitor: GetUser(uid={uid}) returned empty path",
                    "[SYSTEM]");
                return null;
            }

            // Step 2: Properties.Get(User iface, "Display") -> (so) display_session_path
            var displayCall = BuildGetDisplayPropertyCall(userPath);
            // _conn needs no ! here because it was already dereferenced with ! in the call above.
            var displayPath = await _conn.CallMethodAsync<string>(
                displayCall,
                ReadDisplaySessionPath,
                null).ConfigureAwait(false);
            if (string.IsNullOrEmpty(displayPath))
            {
                Logger.Warn(
                    $"LinuxSessionMonitor: User.Display has no session (no graphical login " +
                    $"active for uid={uid})",
                    "[SYSTEM]");
                return null;
            }

            Logger.Info(
                $"LinuxSessionMonitor: resolved session via User.Display for uid={uid}: {displayPath}",
                "[SYSTEM]");
            return displayPath;
        }
        catch (Exception ex)
        {
            Logger.Warn(
                $"LinuxSessionMonitor: UID-based session lookup failed " +
                $"({ex.GetType().Name}: {ex.Message})",
                "[SYSTEM]");
            return null;
        }
    }

    /// <summary>
    /// Return the calling process's real UID via libc getuid(), or null when
    /// libc or the entry point is unavailable.
    /// </summary>
    private static int? TryGetUid()
    {
        try
        {
            // getuid cannot fail, so the only failures are a missing libc or a missing entry
            // point.
            return getuid();
        }
        catch (DllNotFoundException)
        {
            return null;
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Build a method-call message for
    /// <c>org.freedesktop.login1.Manager.GetUser(u uid)</c>.
    /// </summary>
    private MessageBuffer BuildGetUserCall(uint uid)
    {
        using var writer = _conn!.GetMessageWriter();
        writer.WriteMethodCallHeader(
            destination: LogindService,
            path: LogindManagerPath,
            @interface: ManagerInterface,
            member: "GetUser",
            signature: "u",
            flags: MessageFlags.None);
        writer.WriteUInt32(uid);
        // The message is created before the writer is disposed at the end of the using scope.
        return writer.CreateMessage();
    }

    /// <summary>
    /// Build a method-call message for
    /// <c>org.freedesktop.DBus.Properties.Get(s interface_name, s property)</c>.
    /// Body: string "org.freedesktop.login1.User", string "Display".
    /// </summary>
    private MessageBuffer BuildGetDisplayPropertyCall(string userPath)
    {
        using var writer = _conn!.GetMessageWriter();
        writer.WriteMethodCallHeader(
            destination: LogindService,
            path: userPath,
            @interface: DBusPropertiesInterface,
            member: "Get",
            signature: "ss",
            flags: MessageFlags.None);
        writer.WriteString(UserInterface);
        writer.WriteString("Display");
        return writer.CreateMessage();
    }

    /// <summary>
    /// Reader for the <c>Properties.Get</c> reply carrying the user's
    /// <c>Display</c> variant of type <c>(so)</c>. Returns the second field,
    /// the session object path, or an empty string when it is missing, "/" or
    /// cannot be parsed.
    /// </summary>
    private static string ReadDisplaySessionPath(Message message, object? state)
    {
        var r = message.GetBodyReader();
        // Read the D-Bus variant wrapper itself as a typed VariantValue.
        var outer = r.ReadVariantValue();
        try
        {
            // Display is (so): the second field is the session object path.
            var displayPath = outer.GetItem(1).GetObjectPathAsString();
            // logind reports "/" when the user has no display session, so it is mapped to empty,
            // the same as a missing path.
            return string.IsNullOrEmpty(displayPath) || displayPath == "/"
                ? string.Empty
                : displayPath;
        }
        catch (Exception ex)
        {
            Logger.Warn(
                $"LinuxSessionMonitor: failed to parse User.Display variant " +
                $"({ex.GetType().Name}: {ex.Message}); treating as no session",
                "[SYSTEM]");
            return string.Empty;
        }
    }

    /// <summary>
    /// Build a method-call message for
    /// <c>org.freedesktop.login1.Manager.GetSessionByPID(u pid)</c>.
    /// </summary>
    private MessageBuffer BuildGetSessionByPidCall(uint pid)
    {
        using var writer = _conn!.GetMessageWriter();
        writer.WriteMethodCallHeader(
            destination: LogindService,
            path: LogindManagerPath,
            @interface: ManagerInterface,
            member: "GetSessionByPID",
            signature: "u",
            flags: MessageFlags.None);
        writer.WriteUInt32(pid);
        return writer.CreateMessage();
    }

    private static (string InterfaceName, Dictionary<string, VariantValue> Changed) ReadPropertiesChanged(
        Message message,
        object? state)
    {
        var r = message.GetBodyReader();
        var interfaceName = r.ReadString();
        // The rest of the body is left unread. The reader does not require the whole body to be
        // consumed.
        var changed = r.ReadDictionaryOfStringToVariantValue();
        // The invalidated list is not read — not used.
        return (interfaceName, changed);
    }

    private static string ReadObjectPath(Message message, object? state)
    {
        return message.GetBodyReader().ReadObjectPathAsString();
    }

    /// <summary>
    /// Lock and Unlock carry no body, so there is nothing to read.
    /// </summary>
    private static object? ReadEmpty(Message message, object? state)
    {
        return null;
    }

    // libc getuid() — gives the process its real UID without parsing /proc.
    [DllImport("libc", SetLastError = true)]
    private static extern int getuid();
}
