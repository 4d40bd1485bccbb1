/*
 * Converts between 32-bit BGRX pixels and 4:2:0 YUV with fixed-point integer maths, scaling
 * coefficients by 256 and adding 128 before the shift to round. Each conversion splits its output
 * rows into bands for Parallel.For; the bands write disjoint rows and only read the shared source.
 * BgrxToNv12 also pads a larger output by repeating the source's last row and column.
 */
using System.Threading.Tasks;

namespace QuaraTra;

/// <summary>
/// The software video path: converts the desktop's BGRX pixels to NV12 for the encoder, and decoded YUV 4:2:0 back to BGRX.
/// The work is split into bands of rows spread over the processor cores.
/// </summary>
internal static unsafe class YuvConvert
{
    /// <summary>Rows of output per band.</summary>
    private const int Band = 32;

    /// <summary>One core fewer than there are, at least one and at most eight.</summary>
    private static readonly ParallelOptions Parallelism = new()
        { MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount - 1, 1, 8) };

    /// <summary>
    /// Saturates into 0..255, since the colour maths can fall below or rise above that range.
    /// </summary>
    private static byte Clamp(int v) => v < 0 ? (byte)0 : v > 255 ? (byte)255 : (byte)v;

    /// <summary>
    /// The summed colour of the four source pixels that share one chroma sample.
    /// </summary>
    private struct Quad { public int sumB, sumG, sumR; }

    /// <summary>
    /// Writes one pixel's BT.709 limited-range luma and adds its colour to the quad.
    /// </summary>
    private static void BgrxToNv12Pixel(byte* p, byte* yOut, ref Quad q)
    {
        // Worked: white (255,255,255) gives (220*255+128)>>8 = 219, plus 16 = 235; black gives 16.
        int b = p[0], g = p[1], r = p[2];
        *yOut = (byte)(((47 * r + 157 * g + 16 * b + 128) >> 8) + 16);
        q.sumB += b;
        q.sumG += g;
        q.sumR += r;
    }

    /// <summary>
    /// Converts BGRX rows into NV12.
    /// <paramref name="srcWidth"/> and <paramref name="srcHeight"/> are what is really there: the rows and columns of a larger output plane beyond them repeat the last ones.
    /// </summary>
    public static void BgrxToNv12(byte* src, int srcStride, int srcWidth, int srcHeight, int width, int height,
        byte* y, int yStride, byte* uv, int uvStride)
    {
        if (((width | height) & 1) != 0 || width < srcWidth || height < srcHeight)
            throw new ArgumentException("NV12 needs even sides, at least the picture's");
        // Bands count pairs of rows, 16 pairs per band, rounded up: height 1080 gives 540 pairs
        // and 34 bands.
        var pairBands = (height / 2 + Band / 2 - 1) / (Band / 2);
        Parallel.For(0, pairBands, Parallelism, band =>
        {
            var top = band * (Band / 2);
            var end = Math.Min(height / 2, top + Band / 2);
            for (var j = top; j < end; j++)
            {
                // Clamping repeats the last source row: with srcHeight 1079 and height 1080, pair
                // 539 reads row 1078 twice.
                var y0 = Math.Min(2 * j, srcHeight - 1);
                var y1 = Math.Min(2 * j + 1, srcHeight - 1);
                // Offsets are computed in long so large strides and heights do not overflow int.
                var row0 = src + y0 * (long)srcStride;
                var row1 = src + y1 * (long)srcStride;
                var yRow0 = y + 2 * j * (long)yStride;
                var yRow1 = yRow0 + yStride;
                var uvRow = uv + j * (long)uvStride;
                // Each pixel pair writes U and V at adjacent positions, averaged over its own four source pixels. Columns past the source repeat its last column.
                for (var i = 0; i < width; i += 2)
                {
                    var left = Math.Min(i, srcWidth - 1) * 4;
                    var right = Math.Min(i + 1, srcWidth - 1) * 4;
                    Quad q;
                    q.sumB = q.sumG = q.sumR = 0;
                    BgrxToNv12Pixel(row0 + left, yRow0 + i, ref q);
                    BgrxToNv12Pixel(row0 + right, yRow0 + i + 1, ref q);
                    BgrxToNv12Pixel(row1 + left, yRow1 + i, ref q);
                    BgrxToNv12Pixel(row1 + right, yRow1 + i + 1, ref q);
                    // Averages the four samples with rounding; grey, with r = g = b, gives 128 for
                    // both U and V because each coefficient triple below sums to zero.
                    int b = (q.sumB + 2) >> 2, g = (q.sumG + 2) >> 2, r = (q.sumR + 2) >> 2;
                    // The chroma row is interleaved: U at the even byte, V at the odd byte after
                    // it.
                    uvRow[i] = Clamp(((-26 * r - 86 * g + 112 * b + 128) >> 8) + 128);
                    uvRow[i + 1] = Clamp(((112 * r - 102 * g - 10 * b + 128) >> 8) + 128);
                }
            }
        });
    }

    /// <summary>
    /// Reads chroma at (row/2)*uvStride + (col/2)*uvPixelStride, so separate planes use a pixel
    /// stride of 1 and an interleaved plane can be read with a stride of 2 and v one byte after u.
    /// No sizes are checked; every buffer must cover width by height.
    /// </summary>
    public static void Yuv420ToBgrx(byte* y, int yStride, byte* u, byte* v, int uvStride, int uvPixelStride,
        int width, int height, byte* dst, int dstStride)
    {
        // Bands of 32 rows, rounded up: 1080 rows give 34 bands.
        var bands = (height + Band - 1) / Band;
        Parallel.For(0, bands, Parallelism, band =>
        {
            var top = band * Band;
            var end = Math.Min(height, top + Band);
            for (var j = top; j < end; j++)
            {
                var yRow = y + j * (long)yStride;
                var chromaRow = (j / 2) * (long)uvStride;
                var dstRow = (uint*)(dst + j * (long)dstStride);
                for (var i = 0; i < width; i++)
                {
                    var c = chromaRow + (i / 2) * (long)uvPixelStride;
                    // Worked: Y 235 with U and V at 128 gives (298*219+128)>>8 = 255 in every
                    // channel; Y 16 gives 0.
                    var yy = 298 * (yRow[i] - 16);
                    var uu = u[c] - 128;
                    var vv = v[c] - 128;
                    var r = (yy + 459 * vv + 128) >> 8;
                    var g = (yy - 55 * uu - 136 * vv + 128) >> 8;
                    var b = (yy + 541 * uu + 128) >> 8;
                    // Packs 0xFFRRGGBB with alpha fixed at 255; on a little-endian machine the
                    // bytes land as B, G, R, 255.
                    dstRow[i] = 0xFF000000u | ((uint)Clamp(r) << 16) | ((uint)Clamp(g) << 8) | Clamp(b);
                }
            }
        });
    }
}
