using System;

namespace MELRAVAN.Common.ScreenShare
{
    /// <summary>
    /// Event args for the <c>FrameArrived</c> event raised by frame sources.
    /// </summary>
    public class FrameArrivedEventArgs : EventArgs
    {
        /// <summary>
        /// BGRA8 pixel data (<c>Width × Height × 4</c>).
        /// </summary>
        public byte[] BgraData { get; set; }

        /// <summary>
        /// Platform-specific texture handle for GPU-to-GPU upload.
        /// </summary>
        public IntPtr TexturePtr { get; set; }

        /// <summary>
        /// Width and Height give the BgraData size: 1920×1080 needs 8,294,400 bytes.
        /// </summary>
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
