/*
 * The return says whether the registration state could be read, and registered holds that state.
 */
namespace MELRAVAN.Common.Platform
{
    public interface IMdmNative
    {
        bool TryGetDeviceRegistered(out bool registered);
    }
}
