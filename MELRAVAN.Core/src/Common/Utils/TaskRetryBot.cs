/*
 * Runs queued async jobs one at a time on a 15-second timer. The job at the head of the queue is
 * retried until it returns true or has been tried three times, and then the next job starts.
 * AddTask enqueues a job, triggers an immediate attempt and starts the timer. An attempt that
 * finds the queue empty stops the timer. The attempt counter belongs to the head job and is reset
 * when that job is dequeued.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace MELRAVAN.Common.Utils
{
    class TaskRetryBot
    {
        /// <summary>
        /// The interval is in seconds and is multiplied by 1000 for the timer's milliseconds.
        /// </summary>
        private const int _interval = 15;
        private System.Timers.Timer _timer;
        private ConcurrentQueue<Func<Task<bool>>> _queue;
        private bool _isRunningTask;
        private readonly object _runLock = new object();
        // max 3 tries
        private int _curTaskRunTime = 0;
        public TaskRetryBot()
        {
            _queue = new ConcurrentQueue<Func<Task<bool>>>();
            _timer = new System.Timers.Timer(_interval * 1000);
            _timer.AutoReset = true;
            _timer.Elapsed += Run;
        }

        private void Run(object? sender, System.Timers.ElapsedEventArgs e)
        {
            // This flag keeps a slow attempt from overlapping the next tick or an AddTask call; it
            // is checked and set under a lock, so two checks landing at once are excluded.
            lock (_runLock)
            {
                if (_isRunningTask)
                {
                    return;
                }

                _isRunningTask = true;
            }
            Task.Run(async () =>
            {
                var success = false;
                try
                {
                    if (_queue.Count == 0 || _curTaskRunTime >= 3)
                    {
                        return;
                    }
                    // Peek rather than dequeue, so a failed job stays at the head for the next
                    // tick.
                    if (!_queue.TryPeek(out var task)) return;
                    _curTaskRunTime++;
                    // A thrown exception is swallowed by the empty catch and counts as one failed
                    // try.
                    success = await task.Invoke();
                }
                catch
                {

                }
                finally
                {
                    // Example: a job that returns false three times reaches a counter of 3, is
                    // dequeued, and the counter resets to 0; the next job starts on the following
                    // tick.
                    if (_curTaskRunTime >= 3 | success)
                    {
                        if (_queue.Count == 0 || _queue.TryDequeue(out var task))
                        {
                            _curTaskRunTime = 0;
                        }
                    }

                    _isRunningTask = false;

                    if (_queue.Count == 0)
                    {
                        // AddTask starts the timer again after enqueuing, so stopping it here does
                        // not strand later jobs.
                        _timer.Stop();
                    }
                }
            });

        }

        public void AddTask(Func<Task<bool>> task)
        {
            Task.Run(() =>
            {
                _queue.Enqueue(task);
                // The immediate attempt spares a new job a full interval's wait; if an attempt is
                // already running, this call returns at once.
                Run(null, null);
                _timer.Start();
            });
        }
    }
}
