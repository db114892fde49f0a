using System;

namespace MELRAVAN.Common.ScreenShare
{
    /// <summary>
    /// Minimal DispatcherTimer-like timer that does not depend on WPF or WinForms.
    /// A System.Threading.Timer drives the period; each tick is posted to the UI
    /// thread through BaseCommand.Dispatcher, so Tick handlers run on the UI thread.
    /// Ticks are dropped while no dispatcher is available or after Stop().
    /// </summary>
    internal sealed class UiThreadTimer : IDisposable
    {
        private readonly System.Threading.Timer _timer;
        private bool _enabled;
        private bool _disposed;

        public UiThreadTimer()
        {
            _timer = new System.Threading.Timer(OnTimer, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// Period between ticks. The value is read by Start(), so changes made
        /// while the timer runs take effect on the next Start().
        /// </summary>
        public TimeSpan Interval { get; set; }

        public event EventHandler Tick;

        public bool IsEnabled => _enabled;

        public void Start()
        {
            if (_disposed)
                return;

            _enabled = true;
            var periodMs = (long)Interval.TotalMilliseconds;
            // A negative Interval is clamped to 0. With a period of 0 System.Threading.Timer fires
            // once and does not repeat.
            if (periodMs < 0)
                periodMs = 0;
            _timer.Change(periodMs, periodMs);
        }

        public void Stop()
        {
            _enabled = false;
            if (!_disposed)
            {
                _timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            }
        }

        private void OnTimer(object state)
        {
            // A tick that was already queued when Stop() ran is dropped here, and also inside the
            // posted delegate, since Stop can land between post and run.
            if (!_enabled)
                return;

            var dispatcher = Identity.Net.Mvvm.BaseCommand.Dispatcher;
            // Without a dispatcher, ticks are lost rather than run on a pool thread.
            if (dispatcher == null)
                return;

            dispatcher.Post(() =>
            {
                if (_enabled)
                    Tick?.Invoke(this, EventArgs.Empty);
            });
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _enabled = false;
            _timer.Dispose();
        }
    }
}
