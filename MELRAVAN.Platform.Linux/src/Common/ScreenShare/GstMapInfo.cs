namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

/// <summary>
/// GStreamer's <c>GstMapInfo</c>, as filled in by <c>gst_memory_map</c> and <c>gst_buffer_map</c>.
/// </summary>
internal struct GstMapInfo
{
    /// <summary>
    /// Field order and the nint widths must mirror the native struct, since the native map call
    /// fills it in place.
    /// </summary>
    public nint Memory;
    public int Flags;
    public nint Data;
    public nint Size;
    public nint MaxSize;
    public nint UserData0;
    public nint UserData1;
    public nint UserData2;
    public nint UserData3;
    public nint Reserved0;
    public nint Reserved1;
    public nint Reserved2;
    public nint Reserved3;
}
