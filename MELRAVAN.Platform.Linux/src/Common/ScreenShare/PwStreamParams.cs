namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

/// <summary>
/// Builders for the POD parameters a <c>pw_stream</c> consumer offers when it connects:
/// the format it accepts, and the parameters describing the buffers and their metadata.
/// </summary>
/// <remarks>
/// Constants from PipeWire's <c>spa/param/format.h</c>, <c>spa/param/video/raw.h</c>,
/// <c>spa/buffer/meta.h</c> and <c>spa/param/param.h</c>.
/// </remarks>
internal static class PwStreamParams
{
    /// <summary>
    /// These have to match PipeWire's numbering exactly; a wrong value makes the parameter
    /// unreadable, not approximate.
    /// </summary>
    private const uint ObjectFormat = 262147;
    private const uint ObjectParamBuffers = 262148;
    private const uint ObjectParamMeta = 262149;

    private const uint ParamEnumFormat = 3;

    private const uint ParamBuffers = 5;

    private const uint ParamMeta = 6;

    private const uint FormatMediaType = 1;
    private const uint FormatMediaSubtype = 2;
    private const uint FormatVideoFormat = 131073;
    private const uint FormatVideoSize = 131075;
    private const uint FormatVideoFramerate = 131076;

    private const uint MediaTypeVideo = 2;
    private const uint MediaSubtypeRaw = 1;

    // SPA_VIDEO_FORMAT_* for the layouts the stream may offer.
    private const uint VideoFormatI420 = 2;
    private const uint VideoFormatYuy2 = 4;
    private const uint VideoFormatRgbx = 7;
    private const uint VideoFormatBgrx = 8;
    private const uint VideoFormatRgba = 11;
    private const uint VideoFormatBgra = 12;
    private const uint VideoFormatNv12 = 23;

    private const uint BuffersDataType = 6;
    private const uint MetaType = 1;
    private const uint MetaSize = 2;

    internal const uint MetaHeader = 1;
    internal const uint MetaVideoCrop = 2;
    internal const uint MetaCursor = 5;

    // Flags for MemPtr, MemFd and DmaBuf.
    private const int BufferDataTypes = 14;

    // Sizes of spa_meta_header, spa_meta_region, spa_meta_cursor and spa_meta_bitmap.
    private const int SizeOfMetaHeader = 32;
    private const int SizeOfMetaRegion = 16;
    /// <summary>
    /// These sizes must equal the native struct layouts or the negotiated meta area will be too
    /// small.
    /// </summary>
    private const int SizeOfMetaCursor = 28;
    private const int SizeOfMetaBitmap = 20;

    /// <summary>
    /// Size of <c>spa_meta_cursor</c> followed by its <c>spa_meta_bitmap</c>, plus
    /// <c>width * height</c> 32-bit pixels.
    /// </summary>
    internal static int CursorMetaSize(int width, int height)
        => SizeOfMetaCursor + SizeOfMetaBitmap + (width * height * 4);

    /// <summary>
    /// Formats the stream will accept.
    /// </summary>
    internal static byte[] BuildEnumFormat()
    {
        var pod = new SpaPodWriter();
        var sizeOffset = pod.BeginObject(ObjectFormat, ParamEnumFormat);
        pod.PropId(FormatMediaType, MediaTypeVideo);
        pod.PropId(FormatMediaSubtype, MediaSubtypeRaw);
        // BGRX comes first as the default and appears again as the first of the listed
        // alternatives.
        pod.PropChoiceId(
            FormatVideoFormat,
            SpaPodWriter.ChoiceEnum,
            VideoFormatBgrx, VideoFormatBgrx,
            VideoFormatBgra, VideoFormatRgbx, VideoFormatRgba, VideoFormatYuy2,
            VideoFormatNv12, VideoFormatI420);
        // Default first, then the range bounds.
        pod.PropChoiceRectangle(
            FormatVideoSize,
            SpaPodWriter.ChoiceRange,
            (1920, 1080), (1, 1), (8192, 8192));
        // The framerate range runs from 0/1 to 1000/1, with 30/1 as the default.
        pod.PropChoiceFraction(
            FormatVideoFramerate,
            SpaPodWriter.ChoiceRange,
            (30, 1), (0, 1), (1000, 1));
        pod.EndObject(sizeOffset);
        return pod.ToArray();
    }

    /// <summary>
    /// The memory types the buffers may use: MemPtr, MemFd or DmaBuf.
    /// </summary>
    internal static byte[] BuildParamBuffers()
    {
        var pod = new SpaPodWriter();
        var sizeOffset = pod.BeginObject(ObjectParamBuffers, ParamBuffers);
        // A flags choice with one value offers all three memory types as a single bitmask.
        pod.PropChoiceInt(BuffersDataType, SpaPodWriter.ChoiceFlags, BufferDataTypes);
        pod.EndObject(sizeOffset);
        return pod.ToArray();
    }

    /// <summary>
    /// Header metadata, so buffer timing survives the crossing.
    /// </summary>
    internal static byte[] BuildParamMetaHeader()
        => BuildFixedMeta(MetaHeader, SizeOfMetaHeader);

    /// <summary>
    /// Source rectangle metadata.
    /// </summary>
    internal static byte[] BuildParamMetaVideoCrop()
        => BuildFixedMeta(MetaVideoCrop, SizeOfMetaRegion);

    /// <summary>
    /// Cursor metadata with room for a bitmap from 1x1 up to 512x512, defaulting to 384x384,
    /// so the cursor stays crisp once the viewer scales the stream up.
    /// </summary>
    internal static byte[] BuildParamMetaCursor()
    {
        var pod = new SpaPodWriter();
        var sizeOffset = pod.BeginObject(ObjectParamMeta, ParamMeta);
        pod.PropId(MetaType, MetaCursor);
        // Same order as the other choices: default, then minimum, then maximum.
        pod.PropChoiceInt(MetaSize, SpaPodWriter.ChoiceRange,
            CursorMetaSize(384, 384), CursorMetaSize(1, 1), CursorMetaSize(512, 512));
        pod.EndObject(sizeOffset);
        return pod.ToArray();
    }

    private static byte[] BuildFixedMeta(uint metaType, int size)
    {
        var pod = new SpaPodWriter();
        var sizeOffset = pod.BeginObject(ObjectParamMeta, ParamMeta);
        pod.PropId(MetaType, metaType);
        pod.PropInt(MetaSize, size);
        pod.EndObject(sizeOffset);
        return pod.ToArray();
    }
}
