// Stand-in for the maker's Identity.Net library (no registry serves it), written from its callers.
namespace Identity.Net.Utils
{
    /// <summary>
    /// Debounce: every <see cref="Run"/> replaces the pending action and restarts the wait; the
    /// last action of a burst runs once, on a pool thread, after the burst has been quiet for the
    /// interval.
    /// </summary>
    public class EventUnion
    {
        private readonly object _lock = new object();
        private readonly int _intervalMs;
        private Timer _timer;
        private Action _pending;

        public EventUnion(int intervalMs)
        {
            _intervalMs = Math.Max(0, intervalMs);
        }

        public void Run(Action action)
        {
            if (action == null) return;
            lock (_lock)
            {
                _pending = action;
                if (_timer == null)
                    _timer = new Timer(Fire, null, _intervalMs, global::System.Threading.Timeout.Infinite);
                else
                    _timer.Change(_intervalMs, global::System.Threading.Timeout.Infinite);
            }
        }

        private void Fire(object state)
        {
            Action action;
            lock (_lock)
            {
                action = _pending;
                _pending = null;
            }
            action?.Invoke();
        }
    }
}
