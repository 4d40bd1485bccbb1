/*
 * Declares interfaces for a video decoder writing into a caller's pixel buffer and an encoder
 * returning bytes plus their length.
 */
namespace QuaraTra;

interface IVideoDecoder : IDisposable
{
    unsafe void Decode(byte[] data, int offset, int length, int width, int height, byte* dst, int dstStride);
    string Name { get; }
}

interface IVideoEncoder : IDisposable
{
    byte[] Encode(nint bgrx, int stride, bool keyframe, long timestampMs, out int length);
    int Bitrate { get; set; }
    string Name { get; }
}
