using Xunit;

namespace QuaraTra.Tests;

public class H264NoReorderTests
{
    // Bits written out most significant first, the last byte padded with zeros.
    static byte[] Bits(string bits)
    {
        bits = bits.Replace(" ", "");
        bits += new string('0', (8 - bits.Length % 8) % 8);
        return Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
    }

    // A baseline 320×240 sequence parameter set, up to where usability information would start:
    // profile 66, constraints, level 30, id 0, frame number bits 0, order type 2, 1 reference,
    // no gaps, 20 by 15 macroblocks, frames only, direct 8×8, no cropping.
    const string Head = "01000010 11000000 00011110 1 1 011 010 0 000010100 0001111 1 1 0";

    [Fact]
    public void SequenceParameterSetGainsRestrictionsThatAllowNoReordering()
    {
        byte[] Unit(params byte[] u) => [0, 0, 0, 1, .. u];
        byte[] aud = Unit(0x09, 0xF0), pps = Unit(0x68, 0xCE, 0x38, 0x80), slice = [0, 0, 1, 0x65, 0x88, 0x84, 0x21];
        // No usability information, then the stop bit.
        byte[] au = [0xAA, 0xBB, .. aud, .. Unit([0x67, .. Bits(Head + " 0 1")]), .. pps, .. slice];

        var rented = H264NoReorder.Rewrite(au, 2, au.Length - 2, out var length);

        // Usability present with its eight flags clear, then the restriction: vectors over
        // boundaries, 2, 1, 16, 16, no reordered frames, a buffer of the one reference, stop bit.
        var sps = Bits(Head + " 1 00000000 1 1 011 010 000010001 000010001 1 010 1");
        byte[] expected = [.. aud, .. Unit([0x67, .. sps]), .. pps, .. slice];
        Assert.NotNull(rented);
        Assert.Equal(expected, rented[..length]);

        // A set that already carries restrictions, one cut short, and a slice before any set are
        // all left alone.
        Assert.Null(H264NoReorder.Rewrite(expected, 0, expected.Length, out _));
        byte[] cut = [.. Unit([0x67, .. Bits(Head)[..4]]), .. pps];
        Assert.Null(H264NoReorder.Rewrite(cut, 0, cut.Length, out _));
        byte[] late = [.. slice, .. Unit([0x67, .. Bits(Head + " 0 1")])];
        Assert.Null(H264NoReorder.Rewrite(late, 0, late.Length, out _));
    }
}
