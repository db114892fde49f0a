using log4net;

namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

/// <summary>
/// Catalog of the H.264 encoders the client supports for the screen-share stream, and their selection at
/// runtime.
/// </summary>
/// <remarks>
/// The priority order puts hardware encoding first with automatic fallback to software. The first candidate
/// found in the GStreamer registry, checked sequentially, is the one used; if none is available no
/// screen-share session can start.
/// </remarks>
internal static class GstH264EncoderCatalog
{
    private static readonly ILog Log = LogManager.GetLogger("screen-share", "screen-share");

    /// <summary>
    /// Candidates in order from highest to lowest priority.
    /// </summary>
    internal static readonly IReadOnlyList<GstH264Encoder> Candidates = new[]
    {
        // VA hardware encoder: frames are uploaded into VA memory by vapostproc before encoding.
        new GstH264Encoder("vah264enc", isHardware: true, "bitrate", GstBitrateUnit.KilobitsPerSecond, "key-int-max",
            "b-frames=0", gpuPostProcFactory: "vapostproc", gpuMemoryFeature: "memory:VAMemory"),
        // Older VA-API hardware encoder, used without a GPU post-processing stage.
        new GstH264Encoder("vaapih264enc", isHardware: true, "bitrate", GstBitrateUnit.KilobitsPerSecond, "keyframe-period",
            "tune=low-power"),

        // Software path: the frames arrive in system memory, without a post-processing stage or memory feature.
        new GstH264Encoder("x264enc", isHardware: false, "bitrate", GstBitrateUnit.KilobitsPerSecond, "key-int-max",
            "tune=zerolatency speed-preset=veryfast bframes=0"),
        // openh264enc takes its bitrate in bits per second.
        new GstH264Encoder("openh264enc", isHardware: false, "bitrate", GstBitrateUnit.BitsPerSecond, "gop-size",
            "complexity=low"),
        // Last fallback.
        new GstH264Encoder("avenc_h264_omx", isHardware: false, "bitrate", GstBitrateUnit.BitsPerSecond, "gop-size",
            string.Empty)
    };

    /// <summary>
    /// Returns the first candidate present in the system's GStreamer, or <c>null</c> if none. Logs
    /// the choice, and logs an error when no encoder is available.
    /// </summary>
    public static GstH264Encoder? Resolve()
    {
        // HasElementFactory returns false when GStreamer cannot initialize, so a host without the
        // library falls through to the null result.
        foreach (var candidate in Candidates)
        {
            if (!GstInterop.HasElementFactory(candidate.FactoryName))
            {
                continue;
            }

            Log.Info($"[SCREENSHARE] H.264 encoder selected: {candidate.FactoryName} " +
                     $"({(candidate.IsHardware ? "hardware" : "software")})");

            // This is a warning only; the encoder is still returned because a session with loose
            // bandwidth beats no session.
            if (candidate.FactoryName == "openh264enc")
            {
                // openh264enc does not keep to the tier bitrate, so the quality ladder cannot bound the
                // bandwidth with it; x264enc (gstreamer1.0-plugins-ugly) does.
                Log.Warn("[SCREENSHARE] openh264enc does not honour the tier bitrate (measured up to 40x on " +
                         "incompressible content) - the quality ladder cannot limit bandwidth on this host; " +
                         "install gstreamer1.0-plugins-ugly for x264enc, which does.");
            }

            return candidate;
        }

        Log.Error("[SCREENSHARE] No GStreamer H.264 encoder available - cannot start a screen-share session");
        return null;
    }

    /// <summary>
    /// Variant with an injected lookup, to test the priority order without depending on the encoders installed
    /// on the host: returns the highest-priority candidate for which <paramref name="isInstalled"/> returns <c>true</c>.
    /// </summary>
    internal static GstH264Encoder? Resolve(Func<string, bool> isInstalled)
    {
        // Must walk Candidates in the same order as Resolve() so tests check the real priority.
        foreach (var candidate in Candidates)
        {
            if (isInstalled(candidate.FactoryName))
            {
                return candidate;
            }
        }

        return null;
    }
}
