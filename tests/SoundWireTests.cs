using Xunit;

namespace QuaraTra.Tests;

public class SoundWireTests
{
    [Fact]
    public void ToneThroughEncoderWireAndDecoderComesBackAsTheTone()
    {
        // 440 Hz at half scale, the same on both sides, six 20 ms frames sent two to a message.
        using var encoder = new SoundEncoder(SoundWire.Bitrate);
        using var decoder = new SoundDecoder();
        var frame = new float[SoundWire.FrameSamples * SoundWire.Channels];
        var pcm = new float[2000];
        var t = 0;
        for (uint seq = 0; seq < 3; seq++)
        {
            var sent = new List<ReadOnlyMemory<byte>>();
            for (int n = 0; n < SoundWire.PacketsPerMessage; n++, t += SoundWire.FrameSamples)
            {
                for (int i = 0; i < SoundWire.FrameSamples; i++)
                    frame[2 * i] = frame[2 * i + 1] = 0.5f * MathF.Sin(2 * MathF.PI * 440 * (t + i) / SoundWire.SampleRate);
                var packet = new byte[SoundWire.MaxPacketBytes];
                var length = encoder.Encode(frame, packet);
                Assert.InRange(length, 1, SoundWire.MaxPacketBytes);
                sent.Add(packet.AsMemory(0, length));
            }
            var got = new List<byte[]>();
            Assert.True(SoundWire.TryReadPackets(SoundWire.Packets(seq, sent), out var readSeq, got));
            Assert.Equal(seq, readSeq);
            Assert.Equal(sent.Select(p => p.ToArray()), got);
            Array.Fill(pcm, 7f);
            foreach (var p in got) decoder.Decode(p, pcm);
        }
        // The last frame: stereo with equal sides, about the tone's loudness (RMS 0.354) and its
        // 17.6 zero crossings in 20 ms; floats past the frame are not touched.
        double sum = 0;
        int crossings = 0;
        for (int i = 0; i < SoundWire.FrameSamples; i++)
        {
            Assert.InRange(pcm[2 * i] - pcm[2 * i + 1], -0.02f, 0.02f);
            sum += pcm[2 * i] * pcm[2 * i];
            if (i > 0 && Math.Sign(pcm[2 * i]) != Math.Sign(pcm[2 * i - 2])) crossings++;
        }
        Assert.InRange(Math.Sqrt(sum / SoundWire.FrameSamples), 0.3, 0.41);
        Assert.InRange(crossings, 16, 19);
        Assert.Equal(7f, pcm[1920]);

        // A packet that does not decode is silence, not an exception; a short buffer is refused.
        decoder.Decode(new byte[] { 0xFF, 0xFF, 0xFF }, pcm);
        Assert.All(pcm[..1920], s => Assert.Equal(0f, s));
        Assert.Throws<ArgumentException>(() => decoder.Decode(new byte[3], new float[1919]));
    }

    [Fact]
    public void MalformedMessagesAreRefused()
    {
        // On/off is exactly one byte, 0 or 1.
        Assert.True(SoundWire.TryReadSetSound(SoundWire.SetSound(true), out var on) && on);
        Assert.False(SoundWire.TryReadSetSound([2], out _));
        Assert.False(SoundWire.TryReadSetSound([1, 0], out _));

        // Ready carries exactly a 32-byte ticket; unknown codes read as Busy.
        var ticket = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        Assert.True(SoundWire.TryReadState(SoundWire.State(SoundCode.Ready, ticket), out var code, out var got));
        Assert.Equal(SoundCode.Ready, code);
        Assert.Equal(ticket, got);
        Assert.False(SoundWire.TryReadState(SoundWire.State(SoundCode.Ready, ticket)[..32], out _, out _));
        Assert.False(SoundWire.TryReadState([], out _, out _));
        Assert.True(SoundWire.TryReadState([(byte)SoundCode.NeedsRestart], out code, out got));
        Assert.Equal(SoundCode.NeedsRestart, code);
        Assert.Null(got);
        Assert.True(SoundWire.TryReadState([200], out code, out _));
        Assert.Equal(SoundCode.Busy, code);
        Assert.Throws<ArgumentException>(() => SoundWire.State(SoundCode.Ready, ticket[..31]));

        // Packets: cut short, a zero length, or bytes after the last packet leave the list as it was.
        var message = SoundWire.Packets(9, [new byte[] { 1, 2, 3 }, new byte[] { 4 }]);
        Assert.Equal(5 + 5 + 3, message.Length);
        var list = new List<byte[]> { new byte[] { 42 } };
        Assert.False(SoundWire.TryReadPackets(message[..^1], out _, list));
        Assert.False(SoundWire.TryReadPackets([.. message, 0], out _, list));
        Assert.False(SoundWire.TryReadPackets([1, 0, 0, 0, 1, 0, 0], out _, list));
        Assert.Single(list);
        Assert.True(SoundWire.TryReadPackets([5, 0, 0, 0, 0], out var seq, list));
        Assert.Equal(5u, seq);
        Assert.Throws<ArgumentException>(() => SoundWire.Packets(1, [ReadOnlyMemory<byte>.Empty]));
    }
}
