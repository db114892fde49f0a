/*
 * Launching the updater calls only UpdateWindow.ShowOrFocus, whatever hideDashboard is.
 */
using MELRAVAN.Avalonia.View;
namespace MELRAVAN.Avalonia.View;

internal static class UpdateLauncher
{
	public static void Launch(bool hideDashboard = false)
	{
		UpdateWindow.ShowOrFocus();
	}
}
