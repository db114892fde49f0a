using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using MELRAVAN.Common;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.Platform.Linux;

// Linux singleton + argv forwarding.
//
//   - Singleton: advisory flock on <runtime-dir>/<uniqueName>.lock, held by fd
//     for the life of the owning process. Auto-releases on process exit.
//   - Argv forwarding: listener on a UDS at <runtime-dir>/<uniqueName>.sock;
//     the second instance connects, sends a JSON-encoded string array, and exits.
//
// libc P/Invoke is intentional — .NET BCL does not expose flock fd locks.
public sealed class LinuxSingleInstanceGuard : ISingleInstanceGuard
{
    // ----- libc constants ----------------------------------------------------
    private const int LOCK_EX             = 2;
    private const int LOCK_NB             = 4;
    private const int O_RDWR              = 0x0002;
    private const int O_CREAT             = 0x0040;
    private const int DirPermissions0700  = 0x1C0;       // octal 0700
    private const int FilePermissions0600 = 0x180;       // octal 0600
    private const int InvalidFd           = -1;
    private const int MaxArgvBytes        = 32 * 1024;

    // ----- timeouts / retries ------------------------------------------------
    // Bound a hung peer from blocking the forwarding instance's exit path.
    private const int ForwardSendTimeoutMs    = 3000;
    private const int ForwardConnectTimeoutMs = 3000;

    // Accept-loop backoff for transient errors. Doubles up to the cap so a
    // stuck listener can't busy-spin the CPU.
    private const int InitialAcceptBackoffMs = 100;
    private const int MaxAcceptBackoffMs     = 5_000;

    [DllImport("libc", SetLastError = true)] private static extern int flock(int fd, int operation);
    [DllImport("libc", SetLastError = true, EntryPoint = "open")] private static extern int open_(string pathname, int flags, int mode);
    [DllImport("libc", SetLastError = true, EntryPoint = "close")] private static extern int close_(int fd);
    [DllImport("libc", SetLastError = true, EntryPoint = "chmod")] private static extern int chmod_(string pathname, int mode);

    // ----- instance state ----------------------------------------------------
    private int _lockFd = InvalidFd;
    private Socket? _listenerSocket;
    private Thread? _acceptThread;
    private string? _socketPath;
    private volatile bool _running;

    public event Action<string[]>? SecondInstanceArgs;

    public bool TryAcquire(string uniqueName, string[] args)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(uniqueName);

        var dir       = LinuxRuntimePaths.ResolveRuntimeDir();
        var lockPath  = Path.Combine(dir, uniqueName + ".lock");
        _socketPath   = Path.Combine(dir, uniqueName + ".sock");

        // Losing the lock is taken to mean another copy holds it, so this launch forwards its args
        // and reports false. The socket path is cleared so Dispose never deletes the socket that
        // belongs to the running copy.
        if (!TryAcquireLock(lockPath))
        {
            // Another process holds the lock — treat as the second instance and forward.
            ForwardArgs(_socketPath, args);
            _socketPath = null;
            return false;
        }

