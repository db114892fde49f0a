using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using Identity.Net.Mvvm;
using IDispatcher = Identity.Net.Mvvm.IDispatcher;

namespace MELRAVAN.Avalonia.Platform
{
    /// <summary>
    /// Tiny UI-thread shim for the cross-platform view models, backed by the
    /// Avalonia UI-thread dispatcher.
    /// </summary>
    public sealed class AvaloniaDispatcher : IDispatcher
    {
        public void Invoke(Action action)
        {
            // Skip the cross-thread marshal when we're already on the UI thread.
            var dispatcher = Dispatcher.UIThread;
            if (dispatcher.CheckAccess())
            {
                action();
                return;
            }
            // The UI thread can be gone for good by the time a worker's Invoke
            // lands on a shut-down dispatcher. Dropping that work is correct
            // (there is no UI left to update).
            try
            {
                // Blocks the calling worker until the UI thread has run the action.
                dispatcher.Invoke(action);
            }
            catch (InvalidOperationException ex) when (IsDispatcherShutdown(ex))
            {
                // Dispatcher no longer running — nothing to marshal to.
            }
        }

        public void Post(Action action)
        {
            // Post is not wrapped in the shutdown guard, so it is not covered by the catch that
            // Invoke and InvokeAsync use.
            Dispatcher.UIThread.Post(action);
        }

        public async Task InvokeAsync(Func<Task> action)
        {
            var dispatcher = Dispatcher.UIThread;
            // On the UI thread the action runs inline and is awaited directly instead of being
            // queued behind other dispatcher work.
            if (dispatcher.CheckAccess())
            {
                await action();
                return;
            }
            try
            {
                await dispatcher.InvokeAsync(action);
            }
            catch (InvalidOperationException ex) when (IsDispatcherShutdown(ex))
            {
                // Dispatcher no longer running — nothing to marshal to.
            }
        }

        // The shutdown race surfaces as InvalidOperationException with a
        // "shutdown" / "not running" / "has exited" style message, so match the message.
        internal static bool IsDispatcherShutdown(Exception ex)
        {
            // Matching is case-insensitive on the text only, so any other
            // InvalidOperationException with one of these words is also swallowed.
            var message = ex.Message;
            return message.Contains("shutdown", StringComparison.OrdinalIgnoreCase)
                   || message.Contains("not running", StringComparison.OrdinalIgnoreCase)
                   || message.Contains("has exited", StringComparison.OrdinalIgnoreCase);
        }
    }
}
