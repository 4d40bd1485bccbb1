/*
 * Finds the first sequence parameter set in an H.264 access unit and replaces it with one whose
 * video usability information allows no frame reordering. Rewrite walks start codes with
 * NextStart, gives up at a slice, and splices the output of RewriteSps into a pooled array.
 * RewriteSps removes emulation prevention bytes and parses with BitReader only to reach where the
 * bitstream restriction belongs. It copies every bit before that point with BitWriter, appends
 * fixed restriction values and escapes the result again. A set that runs out of bits or does not
 * parse ends in null.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Numerics;

namespace QuaraTra;

/// <summary>
/// Rewriting of the sequence parameter set of an H.264 stream so that a decoder knows no picture
/// is ever shown out of decoding order and can hand each one out as soon as it is decoded,
/// instead of holding pictures back in case a later one is to be shown before them.
/// </summary>
static class H264NoReorder {
    // The largest parameter set this rewriting takes on.
    const int MaxSps = 4096;

    /// <summary>
    /// The same access unit with its sequence parameter set saying that no pictures are reordered;
    /// null if a picture comes before any parameter set, there is none, or the one there is does
    /// not parse, in which case the access unit is sent as it came. The array returned is rented
    /// from the shared pool.
    /// </summary>
    public static byte[] Rewrite(byte[] data, int offset, int length, out int newLength) {
        newLength = 0;
        var au = data.AsSpan(offset, length);
        for (var from = 0; ;) {
            var at = NextStart(au, from, out var prefix);
            if (at < 0) return null;

            var unitAt = at + prefix;
            if (unitAt >= au.Length) return null;

            // The type is the low five bits of the byte after the start code; 7 is the sequence
            // parameter set.
            var type = au[unitAt] & 0x1F;
            // A slice before any parameter set: there is nothing to rewrite in this access unit.
            if (type is >= 1 and <= 5) return null;

            // The search for the next start code begins past the type byte. With a four-byte
            // prefix, after points at its leading zero, so that zero already falls outside this
            // unit.
            int after = NextStart(au, unitAt + 1, out var nextPrefix),
                end = after < 0 ? au.Length : after;
            // Trailing zero bytes belong to the stream rather than to this unit.
            while (end > unitAt + 1 && au[end - 1] == 0) end--;

            if (type == 7) {
                int payloadAt = unitAt + 1, payloadLength = end - payloadAt;
                var replacement = RewriteSps(au.Slice(payloadAt, payloadLength), au[unitAt]);
                if (replacement == null) return null;

                // The replacement is usually longer, so the access unit is put together anew.
                newLength = unitAt + replacement.Length + (au.Length - end);
                // Rent may hand out a longer array, so only the first newLength bytes are the
                // access unit.
                var rented = ArrayPool<byte>.Shared.Rent(newLength);
                au[..unitAt].CopyTo(rented);
                replacement.CopyTo(rented.AsSpan(unitAt));
                au[end..].CopyTo(rented.AsSpan(unitAt + replacement.Length));
                return rented;
            }

            // Other units that are not slices are passed over. The last unit, with no start code
            // after it, ends the search.
            if (after < 0) return null;
            from = after;
        }
    }

    /// <summary>
    /// Where the next start code is, from an offset on, with the length of its prefix: three
    /// bytes, or four where a zero stands in front of it.
    /// </summary>
    static int NextStart(ReadOnlySpan<byte> au, int from, out int prefix) {
        prefix = 3;
        if (from >= au.Length) return -1;

        var at = au[from..].IndexOf(new byte[] { 0, 0, 1 });
        if (at < 0) return -1;

        at += from;
        // A fourth zero belongs in front of the start code, where the byte stream format has them.
        if (at > from && au[at - 1] == 0) { prefix = 4; return at - 1; }

        return at;
    }

    /// <summary>
    /// The same parameter set with bitstream restriction information that allows no reordering;
    /// null if it does not parse as something this rewriting knows how to follow, or already
    /// carries such information, in which case what the encoder chose is what gets sent.
    /// </summary>
    internal static byte[] RewriteSps(ReadOnlySpan<byte> payload, byte header) {
        if (payload.Length > MaxSps) return null;

        var rbsp = Unescape(payload);
        var r = new BitReader(rbsp);
        try {
            r.Bits(8);

            // Constraint flags and level, then the id of the parameter set.
            r.Bits(16);
            r.Ue();

            // For the profile values listed, the set carries chroma format, two bit depths, a
            // bypass flag and optional scaling matrices. A chroma format of 3 adds one flag and
            // raises the lists from 8 to 12; the first six have 16 entries and the rest 64.
            switch (rbsp[0]) {
                case 44: case 83: case 86: case 100: case 110: case 118: case 122:
                case 128: case 134: case 135: case 138: case 139: case 244:
                    var chromaFormat = r.Ue();
                    if (chromaFormat == 3) r.Bit();
                    r.Ue();
                    r.Ue();
                    r.Bit();
                    if (r.Bit() == 1)
                        for (var i = 0; i < (chromaFormat != 3 ? 8 : 12); i++)
                            if (r.Bit() == 1) ScalingList(r, i < 6 ? 16 : 64);
                    break;
            }

            r.Ue();
            var order = r.Ue();
            if (order == 0) r.Ue();
            else if (order == 1) {
                r.Bit();
                r.Se();
                r.Se();
                var used = r.Ue();
                // The count of offsets per cycle may not pass 255; a larger one is taken as not
                // parsing.
                if (used > 255) return null;

                for (var i = 0; i < used; i++) r.Se();
            }

            var references = r.Ue();
            r.Bit();
            r.Ue();
            r.Ue();
            if (r.Bit() == 0) r.Bit();
            r.Bit();

            if (r.Bit() == 1) {
                r.Ue();
                r.Ue();
                r.Ue();
                r.Ue();
            }

            // Everything up to the bitstream restriction flag is copied verbatim; without video
            // usability information, one is written that holds nothing but that flag.
            var kept = new BitWriter(r.Position / 8 + 16);
            // restAt is the position of the usability flag itself, so Copy takes every bit before
            // it.
            var restAt = r.Position;
            if (r.Bit() == 0) {
                kept.Copy(rbsp, restAt);
                kept.Bit(1);
                // These eight zeros mark aspect ratio, overscan, video signal type, chroma
                // location, timing, both HRD sets and picture structure as absent.
                for (var i = 0; i < 8; i++) kept.Bit(0);
            } else {
                // The fields already present are read only to find the restriction flag. An aspect
                // ratio index of 255 carries a 32-bit sample aspect.
                if (r.Bit() == 1 && r.Bits(8) == 255) r.Bits(32);
                if (r.Bit() == 1) r.Bit();
                if (r.Bit() == 1) {
                    r.Bits(4);
                    if (r.Bit() == 1) r.Bits(24);
                }
                if (r.Bit() == 1) {
                    r.Ue();
                    r.Ue();
                }

                if (r.Bit() == 1) {
                    r.Bits(32);
                    r.Bits(32);
                    r.Bit();
                }

                // NAL and VCL HRD parameters may both be present, and the low-delay flag follows
                // only if either one is.
                var nal = r.Bit() == 1;
                if (nal) Hrd(r);
                var vcl = r.Bit() == 1;
                if (vcl) Hrd(r);
                if (nal || vcl) r.Bit();
                r.Bit();

                // A stream that already carries bitstream restrictions is left as it is.
                var after = r.Position;
                if (r.Bit() == 1) return null;
                // Only bits up to the restriction flag are kept. What followed in the original,
                // its stop bit included, is replaced by what is written below.
                kept.Copy(rbsp, after);
            }

            // The bitstream restriction flag, and motion vectors may point over picture boundaries.
            kept.Bit(1);
            kept.Bit(1);

            // Bytes per picture, bits per macroblock, and the longest motion vectors.
            kept.Ue(2);
            kept.Ue(1);
            kept.Ue(16);
            kept.Ue(16);
            // No frames reordered, and a decoded picture buffer no larger than the references need.
            kept.Ue(0);
            // A set declaring 0 reference frames still gets a buffer of 1.
            kept.Ue(Math.Max(references, 1));
            // The rbsp stop bit; the rest of the byte stays zero.
            kept.Bit(1);

            return Escape(header, kept.ToArray());
        } catch (IndexOutOfRangeException) {
            // The parameter set ended before what it said was read.
            return null;
        }
    }

    // The syntax a scaling matrix is coded with: a delta from the one before, where the one
    // before the first is 8, and hitting zero means the rest of the list goes without saying
    // what it is.
    static void ScalingList(BitReader r, int size) {
        int last = 8, next = 8;
        for (var i = 0; i < size; i++) {
            // Deltas are signed, so adding 256 before the modulo keeps the result between 0 and
            // 255. From 8, a delta of -8 gives 0, and no more deltas are read for the list.
            if (next != 0) next = (last + r.Se() + 256) % 256;
            last = next == 0 ? last : next;
        }
    }

    static void Hrd(BitReader r) {
        var cpbs = r.Ue();
        // More than 32 buffer entries is treated like running out of bits.
        if (cpbs > 31) throw new IndexOutOfRangeException();
        r.Bits(4 + 4);
        for (var i = 0; i <= cpbs; i++) { r.Ue(); r.Ue(); r.Bit(); }
        r.Bits(5 + 5 + 5 + 5);
    }

    /// <summary>Drops the emulation prevention byte that follows every two zero bytes.</summary>
    static byte[] Unescape(ReadOnlySpan<byte> payload) {
        var list = new List<byte>(payload.Length);
        var zeros = 0;
        foreach (var b in payload) {
            if (zeros >= 2 && b == 3) { zeros = 0; continue; }
            list.Add(b);
            zeros = b == 0 ? zeros + 1 : 0;
        }
        return list.ToArray();
    }

    /// <summary>Where two zero bytes are followed by one no larger than three, a three is written in front of it.</summary>
    static byte[] Escape(byte header, byte[] rbsp) {
        var list = new List<byte>(rbsp.Length + 8) { header };
        var zeros = 0;
        foreach (var b in rbsp) {
            // With this rule, 00 00 01 becomes 00 00 03 01, and 00 00 00 00 becomes 00 00 03 00
            // 00.
            if (zeros >= 2 && b <= 3) { list.Add(3); zeros = 0; }
            list.Add(b);
            zeros = b == 0 ? zeros + 1 : 0;
        }
        return list.ToArray();
    }

    /// <summary>Reads bits; reading past what is handed over means that what was handed over was not complete.</summary>
    sealed class BitReader(byte[] data) {
        public int Position { get; private set; }

        public int Bit() {
            if (Position >= data.Length * 8) throw new IndexOutOfRangeException();
            // Bits are taken from the most significant end of each byte: bit 0 of the stream is
            // the top bit of byte 0.
            var b = data[Position >> 3] >> (7 - (Position & 7)) & 1;
            Position++;
            return b;
        }

        public int Bits(int n) {
            var value = 0;
            for (var i = 0; i < n; i++) value = (value << 1) | Bit();
            return value;
        }

        public int Ue() {
            var zeros = 0;
            while (Bit() == 0) if (++zeros > 31) throw new IndexOutOfRangeException();
            return (int)((1L << zeros) - 1 + Bits(zeros));
        }

        public int Se() {
            var code = Ue();
            // Odd codes map to positive values and even codes to negative ones: 1 is 1, 2 is -1, 3
            // is 2 and 4 is -2.
            return (code & 1) == 1 ? (code + 1) / 2 : -(code / 2);
        }
    }

    /// <summary>Writes bits to memory that is its own, so that nothing that was there before is modified.</summary>
    sealed class BitWriter(int capacity) {
        readonly List<byte> _bytes = new(capacity);
        int _bit;

        public void Bit(int bit) {
            if (_bit == 0) _bytes.Add(0);
            if (bit != 0) _bytes[^1] |= (byte)(0x80 >> _bit);
            _bit = (_bit + 1) & 7;
        }

        public void Ue(int value) {
            // This is the inverse of BitReader.Ue. 2 becomes code 3, two bits long, written as 0
            // then 11; 16 becomes 17, written as four zeros then 10001.
            var code = (long)value + 1;
            var bits = 64 - BitOperations.LeadingZeroCount((ulong)code);
            for (var i = 0; i < bits - 1; i++) Bit(0);
            for (var i = bits - 1; i >= 0; i--) Bit((int)(code >> i) & 1);
        }

        public void Copy(byte[] source, int count) {
            for (var i = 0; i < count; i++) Bit(source[i >> 3] >> (7 - (i & 7)) & 1);
        }

        public byte[] ToArray() => _bytes.ToArray();
    }
}
