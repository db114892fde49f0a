using log4net;

namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

/// <summary>Unit of the native bitrate property.</summary>
internal enum GstBitrateUnit : byte
{
    /// <summary>
    /// The explicit values keep the byte layout fixed; the enum must match each encoder's real
    /// unit, or the bitrate is off by a factor of 1000.
    /// </summary>
    KilobitsPerSecond = 1,
    BitsPerSecond = 0
}

/// <summary>
/// Definition of an H.264 encoder usable inside a GStreamer pipeline
/// (<c>&lt;encoder&gt; &lt;props&gt; ! video/x-h264 ! h264parse</c>). The class is immutable: it only describes
/// the encoder, not any execution state.
/// </summary>
/// <remarks>
/// <para>
/// Each encoder names its bitrate and keyframe-interval properties differently and expects a different unit:
/// </para>
/// <list type="bullet">
/// <item><c>vah264enc</c> - <c>bitrate</c> in kbit/s, GOP via <c>key-int-max</c>; fed through <c>vapostproc</c>
///   with frames in <c>memory:VAMemory</c>.</item>
/// <item><c>vaapih264enc</c> - <c>bitrate</c> in kbit/s, GOP via <c>keyframe-period</c>.</item>
/// <item><c>x264enc</c> - <c>bitrate</c> in kbit/s, GOP via <c>key-int-max</c>.</item>
/// <item><c>openh264enc</c> - <c>bitrate</c> in <b>bit/s</b>, GOP via <c>gop-size</c>.</item>
/// <item><c>avenc_h264_omx</c> - <c>bitrate</c> in bit/s, GOP via <c>gop-size</c>.</item>
/// </list>
/// </remarks>
internal sealed class GstH264Encoder
{
    /// <summary>
    /// The two GPU parameters go together: give both for a chain with a post-processing stage, or
    /// neither.
    /// </summary>
    public GstH264Encoder(string factoryName, bool isHardware, string bitrateProperty, GstBitrateUnit bitrateUnit,
        string keyframeProperty, string extraLaunchProperties, string? gpuPostProcFactory = null,
        string? gpuMemoryFeature = null)
    {
        FactoryName = factoryName;
        IsHardware = isHardware;
        BitrateProperty = bitrateProperty;
        BitrateUnit = bitrateUnit;
        KeyframeProperty = keyframeProperty;
        ExtraLaunchProperties = extraLaunchProperties;
        GpuPostProcFactory = gpuPostProcFactory;
        GpuMemoryFeature = gpuMemoryFeature;
    }

    /// <summary>Factory name (<c>gst_element_factory_find</c>), e.g. <c>vah264enc</c>.</summary>
    public string FactoryName { get; }

    /// <summary>Whether the encoder runs in hardware (VA-API/equivalent) rather than in software.</summary>
    public bool IsHardware { get; }

    /// <summary>Bitrate property name (<c>bitrate</c>).</summary>
    public string BitrateProperty { get; }

    /// <summary>Unit that the native bitrate property expects.</summary>
    public GstBitrateUnit BitrateUnit { get; }

    /// <summary>Intra frame interval property name (<c>key-int-max</c>, <c>keyframe-period</c>, <c>gop-size</c>).</summary>
    public string KeyframeProperty { get; }

    /// <summary>
    /// Launch properties specific to the encoder (zero-latency tuning, B-frames, speed preset, etc.).
    /// Appended to the encoder element in the pipeline description.
    /// </summary>
    public string ExtraLaunchProperties { get; }

    /// <summary>
    /// GStreamer post-processing/conversion element that this encoder requires <b>on the GPU</b> to receive the
    /// raster (e.g. <c>vapostproc</c> for VA). <c>null</c> if the encoder takes the raster as is. When set,
    /// <see cref="GpuMemoryFeature"/> is set too.
    /// </summary>
    public string? GpuPostProcFactory { get; }

    /// <summary>
    /// GStreamer memory feature of the caps in front of the encoder when <see cref="GpuPostProcFactory"/> is in
    /// the chain (<c>memory:VAMemory</c>). <c>null</c> in chains without a GPU post-processing stage.
    /// </summary>
    public string? GpuMemoryFeature { get; }

    /// <summary>
    /// Converts bits per second into the unit that the bitrate property expects.
    /// It never returns 0: a sharing session should always report a limit.
    /// </summary>
    public uint ToBitrateValue(int bitsPerSecond)
    {
        // A zero or negative request still yields the smallest positive limit, so the encoder
        // never receives 0.
        if (bitsPerSecond <= 0)
        {
            return 1;
        }

        // Example: 2,500,500 bit/s becomes 2501 kbit/s, while openh264enc receives 2500500
        // unchanged.
        return BitrateUnit switch
        {
            GstBitrateUnit.BitsPerSecond => (uint)bitsPerSecond,
            _ => (uint)Math.Max(1, (bitsPerSecond + 999) / 1000) // ceiling integer - fewer than 1 kbit/s rounds to 1
        };
    }
}
