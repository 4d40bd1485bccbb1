/*
 * Turns one rectangle of a 4-byte-per-pixel frame into a pooled byte buffer tagged with an
 * encoding: 2 for a single colour, 3 for deflated per-row deltas and 1 for JPEG. Encode first
 * checks for one colour. Otherwise, depending on tryLossless, the JPEG encoder and the size ratio,
 * it builds JPEG, lossless or both in a per-thread MemoryStream and copies the chosen result out.
 * DeltaRow and UndeltaRow are exact inverses: EncodeLossless uses the first, and DecodeLossless
 * inflates the data and applies the second. WarmUp runs Encode on a patterned test tile.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Drawing;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;

namespace QuaraTra.Host;

/// Compresses one tile of a captured frame into bytes ready for the wire.
static class TileCodec
{
    /// <summary>
    /// Each thread gets its own stream, so concurrent Encode calls never share one. A ThreadStatic
    /// field's initializer would not run on every thread, hence the lazy creation in Encode.
    /// Contents last only until the next SetLength(0), which is why results are copied out.
    /// </summary>
    [ThreadStatic]
    static MemoryStream? _scratch;

    /// Null when no JPEG encoder is available; tiles are then always sent lossless.
    public static IJpegEncoder? Jpeg { get; set; }

    /// The returned buffer comes from the ArrayPool and is returned by whoever sends it.
    public static unsafe EncodedRect Encode(nint pixels, int stride, Rectangle r, int quality, bool tryLossless, double losslessVsJpeg = 0)
    {
        // Address of the rectangle's top-left pixel at 4 bytes per pixel; the nint casts keep Y *
        // stride from overflowing int on tall frames.
        var p = (byte*)pixels + (nint)r.Y * stride + (nint)r.X * 4;

        // A tile of one colour is sent as that colour.
        var color = *(uint*)p & 0xFFFFFF;
        // The first pixel's low three bytes are the reference colour, so the fourth byte never
        // prevents a match.
        if (IsSolid(p, stride, r.Width, r.Height, color))
        {
            // Rent may return a larger array; the 4 passed on is the real length, and the colour
            // goes out as four little-endian bytes.
            var buffer = ArrayPool<byte>.Shared.Rent(4);
            BinaryPrimitives.WriteUInt32LittleEndian(buffer, color);
            return new EncodedRect(r, Proto.EncSolid, buffer, 4);
        }

        // SetLength(0) before each encoder call below discards whatever the previous tile or
        // attempt left in the stream.
        var scratch = _scratch ??= new MemoryStream(64 * 1024);
        // Read once, so the checks and calls below all use the same encoder even if the property
        // is reassigned meanwhile.
        var jpeg = Jpeg;

        // Both are produced and the lossless one is sent only while it stays within its budget, which
        // depends on the size of the JPEG.
        if (tryLossless && jpeg is not null && losslessVsJpeg > 0)
        {
            scratch.SetLength(0);
            jpeg.Encode(p, stride, r.Width, r.Height, quality, scratch);
            // Copied out of scratch because the lossless attempt next reuses the same stream.
            var fallback = Copy(r, Proto.EncJpeg, scratch);

            scratch.SetLength(0);
            // The budget is the smaller of 0.75 bytes per pixel and the JPEG size times
            // losslessVsJpeg. For a 64×64 tile with a 2,000-byte JPEG and a ratio of 1.2:
            // min(3,072, 2,400) = 2,400, so lossless wins only at 2,400 bytes or less.
            if (EncodeLossless(p, stride, r.Width, r.Height, scratch,
                    Math.Min((long)(r.Width * r.Height * LosslessBudget), (long)(fallback.Length * losslessVsJpeg))))
            {
                // The losing JPEG's rented buffer goes back to the pool here, since only the
                // lossless copy is handed on.
                ArrayPool<byte>.Shared.Return(fallback.Buffer);
                return Copy(r, Proto.EncLossless, scratch);
            }
            // Lossless went over budget; the partial deflate data left in scratch is discarded by
            // the next SetLength(0).
            return fallback;
        }

        // Without a JPEG encoder the lossless result is all that can be sent.
        if (tryLossless || jpeg is null)
        {
            scratch.SetLength(0);
            // With no JPEG encoder the budget is long.MaxValue, so EncodeLossless cannot fail on
            // size. Otherwise it is 0.75 bytes per pixel, for example 3,072 bytes for 64×64.
            var budget = jpeg is null ? long.MaxValue : (long)(r.Width * r.Height * LosslessBudget);
            // Reached when tryLossless is set but losslessVsJpeg is not positive, or when there is
            // no JPEG encoder; an over-budget result falls through to JPEG below.
            if (EncodeLossless(p, stride, r.Width, r.Height, scratch, budget) || jpeg is null)
                return Copy(r, Proto.EncLossless, scratch);
        }

        // Clears any partial lossless output. JPEG is also the only path taken when tryLossless is
        // false and an encoder exists.
        scratch.SetLength(0);
        jpeg.Encode(p, stride, r.Width, r.Height, quality, scratch);
        return Copy(r, Proto.EncJpeg, scratch);
    }

    /// <summary>
    /// Copies only the stream's used bytes into a rented array, which may be longer than length;
    /// the caller must use the returned length, not Buffer.Length.
    /// </summary>
    static EncodedRect Copy(Rectangle r, byte encoding, MemoryStream ms)
    {
        var length = (int)ms.Length;
        var buffer = ArrayPool<byte>.Shared.Rent(length);
        ms.GetBuffer().AsSpan(0, length).CopyTo(buffer);
        return new EncodedRect(r, encoding, buffer, length);
    }

    /// Bytes per pixel a lossless tile may take before JPEG is used instead.
    const double LosslessBudget = 0.75;

    /// Deflates the delta rows of a tile into output and gives up as soon as output passes the budget.
    static unsafe bool EncodeLossless(byte* p, int stride, int w, int h, MemoryStream output, long budget)
    {
        // Holds one row of 3-byte deltas; the rented array may exceed w * 3, so only the first w *
        // 3 bytes are written and deflated.
        var row = ArrayPool<byte>.Shared.Rent(w * 3);
        try
        {
            // leaveOpen keeps output usable after the deflater is disposed. Disposal, also on the
            // early return, flushes the remaining compressed bytes into output.
            using (var deflate = new DeflateStream(output, CompressionLevel.Fastest, leaveOpen: true))
            {
                fixed (byte* d = row)
                    for (var y = 0; y < h; y++)
                    {
                        DeltaRow(p + (nint)y * stride, d, w);
                        deflate.Write(row, 0, w * 3);
                        // Deflate buffers internally, so output can lag behind what has been
                        // written; this check only cuts the work short on tiles that clearly
                        // compress badly.
                        if (output.Length > budget) return false;
                    }
            }
            // Measured again after disposal has flushed the tail, which can still push a tile over
            // budget at the very end.
            return output.Length <= budget;
        }
        finally { ArrayPool<byte>.Shared.Return(row); }
    }

    /// Turns one row of BGRX pixels into three bytes per pixel, each the difference from the pixel to its
    /// left. The first pixel has no left neighbour and is stored as it is.
    internal static unsafe void DeltaRow(byte* src, byte* dst, int w)
    {
        var x = 0;

        // The vector path needs Simd.CanShuffle and at least 8 pixels. The first pixel is copied
        // unchanged because it has no left neighbour.
        if (Simd.CanShuffle && w >= 8)
        {
            var shuffle = Vector128.Create(
                (byte)0, 1, 2, 4, 5, 6, 8, 9, 10, 12, 13, 14, 128, 128, 128, 128);
            *dst = *src; dst[1] = src[1]; dst[2] = src[2];
            x = 1;
            // Each step subtracts pixels x-1..x+2 from x..x+3 bytewise, with wrapping, and packs
            // the four 3-byte results. The store writes 16 bytes, so x + 6 <= w keeps it within
            // the row's w * 3 bytes, and the 4 extra bytes are overwritten by the next step or the
            // scalar loop. For w = 8 only x = 1 runs, writing bytes 3..18 of 24, and pixels 5 to 7
            // go to the scalar loop.
            for (; x + 6 <= w; x += 4)
                Simd.Shuffle(Vector128.Load(src + x * 4) - Vector128.Load(src + (x - 1) * 4), shuffle)
                    .Store(dst + x * 3);
        }

        var left0 = 0; var left1 = 0; var left2 = 0;
        // After the vector loop, the left neighbour is the last pixel that loop consumed.
        if (x > 0)
        {
            left0 = src[x * 4 - 4]; left1 = src[x * 4 - 3]; left2 = src[x * 4 - 2];
        }
        for (; x < w; x++)
        {
            var b = src[x * 4]; var g = src[x * 4 + 1]; var r = src[x * 4 + 2];
            // The byte casts wrap. A current value of 3 after a left value of 250 stores 9, and
            // UndeltaRow's 250 + 9 wraps back to 3.
            dst[x * 3]     = (byte)(b - left0);
            dst[x * 3 + 1] = (byte)(g - left1);
            dst[x * 3 + 2] = (byte)(r - left2);
            left0 = b; left1 = g; left2 = r;
        }
    }

    /// Reverses DeltaRow, writing opaque pixels.
    internal static unsafe void UndeltaRow(byte* src, uint* dst, int w)
    {
        // carry ends up holding the last pixel decoded by the vector part, one channel per byte,
        // to seed the scalar loop.
        var x = 0; uint carry = 0;
        if (Simd.CanShuffle && w >= 8)
        {
            // Spreads four 3-byte pixels over four lanes, shifts by one and by two lanes for the prefix sum,
            // and picks the last lane for the next vector.
            var broadcast = Vector128.Create(
                (byte)0, 1, 2, 128, 3, 4, 5, 128, 6, 7, 8, 128, 9, 10, 11, 128);
            var byOneLane = Vector128.Create(
                (byte)128, 128, 128, 128, 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11);
            var byTwoLanes = Vector128.Create(
                (byte)128, 128, 128, 128, 128, 128, 128, 128, 0, 1, 2, 3, 4, 5, 6, 7);
            var gather = Vector128.Create(
                (byte)12, 13, 14, 15, 12, 13, 14, 15, 12, 13, 14, 15, 12, 13, 14, 15);
            var alpha = Vector128.Create(0xFF000000u).AsByte();
            var total = Vector128<byte>.Zero;

            // Same bound as in DeltaRow: the 16-byte load from src + x * 3 must stay within the
            // row's w * 3 bytes.
            for (; x + 6 <= w; x += 4)
            {
                var value = Simd.Shuffle(Vector128.Load(src + x * 3), broadcast);
                // With per-channel deltas d0..d3 in the four lanes, this add gives d0, d0+d1,
                // d1+d2, d2+d3, and the next gives d0, d0+d1, d0+d1+d2, d0+..+d3. Byte lanes add
                // modulo 256 with no carry between channels, matching DeltaRow's wrapping
                // subtraction.
                value += Simd.Shuffle(value, byOneLane);
                value += Simd.Shuffle(value, byTwoLanes);
                (value + total | alpha).AsUInt32()
                    .Store(dst + x);

                // total is the running total: the group's last lane is copied to all four lanes and
                // added, so the next group starts from the last decoded pixel.
                total = total + Simd.Shuffle(value, gather);
            }
            carry = total.AsUInt32().ToScalar();
        }

        // The first delta byte accumulates into r and is placed in the low byte, which restores
        // the source pixel's channel order; the top byte becomes 0xFF.
        var r = (byte)carry; var g = (byte)(carry >> 8); var b = (byte)(carry >> 16);
        for (; x < w; x++)
        {
            r += src[x * 3]; g += src[x * 3 + 1]; b += src[x * 3 + 2];
            dst[x] = 0xFF000000 | ((uint)b << 16) | ((uint)g << 8) | r;
        }
    }

    public unsafe static void DecodeLossless(byte[] data, int offset, int length,
        byte* dst, int dstStride, int w, int h)
    {
        // Inflates several rows per read; if that fails, the tile is decoded again one row at a time.
        var group = Math.Clamp(65536 / Math.Max(1, w * 3), 1, Math.Max(1, h));
        // group is the number of rows that fit in about 64 KiB per read. At w = 1920 it is 65536 /
        // 5760 = 11 rows; a 64-wide tile gives 341, clamped to h; rows wider than 65536 bytes give
        // 1.
        var raw = ArrayPool<byte>.Shared.Rent(group * w * 3);
        try
        {
            using var inflate = new DeflateStream(
                new MemoryStream(data, offset, length, writable: false), CompressionMode.Decompress);
            fixed (byte* r = raw)
                for (var y = 0; y < h; y += group)
                {
                    var rows = Math.Min(group, h - y);
                    // ReadExactly throws EndOfStreamException, an IOException, when the data ends
                    // early, and InvalidDataException for a corrupt stream; both lead to the
                    // row-by-row pass.
                    inflate.ReadExactly(raw, 0, rows * w * 3);
                    for (var i = 0; i < rows; i++)
                        UndeltaRow(r + i * w * 3, (uint*)(dst + (nint)(y + i) * dstStride), w);
                }
            // Returning here means the call at the end runs only after a caught exception; the
            // finally still returns raw to the pool.
            return;
        }
        catch (Exception e) when (e is InvalidDataException or IOException) { }
        finally { ArrayPool<byte>.Shared.Return(raw); }
        // Rows written before the failure are overwritten from the top. Exceptions in this pass
        // are not caught here and reach the caller.
        DecodeLosslessByRow(data, offset, length, dst, dstStride, w, h);
    }

    static unsafe void DecodeLosslessByRow(byte[] data, int offset, int length,
        byte* dst, int dstStride, int w, int h)
    {
        var raw = ArrayPool<byte>.Shared.Rent(w * 3);
        try
        {
            using var inflate = new DeflateStream(
                new MemoryStream(data, offset, length, writable: false), CompressionMode.Decompress);
            fixed (byte* r = raw)
                for (var y = 0; y < h; y++)
                {
                    inflate.ReadExactly(raw, 0, w * 3);
                    UndeltaRow(r, (uint*)(dst + (nint)y * dstStride), w);
                }
        }
        finally { ArrayPool<byte>.Shared.Return(raw); }
    }

    /// Whether every pixel of the tile has the given colour, ignoring the fourth byte. Eight and then four
    /// pixels are compared at a time where the hardware allows, the rest one by one.
    private static unsafe bool IsSolid(byte* p, int stride, int w, int h, uint color)
    {
        // The masks drop each pixel's fourth byte before comparing. Every row restarts at p + y *
        // stride because stride may exceed w * 4. For w = 13 with both vector sizes available, a
        // row takes one 8-pixel compare, one 4-pixel compare and one single compare. With zero
        // width or height nothing is compared, and the result is true.
        var mask256 = Vector256.Create(0xFFFFFFu);
        var color256 = Vector256.Create(color);
        var mask128 = Vector128.Create(0xFFFFFFu);
        var color128 = Vector128.Create(color);
        for (var y = 0; y < h; y++)
        {
            var row = (uint*)(p + (nint)y * stride);
            var x = 0;
            if (Vector256.IsHardwareAccelerated)
            {
                for (; x + 8 <= w; x += 8)
                    if (!Vector256.EqualsAll(Vector256.Load(row + x) & mask256, color256)) return false;
            }

            if (Vector128.IsHardwareAccelerated)
            {
                for (; x + 4 <= w; x += 4)
                    if (!Vector128.EqualsAll(Vector128.Load(row + x) & mask128, color128)) return false;
            }

            for (; x < w; x++)
                if ((row[x] & 0xFFFFFF) != color) return false;
        }
        return true;
    }

    /// Encodes a test tile both ways and throws the results away, so the first real tile does not also pay
    /// for the codecs' first use.
    public unsafe static void WarmUp()
    {
        try
        {
            // Native memory, freed in the finally, gives Encode the raw pointer it expects.
            var p = (byte*)NativeMemory.Alloc(64 * 64 * 4);
            try
            {
                // The pattern makes neighbouring pixels differ (bytes 0, 31, 62, then 124, 155,
                // 186), so the single-colour shortcut fails and the codecs themselves run.
                for (var i = 0; i < 64 * 64 * 4; i++) p[i] = (byte)(i * 31 + (i >> 8));
                var r = new Rectangle(0, 0, 64, 64);
                // The first call takes JPEG if an encoder is set, otherwise lossless. The second
                // takes lossless within 3,072 bytes (0.75 × 4,096 pixels) or falls back to JPEG.
                var first = Encode((nint)p, 64 * 4, r, 60, false);
                var second = Encode((nint)p, 64 * 4, r, 60, true);
                ArrayPool<byte>.Shared.Return(first.Buffer);
                ArrayPool<byte>.Shared.Return(second.Buffer);
            }
            finally { NativeMemory.Free(p); }
        }
        catch (Exception e)
        {
            // Failures are only logged, so a failed warm-up does not throw to the caller.
            Log.Write($"Codec warm-up failed: {e.Message}");
        }
    }
}
