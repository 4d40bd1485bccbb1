/*
 * Turns captured sound into the interleaved stereo 48 kHz floats the browser plays.
 * SoundSamples.ToFloat first turns raw sample bytes into floats in one flat interleaved span.
 * SoundConverter.Convert then mixes each frame onto two sides, with weights built once per channel
 * count, and interpolates between frames when the rate is not 48 kHz. A converter keeps its read
 * position and the last mixed frame from one chunk to the next, so one instance takes the chunks
 * of one stream in order.
 */
using System;
using System.Buffers.Binary;
using System.Numerics;

namespace QuaraTra;

/// <summary>Turns the sound a monitor plays into the stereo 48 kHz stream the browser plays. The number of channels
/// comes from the sound itself, so home speakers and a card with several outputs need no setting.</summary>
internal sealed class SoundConverter
{
    // The same speaker bits Windows itself uses: Left, Right, Center, Low frequency, Back left, Back right, and the side speakers.
    private const uint FL = 0x1, FR = 0x2, FC = 0x4, LFE = 0x8, BL = 0x10, BR = 0x20, SL = 0x200, SR = 0x400;

    // The speakers a mixdown knows.
    private const uint Mixed = FL | FR | FC | LFE | BL | BR | SL | SR;

    // How much of a speaker other than front left or right goes into a side.
    private const float Minus3dB = 0.7071f;

    /// <summary>
    /// The speaker mask from the constructor; 0 lets Mixdown assume the usual layout for the
    /// channel count.
    /// </summary>
    private readonly uint _mask;
    private double _pos;                                                        // Read position in frames; below 0 it lies before frame 0 of this chunk.
    /// <summary>
    /// The previous chunk's last frame after mixdown, the left end of the interpolation while _pos
    /// lies between -1 and 0.
    /// </summary>
    private float _lastL, _lastR;
    /// <summary>
    /// The channel count the weights were built for; it starts at 0, and channels is at least 1, so
    /// the first call always builds them.
    /// </summary>
    private int _weightsFor;
    /// <summary>
    /// Weights per input channel, or null when channel 0 and channel 1 are taken as they are.
    /// </summary>
    private float[]? _left, _right;

    public SoundConverter(uint channelMask = 0) { _mask = channelMask; }

    /// <summary>Turns the interleaved <paramref name="channels"/>-channel frames in <paramref name="input"/> into 48 kHz,
    /// stereo, float, interleaved frames in <paramref name="output"/>, and gives back how many frames it wrote. At 48 kHz
    /// the frames are only mixed down, not interpolated. Channels beyond the front two are mixed into the side they
    /// are heard from.</summary>
    /// <remarks>Other rates are resampled by linear interpolation.</remarks>
    public int Convert(ReadOnlySpan<float> input, int channels, int rate, Span<float> output)
    {
        if (channels < 1) throw new ArgumentOutOfRangeException(nameof(channels));
        if (rate < 1) throw new ArgumentOutOfRangeException(nameof(rate));

        // A trailing partial frame is dropped: 13 floats with 6 channels make 2 frames.
        var frames = input.Length / channels;
        var step = rate / 48000d;
        // The output must hold frames/step + 2 stereo frames, checked before any state changes:
        // 441 frames at 44100 Hz give step 0.91875, so 482 frames, or 964 floats.
        if ((long)(frames / step) + 2 > output.Length / 2)
            throw new ArgumentException("The output buffer is too small.", nameof(output));
        if (frames == 0) return 0;

        if (_weightsFor != channels)
        {
            (_left, _right) = Mixdown(channels, _mask);
            _weightsFor = channels;
        }

        var made = 0;
        if (rate == 48000)
        {
            for (var i = 0; i < frames; i++) Put(output, made++, Left(input, channels, i), Right(input, channels, i));
            // Passing through at 48 kHz drops any leftover fraction, so a later resampled chunk
            // starts exactly on its frame 0.
            _pos = 0;
        }
        else
        {
            // A point is made only while frame i + 1 is in this chunk. At 24 kHz (step 0.5) with 3
            // frames from _pos 0, points 0, 0.5, 1 and 1.5 are written, the loop stops at 2, and
            // _pos becomes 2 - 3 = -1, so the next chunk starts on the old frame 2.
            while ((int)Math.Floor(_pos) + 1 <= frames - 1)
            {
                var i = (int)Math.Floor(_pos);
                var f = (float)(_pos - i);
                float l0, r0;
                if (i < 0) { l0 = _lastL; r0 = _lastR; }              // Before frame 0: the previous chunk's last frame.
                else { l0 = Left(input, channels, i); r0 = Right(input, channels, i); }
                var l1 = Left(input, channels, i + 1);
                var r1 = Right(input, channels, i + 1);
                Put(output, made++, l0 + (l1 - l0) * f, r0 + (r1 - r0) * f);
                _pos += step;
            }
            _pos -= frames;
        }
        _lastL = Left(input, channels, frames - 1);
        _lastR = Right(input, channels, frames - 1);
        return made;
    }

