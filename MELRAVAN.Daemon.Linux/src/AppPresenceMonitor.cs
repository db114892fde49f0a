using System.Collections.Generic;

namespace MELRAVAN.Daemon.Linux;

/// <summary>
/// The list of running app processes: each app registers its pid on start (AppPresence) and
/// deregisters it with Goodbye on exit.
/// </summary>
internal sealed class AppPresenceMonitor {
    private readonly object _lock = new object();
    private readonly HashSet<int> _pids = new HashSet<int>();

    public IReadOnlyCollection<int> Pids {
        get {
            lock (_lock) return new List<int>(_pids);
        }
    }

    public void Register(int pid) {
        lock (_lock) _pids.Add(pid);
        Log.Info($"app presence: pid {pid} registered");
    }

    public void Deregister(int pid) {
        lock (_lock) _pids.Remove(pid);
        Log.Info($"app presence: pid {pid} said goodbye");
    }
}
