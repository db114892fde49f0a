/*
 * Serves one request per connection on a Unix-domain stream socket. The socket is adopted from
 * systemd activation when LISTEN_PID names this process; otherwise it is bound in the runtime
 * directory under an exclusive flock on a sibling .lock file. A foreground thread polls and
 * accepts, and each client runs on a pool task tracked in _workers so Stop can wait for it. A
 * worker reads the peer pid through SO_PEERCRED and checks its executable against the expected UI
 * binary. It then reads one frame, passes it with the verification result to the dispatcher and
 * writes back any response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using MELRAVAN.Daemon.Linux.Privilege;

namespace MELRAVAN.Daemon.Linux;

// Unix-domain socket frame server: one request frame and one response frame per connection.
internal sealed class SocketServer : IDisposable {
    public const string SocketFileName = "BrariRia-Endpoint-service.sock";
    private const int ListenBacklog = 8;
    private const int StopDrainTimeoutMs = 2000;
    /// <summary>
    /// systemd passes activated sockets as consecutive descriptors starting at 3, after stdin,
    /// stdout and stderr.
    /// </summary>
    private const int SdListenFdsStart = 3;
    /// <summary>
    /// Both are set on each accepted client before its first read and bound each blocking receive
    /// or send call, not the whole exchange.
    /// </summary>
    internal const int ConnectionReceiveTimeoutMs = 30000;
    internal const int ConnectionSendTimeoutMs = 5000;
    /// <summary>
    /// Linux flock(2) bits; LOCK_EX | LOCK_NB = 6 asks for an exclusive lock and fails at once if
    /// another process holds it.
    /// </summary>
    private const int LOCK_EX = 2;
    private const int LOCK_NB = 4;
    /// <summary>
    /// Linux open(2) flags; O_CLOEXEC keeps the lock descriptor out of processes this daemon
    /// executes.
    /// </summary>
    private const int O_RDWR = 2;
    private const int O_CREAT = 64;
    private const int O_CLOEXEC = 524288;
    // 0600
    private const int LockFileMode = 384;
    /// <summary>
    /// Linux getsockopt level and option that return the connected peer's pid, uid and gid.
    /// </summary>
    private const int SOL_SOCKET = 1;
    private const int SO_PEERCRED = 17;
    /// <summary>
    /// Half a second, so the accept loop notices a cleared _running within about 0.5 s even when no
    /// client arrives.
    /// </summary>
    private const int AcceptPollTimeoutMicroseconds = 500000;
    /// <summary>
    /// After failure n the loop sleeps min(100 * n, 5000) ms, giving 100, 200, … 900 ms; the tenth
    /// consecutive failure raises FatalError and ends the loop instead of sleeping.
    /// </summary>
    private const int MaxConsecutiveAcceptFailures = 10;
    private const int AcceptBackoffStepMs = 100;
    private const int AcceptBackoffCapMs = 5000;

    private readonly string _socketPath;
    private readonly string _lockPath;
    private readonly CommandDispatcher _dispatcher;
    private readonly Action<int>? _onPeerConnected;
    private readonly string _appExe;
    /// <summary>
    /// Maps a pid to its executable path, or null when unknown; null always fails verification.
    /// </summary>
    private readonly Func<int, string?> _readExe;
    private readonly object _workersLock = new object();
    /// <summary>
    /// Every access goes through _workersLock, because workers remove themselves on pool threads
    /// while the accept thread adds and Stop copies.
    /// </summary>
    private readonly HashSet<Task> _workers = new HashSet<Task>();
    private Socket? _listener;
    private Thread? _acceptThread;
    private int _consecutiveAcceptFailures;
    /// <summary>
    /// Volatile because Start and Stop write it on the caller's thread while the accept thread and
    /// its exception filters read it.
    /// </summary>
    private volatile bool _running;
    /// <summary>
    /// True when the listener came from systemd; no lock was taken and Stop leaves the socket file
    /// in place.
    /// </summary>
    private bool _socketActivated;
    /// <summary>
    /// Descriptor holding the flock, or -1 when none is held.
    /// </summary>
    private int _lockFd = -1;

    [DllImport("libc", EntryPoint = "open", SetLastError = true)]
    private static extern int open_(string pathname, int flags, int mode);

    [DllImport("libc", EntryPoint = "close", SetLastError = true)]
    private static extern int close_(int fd);

    [DllImport("libc", EntryPoint = "flock", SetLastError = true)]
    private static extern int flock(int fd, int operation);

    [DllImport("libc", EntryPoint = "getsockopt", SetLastError = true)]
    private static extern int getsockopt(int sockfd, int level, int optname, ref Ucred optval, ref int optlen);

    /// <summary>
    /// The socket path is resolved once here, and the lock path is that path plus ".lock".
    /// </summary>
    public SocketServer(CommandDispatcher dispatcher, Action<int>? onPeerConnected = null, string? appExe = null, Func<int, string?>? readExe = null) {
        _dispatcher = dispatcher;
        _onPeerConnected = onPeerConnected;
        _appExe = appExe ?? PeerIdentityChecker.DefaultAppExe;
        _readExe = readExe ?? PeerIdentityChecker.ReadExe;
        _socketPath = ResolveSocketPath();
        _lockPath = _socketPath + ".lock";
    }

    /// <summary>
    /// Raised on the accept thread just before it exits after ten consecutive accept failures; a
    /// handler's exception is logged and swallowed.
    /// </summary>
    public event Action? FatalError;

    public void Start() {
        // An activated socket is already bound and listening, so this branch skips the directory,
        // lock, stale-file and chmod steps.
        Socket? activated = TryAdoptSystemdSocket();
        if (activated is not null) {
            _socketActivated = true;
            _listener = activated;
            _running = true;
            // A foreground thread keeps the process alive while the loop runs.
            _acceptThread = new Thread(AcceptLoop) { IsBackground = false, Name = "DaemonSocketAccept" };
            _acceptThread.Start();
            Log.Info("daemon listening on " + DescribeListenerPath(activated) + " (socket-activated)");
            return;
        }

        string? dir = Path.GetDirectoryName(_socketPath);
        if (!string.IsNullOrEmpty(dir)) {
            // The directory is narrowed to 0700, but a failed chmod here only logs, whereas a
            // failed chmod on the socket aborts Start.
            Directory.CreateDirectory(dir);
            try {
                File.SetUnixFileMode(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            } catch (IOException ex) {
                Log.Warn("could not chmod socket dir: " + ex.Message);
            } catch (UnauthorizedAccessException ex) {
                Log.Warn("could not chmod socket dir: " + ex.Message);
            }
        }

        // Taken before the stale socket is removed, so a second daemon fails here instead of
        // unlinking a running daemon's socket; it sits outside the try, so a lock failure needs no
        // cleanup.
        AcquireLock();
        try {
            // A leftover socket file from an earlier run would make Bind fail with the address in
            // use.
            if (File.Exists(_socketPath)) File.Delete(_socketPath);

            _listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            _listener.Bind(new UnixDomainSocketEndPoint(_socketPath));
            _listener.Listen(ListenBacklog);
            try {
                File.SetUnixFileMode(_socketPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            } catch (Exception ex) {
                // The outer catch then runs too, finds the listener already null, and releases the
                // lock.
                try {
                    _listener.Close();
                } catch (ObjectDisposedException) {
                } catch (SocketException) {
                }
                _listener = null;
                try {
                    File.Delete(_socketPath);
                } catch (IOException) {
                }
                throw new InvalidOperationException("could not chmod socket to 0600 at " + _socketPath, ex);
            }

            _running = true;
            _acceptThread = new Thread(AcceptLoop) { IsBackground = false, Name = "DaemonSocketAccept" };
            _acceptThread.Start();
            Log.Info("daemon listening on " + _socketPath);
        } catch {
            if (_listener is not null) {
                try {
                    _listener.Close();
                } catch (ObjectDisposedException) {
                } catch (SocketException) {
                }
                _listener = null;
            }
            try {
                if (File.Exists(_socketPath)) File.Delete(_socketPath);
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
            ReleaseLock();
            throw;
        }
    }

    public void Stop() {
        // Cleared before the listener closes, so the exceptions Poll or Accept then throw match
        // the !_running filters and end the loop quietly.
        _running = false;
        try {
            _listener?.Close();
        } catch (ObjectDisposedException) {
        } catch (SocketException ex) {
            Log.Warn("listener close: " + ex.Message);
        }
        _listener = null;

        // Bounded join: if the loop has not finished within 2 s, Stop continues without it.
        _acceptThread?.Join(StopDrainTimeoutMs);
        _acceptThread = null;

        Task[] pending;
        // Copied under the lock and waited on outside it, because each finishing worker takes the
        // same lock to remove itself and would block until the wait timed out.
        lock (_workersLock) {
            pending = new Task[_workers.Count];
            _workers.CopyTo(pending);
        }
        if (pending.Length != 0) {
            try {
                Task.WaitAll(pending, StopDrainTimeoutMs);
            } catch (AggregateException) {
            }
        }

        // An activated socket's file was created by systemd and is left for it.
        if (!_socketActivated) {
            try {
                if (File.Exists(_socketPath)) File.Delete(_socketPath);
            } catch (IOException ex) {
                Log.Warn("socket file delete: " + ex.Message);
            } catch (UnauthorizedAccessException ex) {
                Log.Warn("socket file delete: " + ex.Message);
            }
        }

        // ReleaseLock returns early when no lock is held, so a second Stop or one after an
        // activated Start does nothing here.
        ReleaseLock();
        Log.Info("daemon stopped");
    }

    public void Dispose() {
        Stop();
    }

    private void AcceptLoop() {
        while (_running) {
            // Read into a local because Stop nulls the field from another thread; a null listener
            // means shutdown.
            Socket? listener = _listener;
            if (listener is null) break;

            Socket? client = null;
            try {
                if (!listener.Poll(AcceptPollTimeoutMicroseconds, SelectMode.SelectRead)) continue;

                client = listener.Accept();
                // A client accepted while Stop was running is closed instead of being served.
                if (!_running) {
                    try {
                        client.Close();
                    } catch (ObjectDisposedException) {
                    }
                    break;
                }

                _consecutiveAcceptFailures = 0;
                StartWorker(client);
                // Ownership has passed to the worker, so the finally must not close this socket.
                client = null;
            } catch (ObjectDisposedException) when (!_running) {
                break;
            } catch (SocketException) when (!_running) {
                break;
            } catch (Exception ex) {
                if (!_running) break;

                Log.Error("accept loop error", ex);
                // Only consecutive failures count, since each successful accept resets the
                // counter.
                if (++_consecutiveAcceptFailures >= MaxConsecutiveAcceptFailures) {
                    Log.Error($"accept loop giving up after {MaxConsecutiveAcceptFailures} consecutive failures - exiting for systemd restart");
                    try {
                        FatalError?.Invoke();
                    } catch (Exception callbackEx) {
                        Log.Error("FatalError callback threw", callbackEx);
                    }
                    break;
                }
                Thread.Sleep(Math.Min(AcceptBackoffStepMs * _consecutiveAcceptFailures, AcceptBackoffCapMs));
            } finally {
                if (client is not null) {
                    try {
                        client.Close();
                    } catch (ObjectDisposedException) {
                    }
                }
            }
        }
    }

    private void StartWorker(Socket client) {
        // The worker waits until it is registered so its own removal cannot run before the add.
        var registered = new TaskCompletionSource();
        Task? worker = null;
        // The lambda reads worker only after awaiting registered, which completes after the
        // assignment and Add below, so worker! is never null there.
        worker = Task.Run(async () => {
            await registered.Task.ConfigureAwait(false);
            try {
                HandleConnection(client);
            } finally {
                try {
                    client.Close();
                } catch (ObjectDisposedException) {
                }
                lock (_workersLock) {
                    _workers.Remove(worker!);
                }
            }
        });
        lock (_workersLock) {
            _workers.Add(worker);
        }
        registered.SetResult();
    }

    private void HandleConnection(Socket client) {
        try {
            // Set before any read, so a silent client frees its worker after about 30 s.
            client.ReceiveTimeout = ConnectionReceiveTimeoutMs;
            client.SendTimeout = ConnectionSendTimeoutMs;

            int peerPid = TryGetPeerPid(client);
            _onPeerConnected?.Invoke(peerPid);

            // A pid of -1 or 0 fails without touching /proc; a live peer's executable must equal
            // _appExe exactly, apart from a trailing " (deleted)".
            bool verified = peerPid > 0 && PeerIdentityChecker.IsAppBinary(_readExe(peerPid), _appExe);
            if (!verified) {
                Log.Warn($"rejecting connection from unverified peer (pid {peerPid})");
            }

            byte[] request = Frame.Read(client);
            // The dispatcher receives the verification result and decides what an unverified
            // caller gets; a null response sends nothing.
            var response = _dispatcher.Dispatch(request, verified);
            if (response is not null) {
                try {
                    Frame.Write(client, response);
                } catch (SocketException ex) {
                    Log.Warn($"client disconnected before response could be delivered ({ex.SocketErrorCode})");
                }
            }
        } catch (EndOfStreamException ex) {
            Log.Warn("client disconnected mid-request (" + ex.Message + ")");
        } catch (SocketException ex) when (ex.SocketErrorCode is SocketError.ConnectionAborted or SocketError.ConnectionReset) {
            Log.Warn($"client connection reset while reading request ({ex.SocketErrorCode})");
        } catch (Exception ex) {
            Log.Error("connection handler error", ex);
        }
    }

    private static int TryGetPeerPid(Socket client) {
        try {
            var cred = default(Ucred);
            int len = Marshal.SizeOf<Ucred>();
            // A nonzero return logs errno and yields -1, which the caller treats as unverified.
            if (getsockopt((int)client.SafeHandle.DangerousGetHandle(), SOL_SOCKET, SO_PEERCRED, ref cred, ref len) != 0) {
                Log.Warn($"SO_PEERCRED read failed (errno={Marshal.GetLastPInvokeError()})");
                return -1;
            }
            return cred.Pid;
        } catch (Exception ex) {
            Log.Warn("could not read peer pid: " + ex.Message);
            return -1;
        }
    }

    private void AcquireLock() {
        // Created 0600 if missing; the file is never deleted, and only the flock on it matters.
        int fd = open_(_lockPath, O_RDWR | O_CREAT | O_CLOEXEC, LockFileMode);
        if (fd < 0) {
            int errno = Marshal.GetLastPInvokeError();
            throw new IOException($"could not open lock file {_lockPath} (errno={errno})");
        }
        // The descriptor is closed before throwing, so a refused attempt keeps nothing open.
        if (flock(fd, LOCK_EX | LOCK_NB) != 0) {
            int errno = Marshal.GetLastPInvokeError();
            close_(fd);
            throw new InvalidOperationException($"another daemon already holds the lock at {_lockPath} (errno={errno})");
        }
        _lockFd = fd;
    }

    private void ReleaseLock() {
        if (_lockFd < 0) return;
        // Closing the only descriptor drops the flock.
        close_(_lockFd);
        _lockFd = -1;
    }

    private static string ResolveSocketPath() {
        return Path.Combine(RuntimePaths.ResolveRuntimeDir(), SocketFileName);
    }

    /// <summary>
    /// Used only for the startup log line; falls back to the configured path when the activated
    /// socket reports none.
    /// </summary>
    private string DescribeListenerPath(Socket socket) {
        try {
            if (socket.LocalEndPoint is UnixDomainSocketEndPoint endPoint) {
                string? path = endPoint.ToString();
                if (!string.IsNullOrEmpty(path)) return path;
            }
        } catch (SocketException ex) {
            Log.Warn("could not read activated socket path: " + ex.Message);
        } catch (ObjectDisposedException ex) {
            Log.Warn("could not read activated socket path: " + ex.Message);
        }
        return _socketPath;
    }

    private static Socket? TryAdoptSystemdSocket() {
        string? listenPid = Environment.GetEnvironmentVariable("LISTEN_PID");
        string? listenFds = Environment.GetEnvironmentVariable("LISTEN_FDS");
        // Cleared so spawned children do not inherit the activation variables.
        Environment.SetEnvironmentVariable("LISTEN_PID", null);
        Environment.SetEnvironmentVariable("LISTEN_FDS", null);
        Environment.SetEnvironmentVariable("LISTEN_FDNAMES", null);

        // The variables are already cleared, even when adoption is then refused.
        if (!ShouldAdoptActivationSocket(listenPid, listenFds, Environment.ProcessId, out int fdCount)) return null;

        // Only fd 3 is wrapped; further descriptors systemd passed stay open and unused.
        if (fdCount > 1) {
            Log.Warn($"socket activation passed {fdCount} fds; adopting only fd {SdListenFdsStart}");
        }
        try {
            // ownsHandle is true, so closing the listener in Stop closes fd 3.
            var socket = new Socket(new SafeSocketHandle(SdListenFdsStart, ownsHandle: true));
            Log.Info($"adopted systemd-activated socket (fd {SdListenFdsStart})");
            return socket;
        } catch (Exception ex) {
            Log.Error("failed to adopt systemd-activated socket", ex);
            return null;
        }
    }

    /// <summary>
    /// Example: LISTEN_PID "1234" and LISTEN_FDS "2" with currentPid 1234 give true and fdCount 2;
    /// LISTEN_PID "99" gives false, because the variables name another process.
    /// </summary>
    internal static bool ShouldAdoptActivationSocket(string? listenPid, string? listenFds, int currentPid, out int fdCount) {
        fdCount = 0;
        if (string.IsNullOrEmpty(listenPid) || string.IsNullOrEmpty(listenFds)) return false;

        if (!int.TryParse(listenPid, out int pid) || pid != currentPid) {
            Log.Warn($"ignoring socket activation: LISTEN_PID={listenPid} != pid {currentPid}");
            return false;
        }
        // A non-numeric or zero count, such as LISTEN_FDS "0", is refused and fdCount is reset to
        // 0.
        if (!int.TryParse(listenFds, out fdCount) || fdCount < 1) {
            Log.Warn("ignoring socket activation: LISTEN_FDS=" + listenFds);
            fdCount = 0;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Matches Linux struct ucred: three 32-bit fields in pid, uid, gid order; only Pid is read.
    /// </summary>
    private struct Ucred {
        public int Pid;
        public int Uid;
        public int Gid;
    }
}
