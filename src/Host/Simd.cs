/*
 * Wraps a 16-byte table shuffle so that callers make one call whatever the processor. It uses
 * Ssse3 where available, then the Arm64 table lookup, then the portable Vector128.Shuffle.
 * CanShuffle tells whether either hardware path exists. EncodedRect carries one encoded rectangle
 * together with its used length.
 */
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;

namespace QuaraTra.Host;

// One spelling for the byte-shuffle that appears tile by tile in every scaler and encoder. Ssse3 and the two
// operations are 1:1 behind one name, so this adds no lane-for-lane difference; widening it one level
// (vpshufb) crosses lane halves and would not.
internal static class Simd
{
    public static bool CanShuffle => Ssse3.IsSupported || AdvSimd.Arm64.IsSupported;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector128<byte> Shuffle(Vector128<byte> v, Vector128<byte> indices)
    {
        // With every index in 0 to 15, each branch puts byte v[index] into that lane.
        if (Ssse3.IsSupported) return Ssse3.Shuffle(v, indices);
        if (AdvSimd.Arm64.IsSupported) return AdvSimd.Arm64.VectorTableLookup(v, indices);
        return Vector128.Shuffle(v, indices); // portable fallback outside the guarded path
    }
}

// One encoded rectangle ready to send. `Length` says how much of `Buffer` is the message.
internal readonly record struct EncodedRect(Rectangle Rect, byte Encoding, byte[] Buffer, int Length);
