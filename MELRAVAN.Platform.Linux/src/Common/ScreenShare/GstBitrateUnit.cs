namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

/// <summary>
/// The unit an encoder element's bitrate property is expressed in.
/// </summary>
internal enum GstBitrateUnit
{
    BitsPerSecond = 0,
    /// <summary>
    /// Encoder elements differ in the unit they use, so a value has to be converted before it is
    /// set.
    /// </summary>
    KilobitsPerSecond = 1,
}
