/*
 * Compares each new frame of 4-byte pixels with a kept copy of the last one, in 64×64 tiles, and
 * marks the tiles that changed. Diff fills Dirty, stamps ChangedAt and refreshes the kept copy for
 * changed tiles. It can be limited to the tiles a source named, and it can spread tile rows across
 * threads. BuildRects turns a tile mask into pixel rectangles. Running KeepNearlySame on a frame
 * before Diff makes tiles with only small noise compare as unchanged. SettledLowTiles picks still
 * tiles whose SentQuality is below a target.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Threading;
using System.Threading.Tasks;

namespace QuaraTra.Host;
// Keeps the previous frame and works out which 64×64 tiles changed.
//
// No hashing: SequenceEqual on each tile row's 256 bytes exits at the first mismatch, so tiles that changed
// cost almost nothing and the memory walk is the whole price.
internal sealed class TileTracker : IDisposable
{
    public const int Size = 64;
    private const int BandTiles = 2;
    // Below this many tiles to compare, the rows are diffed on the calling thread.
    private const int SerialDiffTiles = 16;
    public readonly int Width, Height, Cols, Rows, Stride;
    private unsafe byte* _prev;
    public readonly bool[] Dirty;
    public readonly byte[] SentQuality;   // 0 = never sent; otherwise the quality the tile was sent at
    public readonly long[] ChangedAt;           // when the content last changed, for settle detection
    // Reused per diff instead of reallocated at ~30/s; Diff runs on one thread.
    private readonly bool[] _candidates;
    /// <summary>
    /// Starts at int.MaxValue so it does not by itself hold the first comparison after the initial
    /// frame to one thread. After that it holds the previous Diff's changed count, which gates
    /// fan-out.
    /// </summary>
    private int _lastChanged = int.MaxValue;
    /// <summary>
    /// One core is left free and at most eight are used: 4 processors give 3, 16 give 8, and 1
    /// gives 1.
    /// </summary>
    private static readonly ParallelOptions Parallelism = new() { MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount - 1, 1, 8) };

    public bool PrevValid { get; private set; }

    public unsafe TileTracker(int width, int height)
    {
        Width = width; Height = height;
        // Partial tiles round up: 1920×1080 gives 30 columns and 17 rows, with the last row only
        // 56 pixels tall. Stride assumes 4 bytes per pixel with no padding, which is 7680 here.
        Cols = (width + Size - 1) / Size;
        Rows = (height + Size - 1) / Size;
        Stride = width * 4;
        // The product is taken in long so that large screens do not overflow int. The memory
        // starts zeroed and is freed only by Dispose.
        _prev = (byte*)NativeMemory.AllocZeroed((nuint)(Stride * (long)height));
        Dirty = new bool[Cols * Rows];
        SentQuality = new byte[Cols * Rows];
        ChangedAt = new long[Cols * Rows];
        _candidates = new bool[Cols * Rows];
    }

    // The kept copy of the last frame.
    public unsafe nint Pixels => (nint)_prev;

    // Marks the tiles that differ from the previous frame and returns how many. `regions`, where not null,
    // limits the comparison to the tiles they touch.
    public unsafe int Diff(nint current, int currentStride, IReadOnlyList<Rectangle>? regions, long nowMs)
    {
        Array.Clear(Dirty);
        byte* cur = (byte*)current;

        // The very first frame ships whole.
        if (!PrevValid)
        {
            // Copied row by row because the source stride can differ from Stride; only Stride
            // bytes of each row are kept. _lastChanged is left as it was.
            for (int y = 0; y < Height; y++)
                Buffer.MemoryCopy(cur + (long)y * currentStride, _prev + (long)y * Stride, Stride, Stride);
            Array.Fill(Dirty, true);
            Array.Fill(ChangedAt, nowMs);
            PrevValid = true;
            return Dirty.Length;
        }

        // Which tiles a source has any stake in. null means it cannot say, and every tile is compared.
        bool[]? candidates = null;
        int hit = 0;
        if (regions != null)
        {
            candidates = _candidates;
            Array.Clear(candidates);
            foreach (var raw in regions)
            {
                var r = Rectangle.Intersect(raw, new Rectangle(0, 0, Width, Height));
                if (r.IsEmpty) continue;
                // Bottom and Right are exclusive, hence the minus one: a rectangle spanning x 60
                // to 130 touches columns 60/64 = 0 through 129/64 = 2.
                int r0 = r.Top / Size, r1 = (r.Bottom - 1) / Size;
                int c0 = r.Left / Size, c1 = (r.Right - 1) / Size;
                for (int tr = r0; tr <= r1; tr++)
                    for (int tc = c0; tc <= c1; tc++)
                        if (!candidates[tr * Cols + tc]) { candidates[tr * Cols + tc] = true; hit++; }
            }
            // Every rectangle lies outside the screen — a session that began mid-resize, nothing painted, or
            // a source reporting with the wrong base — is nothing, not an invitation to diff everything.
            if (hit == 0) return _lastChanged = 0;
        }

        int changed = 0;
        // Parallelising tiny diffs spends more on task dispatch than on the comparison itself. A short candidate
        // list stays serial, and so does any frame after one where little changed.
        bool fanOut = (candidates == null || hit > SerialDiffTiles) && _lastChanged > SerialDiffTiles;
        if (!fanOut)
            for (int tr = 0; tr < Rows; tr++)
                changed += DiffRow(current, currentStride, tr, candidates);
        else
            Parallel.For(0, Rows, Parallelism, tr =>
            {
                int c = DiffRow(current, currentStride, tr, candidates);
                // Bands write disjoint tiles, so only the shared total needs an atomic add.
                if (c > 0) Interlocked.Add(ref changed, c);
            });

        _lastChanged = changed;
        // Stamp once per frame rather than per changed tile in DiffRow: that path shares no state, and taking the
        // frame-level view concentrates every stamp on the calling thread where they are cheap and ordered.
        if (changed > 0)
            for (int i = 0; i < Dirty.Length; i++)
                if (Dirty[i]) ChangedAt[i] = nowMs;
        return changed;
    }

    // One band of tiles. Returns how many it found changed. `candidates` is what the source named — a tile not
    // named is left alone outright, which is the whole saving — and null where every tile is to be compared.
    // Shared state is touched only for this band's tiles, so different bands never write the same bytes.
    private unsafe int DiffRow(nint current, int currentStride, int row, bool[]? candidates)
    {
        byte* cur = (byte*)current;
        int y0 = row * Size, y1 = Math.Min(Height, y0 + Size);
        int baseIdx = row * Cols;
        int found = 0;
        // wanted is how many tiles in this band can still turn dirty. Once found reaches it, the
        // remaining pixel rows are not read, and a tile already marked is not compared again.
        int wanted = Cols;
        if (candidates != null)
        {
            wanted = 0;
            for (int col = 0; col < Cols; col++) if (candidates[baseIdx + col]) wanted++;
            if (wanted == 0) return 0;
        }
        for (int y = y0; y < y1 && found < wanted; y++)
        {
            byte* a = cur + (long)y * currentStride;
            byte* b = _prev + (long)y * Stride;
            for (int col = 0; col < Cols; col++)
            {
                int i = baseIdx + col;
                if (Dirty[i] || (candidates != null && !candidates[i])) continue;
                int x = col * Size * 4;
                // The last column can be narrower: for width 1000 it starts at pixel 960 and
                // compares 40 pixels, or 160 bytes, so no read runs past the row.
                int n = Math.Min(Size, Width - col * Size) * 4;
                ReadOnlySpan<byte> sa = new(a + x, n), sb = new(b + x, n);
                if (!sa.SequenceEqual(sb)) { Dirty[i] = true; found++; }
            }
        }
        if (found == 0) return 0;
        // Only changed tiles are written into the kept frame. Unnamed tiles keep their old pixels
        // there.
        for (int col = 0; col < Cols; col++)
        {
            if (!Dirty[baseIdx + col]) continue;
            int x = col * Size * 4;
            int n = Math.Min(Size, Width - col * Size) * 4;
            for (int y = y0; y < y1; y++)
                Buffer.MemoryCopy(cur + (long)y * currentStride + x, _prev + (long)y * Stride + x, n, n);
        }
        return found;
    }

    // Force retransmits everything (when a viewer joins or quality changes).

    public void MarkAll() => Array.Fill(Dirty, true);

    // Overlays one area's pixels from the kept frame back onto `frame`.
    public unsafe void CopyInto(nint frame, int frameStride, Rectangle area)
    {
        var r = Rectangle.Intersect(area, new Rectangle(0, 0, Width, Height));
        // Does nothing before the first frame is kept, while the buffer still holds only zeros.
        // The area is clipped to the screen first.
        if (r.IsEmpty || !PrevValid) return;
        byte* f = (byte*)frame;
        for (int y = r.Top; y < r.Bottom; y++)
            Buffer.MemoryCopy(_prev + (long)y * Stride + r.Left * 4, f + (long)y * frameStride + r.Left * 4,
                r.Width * 4, r.Width * 4);
    }

    // Copies the kept pixels over each tile of `frame` that differs from them by no more than `shades` in any
    // byte, so such noise is not sent as a change. Returns how many tiles were treated so.
    public unsafe int KeepNearlySame(nint frame, int frameStride, int shades)
    {
        if (!PrevValid) return 0;
        byte* f = (byte*)frame;
        // Both the vector test and the scalar test use strict greater-than: with shades 2, a byte
        // going from 100 to 102 stays within the band, and one going to 103 does not.
        Vector128<byte> limit = Vector128.Create((byte)shades);
        int excused = 0;
        for (int row = 0; row < Rows; row++)
        {
            int y0 = row * Size, y1 = Math.Min(Height, y0 + Size);
            for (int col = 0; col < Cols; col++)
            {
                int x = col * Size * 4;
                int n = Math.Min(Size, Width - col * Size) * 4;
                bool differs = false;
                // beyond turns true at the first byte beyond shades. That ends the tile's scan and
                // leaves the tile untouched in frame as a real change.
                bool beyond = false;
                for (int y = y0; y < y1 && !beyond; y++)
                {
                    byte* a = f + (long)y * frameStride + x;
                    byte* b = _prev + (long)y * Stride + x;
                    if (!new ReadOnlySpan<byte>(a, n).SequenceEqual(new ReadOnlySpan<byte>(b, n)))
                    {
                        differs = true;
                        int k = 0;
                        // Stops the tile on its first byte beyond the band. The ragged tail keeps the per-byte
                        // test so no byte past n is read.
                        for (; k + Vector128<byte>.Count <= n && !beyond; k += Vector128<byte>.Count)
                        {
                            var va = Vector128.Load(a + k);
                            var vb = Vector128.Load(b + k);
                            var diff = Vector128.Max(va, vb) - Vector128.Min(va, vb);
                            beyond = Vector128.GreaterThanAny(diff, limit);
                        }
                        for (; k < n && !beyond; k++)
                            beyond = Math.Abs(a[k] - b[k]) > shades;
                    }
                }
                // Tiles that match exactly are not counted. A tile that differed but stayed within
                // the band is overwritten with the kept pixels, so a following Diff sees it as
                // unchanged; the kept copy itself is not changed.
                if (!differs || beyond) continue;
                for (int y = y0; y < y1; y++)
                    Buffer.MemoryCopy(_prev + (long)y * Stride + x, f + (long)y * frameStride + x, n, n);
                excused++;
            }
        }
        return excused;
    }

    public static bool Any(bool[] mask) => Array.IndexOf(mask, true) >= 0;

    // Any tile sent below this quality that has since stayed still is eligible for an upgrade.
    public int SettledLowTiles(bool[] mask, int quality, long nowMs, long settleMs, int maxTiles)
    {
        Array.Clear(mask);
        int found = 0;
        // Tiles are taken in row-major order from the top left until maxTiles are found. Example:
        // with quality 80 and settleMs 1500, a tile sent at 50 whose content last changed at 1000
        // ms becomes eligible at 3000 ms.
        for (int i = 0; i < SentQuality.Length && found < maxTiles; i++)
            if (SentQuality[i] != 0 && SentQuality[i] < quality && nowMs - ChangedAt[i] >= settleMs)
            { mask[i] = true; found++; }
        return found;
    }

    // Merges the changed tiles into rectangles of whole tiles.
    //
    // joinGaps extends a run of changed tiles across a single unchanged tile when the tile after it changed too.
    public List<Rectangle> BuildRects(bool[] mask, bool joinGaps = true)
    {
        var outRects = new List<Rectangle>();
        var active = new List<(int X0, int X1, int Top, int Bot)>();
        var next = new List<(int X0, int X1, int Top, int Bot)>();
        for (int tr = 0; tr < Rows; tr++)
        {
            next.Clear();
            int tc = 0;
            while (tc < Cols)
            {
                if (!mask[tr * Cols + tc]) { tc++; continue; }
                int x0 = tc;
                while (tc < Cols && (mask[tr * Cols + tc] || (joinGaps && tc + 1 < Cols && mask[tr * Cols + tc + 1] && tc > x0))) tc++;
                int match = -1;
                for (int i = 0; i < active.Count && match < 0; i++)
                    if (active[i].X0 == x0 && active[i].X1 == tc && active[i].Bot - active[i].Top < 2) match = i;
                if (match >= 0)
                {
                    var a = active[match];
                    active.RemoveAt(match);
                    next.Add((a.X0, a.X1, a.Top, tr + 1));
                }
                else next.Add((x0, tc, tr, tr + 1));
            }
            // Rectangles from the row above that were not continued are finished here. The swap
            // makes this row's list the one the next row matches against.
            foreach (var a in active) outRects.Add(ToPixels(a));
            (active, next) = (next, active);
        }
        foreach (var a in active) outRects.Add(ToPixels(a));
        return outRects;
    }
    private Rectangle ToPixels((int X0, int X1, int Top, int Bot) t)
    {
        int x = t.X0 * Size, y = t.Top * Size;
        // Whole tiles are clipped to the screen: with width 1000, a run ending at column 16 stops
        // at pixel 1000, not 1024.
        return new Rectangle(x, y, Math.Min(Width, t.X1 * Size) - x, Math.Min(Height, t.Bot * Size) - y);
    }

    public unsafe void Dispose() { if (_prev != null) { NativeMemory.Free(_prev); _prev = null; } }
}
