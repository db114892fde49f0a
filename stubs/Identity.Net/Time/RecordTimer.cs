// Stand-in for the maker's Identity.Net library (no registry serves it), written from its callers.
namespace Identity.Net.Time
{
    /// <summary>
    /// "Connected for hh:mm:ss" ticker. After <see cref="Start"/> it checks the clock every
    /// interval and raises <see cref="RunningTimeChanged"/> once per elapsed second with the text
    /// and the whole seconds since the start. The event is raised on a timer thread.
    /// </summary>
    public class RecordTimer
    {
        private readonly object _lock = new object();
        private readonly int _intervalMs;
        private Timer _timer;
        private long _startMs;
        private long _lastSec = -1;

        /// <param name="name">What the timer counts (for example "vpn"); it does not change the behaviour.</param>
        public RecordTimer(string name, int intervalMs)
        {
            _intervalMs = intervalMs > 0 ? intervalMs : 1000;
        }

        /// <summary>Running time text and whole seconds since <see cref="Start"/>.</summary>
        public event Action<string, long> RunningTimeChanged;

        public bool IsRunning
        {
            get { lock (_lock) return _timer != null; }
        }

        /// <summary>Starts counting from zero; does nothing while already running.</summary>
        public void Start()
        {
            lock (_lock)
            {
                if (_timer != null) return;
                _startMs = TimeHelper.GetTimestamp();
                _lastSec = -1;
                _timer = new Timer(Tick, null, 0, _intervalMs);
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        private void Tick(object state)
        {
            long sec;
            lock (_lock)
            {
                if (_timer == null) return;
                sec = (TimeHelper.GetTimestamp() - _startMs) / 1000;
                if (sec == _lastSec) return;
                _lastSec = sec;
            }
            RunningTimeChanged?.Invoke(Format(sec), sec);
        }

        private static string Format(long sec)
        {
            var span = TimeSpan.FromSeconds(sec);
            return $"{(long)span.TotalHours:00}:{span.Minutes:00}:{span.Seconds:00}";
        }
    }
}