    private float Left(ReadOnlySpan<float> input, int channels, int frame)
        => _left is null ? input[frame * channels] : Mix(input.Slice(frame * channels, channels), _left);

    /// <summary>
    /// Without weights mono plays on both sides, and with more than two channels and no usable
    /// layout only channels 0 and 1 are heard.
    /// </summary>
    private float Right(ReadOnlySpan<float> input, int channels, int frame)
        => _right is null ? input[frame * channels + (channels > 1 ? 1 : 0)] : Mix(input.Slice(frame * channels, channels), _right);

    private static float Mix(ReadOnlySpan<float> frame, float[] weights)
    {
        var sum = 0f;
        for (var i = 0; i < weights.Length; i++) sum += frame[i] * weights[i];
        // A side can sum three speakers: in 5.1 left gets FL at 1 plus center and back left at
        // 0.7071, up to about 2.41 before clamping.
        return Math.Clamp(sum, -1f, 1f);
    }

    /// <summary>How the speakers of an interleaved sound are mixed onto two: each speaker onto the side it is heard
    /// from. Two or fewer channels need none.</summary>
    private static (float[]? L, float[]? R) Mixdown(int channels, uint mask)
    {
        if (channels <= 2) return (null, null);

        // Without a mask the usual layout for the channel count is assumed. A layout with unknown speakers, without
        // both front speakers, or with another number of bits than channels gets no mixdown.
        var m = mask != 0 ? mask : (channels switch { 3 => FL | FR | FC, 4 => FL | FR | BL | BR, 6 => FL | FR | FC | LFE | BL | BR, 8 => Mixed, _ => 0u });
        // Each set bit, lowest first, names the next interleaved channel, so the bit count must
        // equal channels.
        if (m == 0 || (m & ~Mixed) != 0 || (m & (FL | FR)) != (FL | FR) || BitOperations.PopCount(m) != channels)
            return (null, null);

        var l = new float[channels];
        var r = new float[channels];
        var used = 0;
        // The bit order is the channel order, so used is the channel index. LFE matches no case
        // and keeps weight 0 on both sides. For the default 5.1 layout the left weights are 1, 0,
        // 0.7071, 0, 0.7071, 0.
        for (var bit = 0; bit < 32; bit++)
        {
            var b = 1u << bit;
            if ((m & b) == 0) continue;
            switch (b)
            {
                case FL: l[used] = 1; break;
                case FR: r[used] = 1; break;
                case FC: l[used] = r[used] = Minus3dB; break;
                case BL or SL: l[used] = Minus3dB; break;
                case BR or SR: r[used] = Minus3dB; break;
            }
            used++;
        }
        return (l, r);
    }

    private static void Put(Span<float> output, int frame, float l, float r)
    {
        output[2 * frame] = l;
        output[2 * frame + 1] = r;
    }
}

/// <summary>The numbers a card delivers sound as: floats, or whole numbers 16 to 32 bits.</summary>
internal static class SoundSamples
{
    public static int BytesPerSample(SampleKind kind) => kind switch
    {
        SampleKind.Int16 => 2,
        SampleKind.Int24 => 3,
        _ => 4,
    };

    /// <summary>Reads interleaved samples of <paramref name="kind"/> and gives floats in -1..1. A float that is not a
    /// finite number comes out as silence instead of noise.</summary>
    public static void ToFloat(ReadOnlySpan<byte> raw, SampleKind kind, Span<float> output)
    {
        var size = BytesPerSample(kind);
        if (raw.Length % size != 0) throw new ArgumentException("Not a whole number of samples.", nameof(raw));
        var count = raw.Length / size;
        if (output.Length < count) throw new ArgumentException("The output is too small.", nameof(output));

        for (var i = 0; i < count; i++)
        {
            var s = raw.Slice(i * size, size);
            // Each kind is scaled so its most negative value is -1. A 24-bit sample fills the top
            // three bytes of an int, making its sign bit the int's sign, then is divided by 2^31:
            // bytes 00 00 80 give -1.
            output[i] = kind switch
            {
                SampleKind.Float32 => Finite(BitConverter.ToSingle(s)),
                SampleKind.Int16 => BinaryPrimitives.ReadInt16LittleEndian(s) / 32768f,
                SampleKind.Int24 => ((s[0] << 8) | (s[1] << 16) | (s[2] << 24)) / 2147483648f,
                _ => BinaryPrimitives.ReadInt32LittleEndian(s) / 2147483648f,
            };
        }
    }

    private static float Finite(float v) => float.IsFinite(v) ? v : 0f;
}
