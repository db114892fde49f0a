namespace MELRAVAN.Common.ScreenShare
{
    /// <summary>
    /// Position and size of a capture source on the desktop, in logical pixels.
    /// </summary>
    public readonly record struct ScreenShareSourceBounds(int X, int Y, int Width, int Height);
}
