using System.Threading;
using Avalonia;
using Avalonia.Controls;

namespace MELRAVAN.Avalonia.View
{
    /// <summary>
    /// Resolves a window handle token for a visual: the platform handle of its
    /// top level when one is available, otherwise a process-unique synthetic
    /// negative token.
    /// </summary>
    internal static class ConsentGateToken
    {
        // Process-unique so two platform-handle-less windows never resolve to the same token.
        private static int _syntheticSequence;

        /// <summary>
        /// Returns the platform handle of the top level hosting <paramref name="source"/>
        /// when there is one. Otherwise returns a process-unique synthetic
        /// negative integer.
        /// </summary>
        public static nint Resolve(Visual source)
        {
            // The handle is zero or missing when the visual is not attached to a top level or the
            // platform exposes no handle.
            var descriptor = TopLevel.GetTopLevel(source)?.TryGetPlatformHandle()?.Handle;
            var handle = descriptor ?? System.IntPtr.Zero;
            return handle == System.IntPtr.Zero ? NextSyntheticToken() : handle;
        }

        private static nint NextSyntheticToken()
        {
            unchecked
            {
                // The tokens start at -1001 and keep decreasing, so they stay negative and clear
                // of zero. Interlocked keeps them distinct across threads. unchecked allows the
                // counter to wrap after int.MaxValue calls, and repeats are possible after that.
                return new System.IntPtr(-(System.Threading.Interlocked.Increment(ref _syntheticSequence) + 1000));
            }
        }
    }
}
