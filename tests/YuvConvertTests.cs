/*
 * Round-trips a small BGRX image through NV12 and back, checking that real pixels survive within
 * ±6 and that padding repeats the nearest edge pixel.
 */
using Xunit;

namespace QuaraTra.Tests;

public unsafe class YuvConvertTests
{
    [Fact]
    public void BgrxThroughNv12ComesBackCloseAndPadsWithTheLastPixels()
    {
        // 6×3 of two colours, left half orange and right half teal, into an 8×4 plane.
        var src = new byte[6 * 3 * 4];
        for (int i = 0; i < 18; i++)
            (src[i * 4], src[i * 4 + 1], src[i * 4 + 2]) = i % 6 < 2 ? ((byte)20, (byte)120, (byte)240) : ((byte)180, (byte)160, (byte)10);
        var y = new byte[8 * 4];
        var uv = new byte[8 * 2];
        var back = new byte[8 * 4 * 4];
        fixed (byte* s = src, py = y, puv = uv, b = back)
        {
            // Source stride 24 is 6 pixels × 4 bytes; the 6×3 image fills an 8×4 luma plane and an
            // 8×2 chroma plane.
            YuvConvert.BgrxToNv12(s, 24, 6, 3, 8, 4, py, 8, puv, 8);
            // NV12 interleaves U and V, so V starts one byte after U.
            YuvConvert.Yuv420ToBgrx(py, 8, puv, puv + 1, 8, 2, 8, 4, b, 32);
        }
        // Pixel (7,3) lies in padding, so Math.Min clamps it to source pixel (5,2).
        foreach (var (x, row) in new[] { (0, 0), (5, 2), (7, 3) })
            for (int c = 0; c < 3; c++)
                Assert.InRange(back[(row * 8 + x) * 4 + c], src[(Math.Min(row, 2) * 6 + Math.Min(x, 5)) * 4 + c] - 6, src[(Math.Min(row, 2) * 6 + Math.Min(x, 5)) * 4 + c] + 6);
        // A padded width of 7 must be refused.
        Assert.Throws<ArgumentException>(() => { fixed (byte* s = src, py = y, puv = uv) YuvConvert.BgrxToNv12(s, 24, 6, 3, 7, 4, py, 8, puv, 8); });
    }
}
