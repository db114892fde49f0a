using System;
using System.Collections.Generic;

namespace MELRAVAN.Common.ScreenShare
{
    /// <summary>
    /// Represents the encoder parameters for a single quality tier.
    /// </summary>
    public struct QualityTierConfig
    {
        /// <summary>
        /// Format: Fps = target frames per second, Bps = target bits per second, KeyframeInterval = keyframe interval in frames.
        /// Fps (frames per second).
        /// </summary>
        public readonly int Fps;

        /// <summary>
        /// Bps (bits per second).
        /// </summary>
        public readonly int Bps;

        /// <summary>
        /// KeyframeInterval (frames between keyframe requests).
        /// </summary>
        public readonly int KeyframeInterval;

        /// <summary>
        /// Initializes a new quality tier configuration with specified bitrates and FPS.
        /// </summary>
        public QualityTierConfig(int fps, int bps, int keyframeInterval)
        {
            Fps = fps;
            Bps = bps;
            KeyframeInterval = keyframeInterval;
        }
    }

    /// <summary>
    /// Lookup table and helpers that map a QualityTier to its encoder parameters.
    /// </summary>
    public static class QualityTiers
    {
        /// <summary>
        /// Maps each QualityTier to its encoder parameters.
        /// </summary>
        public static readonly Dictionary<QualityTier, QualityTierConfig> Config =
            new Dictionary<QualityTier, QualityTierConfig>
            {
                { QualityTier._1080p60, new QualityTierConfig(60, 8_000_000, 180) },
                { QualityTier._1080p30, new QualityTierConfig(30, 5_000_000, 90) },
                { QualityTier._1080p15, new QualityTierConfig(15, 2_000_000, 45) },
                { QualityTier._1080p10, new QualityTierConfig(10, 1_000_000, 30) }
            };

        /// <summary>
        /// Returns the encoder parameters for the given tier.
        /// </summary>
        /// <param name="tier">QualityTier to evaluate.</param>
        public static QualityTierConfig GetConfig(QualityTier tier)
        {
            // Every tier's keyframe interval is three seconds of frames, e.g. 180 at 60 fps and 45
            // at 15 fps. A tier missing from Config makes this indexer throw KeyNotFoundException.
            return Config[tier];
        }

        /// <summary>
        /// Retrieves the next lower quality tier for video resolution and frame rate settings.
        /// </summary>
        /// <remarks>This method is useful for implementing adaptive streaming or fallback mechanisms
        /// where lowering video quality is necessary due to performance or network constraints.</remarks>
        /// <param name="tier">The current quality tier from which to determine the next lower tier. Must be a valid QualityTier value.</param>
        /// <returns>A nullable QualityTier representing the next lower quality tier if one exists; otherwise, null if the
        /// specified tier is already the lowest available.</returns>
        public static QualityTier? TierBelow(QualityTier tier)
        {
            // TierBelow and TierAbove must stay mirror images over the same four tiers as Config;
            // the ladder is 60, 30, 15 and 10 fps.
            switch (tier)
            {
                case QualityTier._1080p60: return QualityTier._1080p30;
                case QualityTier._1080p30: return QualityTier._1080p15;
                case QualityTier._1080p15: return QualityTier._1080p10;
                // Also returns null for any value not listed, not only for the lowest tier.
                default: return null; // Already at the lowest tier.
            }
        }

        /// <summary>
        /// Retrieves the next higher video quality tier based on the specified current tier.
        /// </summary>
        /// <remarks>Use this method to incrementally increase video resolution and frame rate quality.
        /// The returned tier can be used to offer users an immediate improvement in video playback quality, up to the
        /// highest available tier.</remarks>
        /// <param name="tier">The current video quality tier for which to retrieve the next higher tier. Must be a valid QualityTier
        /// value.</param>
        /// <returns>A nullable QualityTier representing the next higher video quality tier if one exists; otherwise, null if
        /// the input tier is already the highest available tier.</returns>
        public static QualityTier? TierAbove(QualityTier tier)
        {
            switch (tier)
            {
                case QualityTier._1080p10: return QualityTier._1080p15;
                case QualityTier._1080p15: return QualityTier._1080p30;
                case QualityTier._1080p30: return QualityTier._1080p60;
                default: return null; // Already at the highest tier.
            }
        }

        /// <summary>
        /// Convert a QualityTier enum value to its wire format string (e.g. _1080p60 to "1080p60").
        /// </summary>
        /// <param name="tier">QualityTier to evaluate.</param>
        public static string ToWireFormat(QualityTier tier)
        {
            // The wire string is the enum member name without leading underscores, so renaming a
            // member changes what goes on the wire.
            return tier.ToString().TrimStart('_');
        }
    }
}
