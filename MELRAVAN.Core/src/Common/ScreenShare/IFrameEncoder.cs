/*
 * Video frame encoder. It is initialized with size, bitrate, fps and keyframe interval, then
 * encodes BGRA byte arrays or a D3D texture handle. Bitrate, fps and forced keyframes can be
 * changed; the texture overload goes with SupportsTextureInput.
 */
using System;

namespace MELRAVAN.Common.ScreenShare
{
    public interface IFrameEncoder : IDisposable
    {
        string EncoderName { get; }
        bool SupportsTextureInput { get; }

        void Initialize(int width, int height, int bps, int fps, int keyFrameInterval);
        byte[] Encode(byte[] bgraData, int width, int height);
        byte[] Encode(nint d3dTexture, int width, int height);
        void SetBitrate(int bps);
        void SetFps(float fps);
        void ForceNextKeyframes(int count = 2);
    }
}
