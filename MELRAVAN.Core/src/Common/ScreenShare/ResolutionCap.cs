using System;

namespace MELRAVAN.Common.ScreenShare
{
    internal static class ResolutionCap
    {
        /// <summary>
        /// Computes the mirror-encoder target size for a capped frame.
        ///
        /// <para>The scale is <c>min(maxW/srcW, maxH/srcH, 1)</c>, i.e. bounded by BOTH
        /// dimensions and never greater than 1. Taking only the width term would let a tall
        /// display exceed <c>maxHeight</c>; the downscale guarantees <c>targetW &lt;= srcW</c>
        /// and <c>targetH &lt;= srcH</c>.</para>
        ///
        /// <para>Both edges are forced even because the chroma subsampling is 2x2
        /// (I420 chroma is W/2 x H/2); an odd edge would starve the codec.</para>
        /// </summary>
        public static (int W, int H) ComputeTargetSize(int srcW, int srcH, int maxW, int maxH)
        {
            // For a 1080x1920 source capped to 1920x1080, the scale is min(1.78, 0.5625, 1) =
            // 0.5625, so the height term wins: 607 wide, rounded down to 606, by 1080.
            var scale = Math.Min(Math.Min((double)maxW / srcW, (double)maxH / srcH), 1.0);
            if (scale >= 1.0)
            {
                return (srcW & ~1, srcH & ~1);
            }

            var tw = (int)(srcW * scale) & ~1;
            var th = (int)(srcH * scale) & ~1;
            // Truncating and clearing bit 0 can reach 0 for a tiny scale; the floor of 2 keeps
            // both edges even and non-zero.
            return (Math.Max(2, tw), Math.Max(2, th));
        }
    }
}
