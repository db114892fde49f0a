/*
 * Supplies Linux local-input monitors to callers that only see the platform-neutral factory
 * interface.
 */
using MELRAVAN.Common.ScreenShare;

namespace MELRAVAN.Platform.Linux.Common.ScreenShare
{
	/// <summary>
	/// Creates <see cref="LinuxLocalInputMonitor"/> instances.
	/// </summary>
	internal sealed class LinuxLocalInputMonitorFactory : ILocalInputMonitorFactory
	{
		/// <summary>
		/// Each call builds a separate monitor, and its constructor starts background polling
		/// straight away.
		/// </summary>
		public ILocalInputMonitor Create() => new LinuxLocalInputMonitor();
	}
}
