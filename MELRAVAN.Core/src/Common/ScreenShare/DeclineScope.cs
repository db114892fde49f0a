/*
 * Whether a screen share decline covers access or an extension, fixed at 0 and 1.
 */
namespace MELRAVAN.Common.ScreenShare
{
    internal enum DeclineScope
    {
        Access = 0,
        Extension = 1
    }
}
