using MELRAVAN.Common;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.Platform.Linux;

/// <summary>
/// Linux MDM-enrollment probe. There is no device-registration query on Linux, so the
/// probe always reports that the registration state is unavailable.
/// </summary>
public sealed class LinuxMdmNative : IMdmNative
{
    /// <summary>
    /// Returns false meaning "unknown"; registered is always false and should not be read as "not
    /// registered".
    /// </summary>
    public bool TryGetDeviceRegistered(out bool registered)
    {
        registered = false;
        return false;
    }
}
