using System;
using System.Threading;
using Identity.Net.Mvvm;

namespace MELRAVAN.Common.ScreenShare
{
    // Shared half-second tick on the UI thread while any surface with a live
    // indicator is on screen, so surfaces don't each run their own timer.
    internal sealed class ScreenShareDisplayClock
    {
        public const int TickIntervalMs = 500;

        private static ScreenShareDisplayClock? _instance;

        private readonly Timer _timer;
        private EventHandler? _tick;
        private int _subscriberCount;
        private bool _running;

        /// <summary>
        /// Created on first access; ResetInstanceForTesting lets a test start from a fresh
        /// instance.
        /// </summary>
        public static ScreenShareDisplayClock Instance => _instance ?? (_instance = new ScreenShareDisplayClock());

        private ScreenShareDisplayClock()
        {
            // Post to the UI-thread dispatcher and raise there, sender = this
            // for all subscribers.
            _timer = new Timer(_ =>
            {
                var dispatcher = BaseCommand.Dispatcher;
                if (dispatcher == null) return;
                // With no dispatcher the tick is skipped, so handlers only ever run on the
                // dispatcher thread.
                dispatcher.Post(() => _tick?.Invoke(this, EventArgs.Empty));
            }, null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Subscribe(EventHandler handler)
        {
            // Subscribing the same handler twice runs it twice per tick and needs two Unsubscribe
            // calls.
            _tick += handler;
            _subscriberCount++;
            if (_subscriberCount == 1)
            {
                _running = true;
                _timer.Change(TickIntervalMs, TickIntervalMs);
            }
        }

        public void Unsubscribe(EventHandler handler)
        {
            _tick -= handler;
            _subscriberCount--;
            // Clamped at 0 so an extra Unsubscribe cannot leave the count negative and keep the
            // next Subscribe from restarting the timer.
            if (_subscriberCount <= 0)
            {
                _subscriberCount = 0;
                _running = false;
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        internal bool IsRunningForTesting => _running;
        internal int SubscriberCountForTesting => _subscriberCount;
        internal void FireTickForTesting() => _tick?.Invoke(this, EventArgs.Empty);
        internal static void ResetInstanceForTesting() => _instance = null;
    }
}
