using System.Diagnostics;

namespace MELRAVAN.Common.Utils
{
    /// <summary>
    /// Launches an external URL via the OS-provided shell; the default implementation uses
    /// <see cref="ProcessStartInfo.UseShellExecute"/>. Hosts can substitute their own implementation.
    /// </summary>
    public interface IProcessLauncher
    {
        /// <summary>
        /// Opens the given URL using the platform default handler. Throws if the launch fails.
        /// </summary>
        void Launch(string url);
    }

    /// <summary>
    /// Default implementation: UseShellExecute opens the URL with the platform default handler.
    /// </summary>
    internal class DefaultProcessLauncher : IProcessLauncher
    {
        public void Launch(string url)
        {
            var psi = new ProcessStartInfo(url) { UseShellExecute = true };
            // The returned Process is disposed at once; the launched handler keeps running on its
            // own.
            using (Process.Start(psi)) { }
        }
    }
}