        // The listener is started only after the lock is held, so at most one process binds and
        // unlinks the socket path at a time.
        StartListener(_socketPath);
        return true;
    }

    public void Dispose()
    {
        // Stop accept loop, close listener, unlink socket file, release lock.
        _running = false;

        // Order matters here: clearing _running and then closing the listener makes the blocked
        // Accept throw, and the accept loop treats that as a shutdown because _running is already
        // false.
        if (_listenerSocket is not null)
        {
            // A SocketException or ObjectDisposedException from a half-closed
            // listener during process shutdown should not crash the dispose path.
            try { _listenerSocket.Close(); }
            catch (SocketException)        { }
            catch (ObjectDisposedException) { }
            _listenerSocket = null;
        }
        if (_acceptThread is not null)
        {
            // The join is bounded to one second because the thread is a background thread and must
            // not stall shutdown if a peer is slow to send.
            _acceptThread.Join(timeout: TimeSpan.FromMilliseconds(1000));
            _acceptThread = null;
        }
        if (_socketPath is not null)
        {
            try
            {
                if (File.Exists(_socketPath)) File.Delete(_socketPath);
            }
            catch (IOException) { /* best-effort */ }
            catch (UnauthorizedAccessException) { /* best-effort */ }
            _socketPath = null;
        }
        // Closing the fd drops the flock. The lock file itself stays on disk, and the next launch
        // just reopens and locks it again.
        if (_lockFd != InvalidFd)
        {
            close_(_lockFd);
            _lockFd = InvalidFd;
        }
    }

    // ----- lock / listener ---------------------------------------------------
    private bool TryAcquireLock(string path)
    {
        int fd = InvalidFd;
        try
        {
            // Both the lock file and the socket use 0600, so only the owning user can open or
            // connect to them.
            fd = open_(path, O_RDWR | O_CREAT, FilePermissions0600);
            if (fd < 0)
            {
                var err = Marshal.GetLastWin32Error();
                Logger.Warn($"LinuxSingleInstanceGuard: open('{path}') failed (errno={err})", "[SETTINGS]");
                return false;
            }
            var rc = flock(fd, LOCK_EX | LOCK_NB);
            if (rc != 0)
            {
                var err = Marshal.GetLastWin32Error();
                close_(fd);
                // Errno 11 is the normal "already locked" result under LOCK_NB and is not logged.
                // Any other errno is also returned as false, so this launch still takes the
                // second-instance path.
                if (err != 11 /* EWOULDBLOCK */)
                    Logger.Warn($"LinuxSingleInstanceGuard: flock failed (errno={err})", "[SETTINGS]");
                return false;
            }
            // The fd is kept open on purpose, because the lock lasts only as long as this
            // descriptor stays open.
            _lockFd = fd;
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn($"LinuxSingleInstanceGuard: lock acquire failed: {ex.Message}", "[SETTINGS]");
            if (fd != InvalidFd) close_(fd);
            return false;
        }
    }

    private void StartListener(string socketPath)
    {
        try
        {
            // Remove a stale socket file from a previous crash before bind.
            if (File.Exists(socketPath)) File.Delete(socketPath);

            _listenerSocket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            _listenerSocket.Bind(new UnixDomainSocketEndPoint(socketPath));
            // Best-effort tightening — if chmod fails the socket stays at the
            // process umask, so another local user could connect and inject
            // argv. Log so an operator can grep for it.
            if (chmod_(socketPath, FilePermissions0600) != 0)
            {
                var err = Marshal.GetLastWin32Error();
                Logger.Warn($"LinuxSingleInstanceGuard: chmod 0600 on '{socketPath}' failed (errno={err})", "[SETTINGS]");
            }
            // If any setup step throws, TryAcquire still returns true. The copy stays the
            // singleton but cannot receive forwarded args.
            _listenerSocket.Listen(backlog: 4);

            _running = true;
            _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "LinuxSingleInstanceListener" };
            _acceptThread.Start();
        }
        catch (Exception ex)
        {
            Logger.Warn($"LinuxSingleInstanceGuard: listener setup failed: {ex.Message}", "[SETTINGS]");
        }
    }

    private void AcceptLoop()
    {
        var backoff = InitialAcceptBackoffMs;
        while (_running)
        {
            var listener = _listenerSocket;
            if (listener is null) break;
            try
            {
                using var peer = listener.Accept();
                if (!_running) break;
                using var ms = new MemoryStream();
                var buf = new byte[4096];
                // Reads continue until the peer closes or until MaxArgvBytes (32768) is reached.
                // Bytes past the cap are never read, so an oversized payload reaches ParseArgs cut
                // short and fails as malformed JSON.
                while (ms.Length < MaxArgvBytes)
                {
                    var maxRead = (int)(MaxArgvBytes - ms.Length);
                    if (maxRead <= 0) break;
                    var toRead = maxRead < buf.Length ? maxRead : buf.Length;
                    var n = peer.Receive(buf, 0, toRead, SocketFlags.None);
                    if (n <= 0) break;
                    ms.Write(buf, 0, n);
                }
                // A connect that sends nothing raises no event.
                if (ms.Length == 0) continue;
                string[] args;
                try { args = ParseArgs(ms.ToArray()); }
                catch (Exception ex) { LogException("malformed forwarded payload", ex); args = []; }
                // Don't let an unhandled exception in the host's
                // SecondInstanceArgs subscriber tear down this listener
                // thread — every subsequent forwarded instance would then
                // hit a dead pipe with no signal to the user.
                try { SecondInstanceArgs?.Invoke(args); }
                catch (Exception ex) { LogException("second-instance handler threw", ex); }
                // Backoff runs 100, 200, 400 … ms and is capped at 5000. It only resets after a
                // full accept/dispatch cycle.
                backoff = InitialAcceptBackoffMs;     // reset on a clean accept
            }
            catch (ObjectDisposedException) when (!_running) { break; }
            catch (SocketException)        when (!_running) { break; }
            catch (Exception ex)
            {
                if (!_running) break;
                LogException($"accept loop error (next retry in {backoff}ms)", ex);
                Thread.Sleep(backoff);
                backoff = Math.Min(backoff * 2, MaxAcceptBackoffMs);
            }
        }
    }

    // Strict JSON only: the payload must be a JSON array of strings.
    // Malformed payloads surface as JsonException; the caller logs it and
    // hands the SecondInstanceArgs subscriber an empty array.
    private static string[] ParseArgs(byte[] payload)
    {
        // An empty array at the root yields no args. Any non-string element, including null or a
        // number, rejects the whole payload.
        if (payload is null || payload.Length == 0) return [];
        var reader = new Utf8JsonReader(payload);
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartArray)
            throw new System.Text.Json.JsonException("expected JSON array");

        var list = new System.Collections.Generic.List<string>();
        while (reader.Read())
        {
            // Anything after the closing bracket is ignored.
            if (reader.TokenType == JsonTokenType.EndArray) break;
            if (reader.TokenType != JsonTokenType.String)
                throw new System.Text.Json.JsonException($"expected string element, got {reader.TokenType}");
            list.Add(reader.GetString() ?? string.Empty);
        }
        return [.. list];
    }

    // Unwrap InnerException so log lines carry the actionable signal
    // instead of just the outer exception's message. Also include HResult
    // so a post-mortem can tell error codes apart without a debugger.
    private static void LogException(string label, Exception ex)
    {
        var inner = ex.InnerException;
        var hres  = ex.HResult;
        var detail = inner is not null
            ? $"{ex.GetType().Name}[0x{hres:X8}]: {ex.Message} -> {inner.GetType().Name}: {inner.Message}"
            : $"{ex.GetType().Name}[0x{hres:X8}]: {ex.Message}";
        Logger.Warn($"LinuxSingleInstanceGuard: {label}: {detail}", "[SETTINGS]");
    }

    private static void ForwardArgs(string socketPath, string[] args)
    {
        try
        {
            using var sock = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            sock.SendTimeout = ForwardSendTimeoutMs;        // bound a hung peer on Send
            // ConnectAsync(...).GetAwaiter().GetResult() rethrows the
            // original OperationCanceledException directly (no wrapping) —
            // catch the concrete type rather than AggregateException.
            using var cts = new CancellationTokenSource(ForwardConnectTimeoutMs);
            try
            {
                // Without the token, connecting to a socket file that nobody is listening on could
                // block the second launch's exit path.
                sock.ConnectAsync(new UnixDomainSocketEndPoint(socketPath), cts.Token).AsTask().GetAwaiter().GetResult();
            }
            catch (System.OperationCanceledException)
            {
                Logger.Warn($"LinuxSingleInstanceGuard: forward connect timed out after {ForwardConnectTimeoutMs}ms", "[SETTINGS]");
                return;
            }
            // Defensive: tolerate a null args array.
            var safe = args ?? [];
            var payload = SerializeArgs(safe);
            // The socket is disposed right after the send, and that close is the EOF the
            // receiver's read loop waits for.
            _ = sock.Send(payload);
            Logger.Info($"LinuxSingleInstanceGuard: forwarded {safe.Length} arg(s) ({payload.Length} bytes) to the running instance", "[SETTINGS]");
        }
        catch (Exception ex)
        {
            Logger.Warn($"LinuxSingleInstanceGuard: forward args failed: {ex.Message}", "[SETTINGS]");
        }
    }

    // JSON array of strings, one per argv element. The receiver reads until
    // EOF or MaxArgvBytes.
    private static byte[] SerializeArgs(string[] args)
    {
        using var ms = new MemoryStream();
        using (var w = new System.Text.Json.Utf8JsonWriter(ms))
        {
            w.WriteStartArray();
            // Null elements are sent as empty strings so that ParseArgs, which rejects non-string
            // tokens, still accepts the array.
            foreach (var a in args) w.WriteStringValue(a ?? string.Empty);
            w.WriteEndArray();
        }
        return ms.ToArray();
    }
}
