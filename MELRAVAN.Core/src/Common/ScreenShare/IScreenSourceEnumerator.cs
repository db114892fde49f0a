/*
 * Lists monitors and windows as candidates, and restores a window addressed by its long handle.
 */
using System.Collections.Generic;

namespace MELRAVAN.Common.ScreenShare;

internal interface IScreenSourceEnumerator
{
    IReadOnlyList<ScreenSourceCandidate> EnumerateMonitors();

    IReadOnlyList<ScreenSourceCandidate> EnumerateWindows();

    void RestoreWindowIfMinimized(long handle);
}
