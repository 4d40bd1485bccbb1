/*
 * Builds and parses the byte messages of the sound channel: an on/off switch, a state reply that
 * carries a ticket when sound is ready, and batches of Opus packets with a sequence number. The
 * writers throw on input they can't encode. The TryRead methods check the exact shape and return
 * false on short or malformed bytes.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.MemoryMappedFiles;
using System.Net.Sockets;

namespace QuaraTra;

/// <summary>
/// The messages sound takes between host and viewer, written and read through this on both
/// ends, along with the stream's fixed parameters.
/// </summary>
internal static class SoundWire {
    public const int TicketBytes = 32;
    public const int SampleRate = 48000;
    public const int Channels = 2;
    public const int FrameSamples = 960;  // 20 ms a frame
    public const int PacketsPerMessage = 2;  // 40 ms a message
    public const int Bitrate = 64_000;
    public const int SlowBitrate = 32_000;
    /// <summary>
    /// This is the Opus limit for one frame, and it fits in the two-byte length field that Packets
    /// writes.
    /// </summary>
    public const int MaxPacketBytes = 1275;  // one encoded packet, never more
    public const int TicketLifeMs = 120_000;
    public const int KeepaliveMs = 5_000;
    public const int LostAfterMs = 15_000;
    public const int SendBufferBytes = 16_384;

    /// <summary>Turns sound on or off: one byte, 1 for on and 0 for off.</summary>
    public static byte[] SetSound(bool on) => new[] { (byte)(on ? 1 : 0) };

    public static bool TryReadSetSound(ReadOnlySpan<byte> p, out bool on) {
        on = false;
        // Any length but 1, or any byte above 1, is refused, so a 2 is not read as on.
        if (p.Length != 1 || p[0] > 1) return false;
        on = p[0] == 1;
        return true;
    }

    /// <summary>What a host offers: the <see cref="SoundCode"/>, followed for Ready by the
    /// 32-byte ticket.</summary>
    public static byte[] State(SoundCode code, ReadOnlySpan<byte> ticket = default) {
        if (code != QuaraTra.SoundCode.Ready) return new[] { (byte)code };
        if (ticket.Length != TicketBytes)
            throw new ArgumentException($"A ticket is {TicketBytes} bytes.", nameof(ticket));
        var bytes = new byte[1 + TicketBytes];
        ticket.CopyTo(bytes.AsSpan(1));
        return bytes;
    }

    /// <summary>What State wrote: false for empty and for Ready without exactly a ticket
    /// after it. Of the other codes, Unavailable and NeedsRestart are read as they are and
    /// any other byte as Busy.</summary>
    public static bool TryReadState(ReadOnlySpan<byte> p, out SoundCode code, out byte[]? ticket) {
        code = SoundCode.Unavailable;
        ticket = null;
        if (p.Length == 0) return false;
        if (p[0] == (byte)SoundCode.Ready) {
            if (p.Length != 1 + TicketBytes) return false;
            code = SoundCode.Ready;
            ticket = p[1..].ToArray();
            return true;
        }
        // Any byte other than Ready, Unavailable and NeedsRestart still returns true, but reads as
        // Busy.
        code = p[0] is (byte)SoundCode.Unavailable or (byte)SoundCode.NeedsRestart
            ? (SoundCode)p[0] : SoundCode.Busy;
        return true;
    }

    /// <summary>An Opus message: a sequence number (little-endian), the number of packets,
    /// then each packet as its length (two bytes, little-endian) and its bytes. Each packet
    /// is 1 to 1275 bytes long, and there are at most 255.</summary>
    public static byte[] Packets(uint seq, IReadOnlyList<ReadOnlyMemory<byte>> packets) {
        if (packets.Count > 255)   // a byte
            throw new ArgumentException("Too many packets.", nameof(packets));
        // For two packets of 100 and 80 bytes, size is 5 + 102 + 82 = 189.
        var size = 4 + 1;   // sequence number, then how many packets follow
        foreach (var p in packets) {
            if (p.Length is < 1 or > MaxPacketBytes)
                throw new ArgumentException($"A packet is 1 to {MaxPacketBytes} bytes.", nameof(packets));
            size += 2 + p.Length;
        }
        var bytes = new byte[size];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, seq);
        bytes[4] = (byte)packets.Count;
        var at = 5;
        foreach (var p in packets) {
            // The cast to ushort loses nothing, since each length was checked above to be at most
            // 1275.
            BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(at), (ushort)p.Length);
            p.Span.CopyTo(bytes.AsSpan(at + 2));
            at += 2 + p.Length;
        }
        return bytes;
    }

    /// <summary>What Packets wrote: false for anything without the shape, and then neither
    /// seq nor packets is changed.</summary>
    public static bool TryReadPackets(ReadOnlySpan<byte> p, out uint seq, List<byte[]> packets) {
        seq = 0;
        if (p.Length < 5) return false;
        var number = BinaryPrimitives.ReadUInt32LittleEndian(p);
        var count = p[4];
        var at = 5;
        // Packets are gathered here and added to the caller's list only on success, so a failed
        // read leaves that list untouched. A count of 0 with exactly five bytes is accepted as an
        // empty message.
        var list = new List<byte[]>(count);
        for (var i = 0; i < count; i++) {
            if (p.Length - at < 2) return false;
            var size = BinaryPrimitives.ReadUInt16LittleEndian(p[at..]);
            at += 2;
            // Zero-length and oversized packets are refused because Packets never writes them. The
            // second test stops a length that runs past the end from slicing out of range.
            if (size is < 1 or > MaxPacketBytes || p.Length - at < size) return false;
            list.Add(p.Slice(at, size).ToArray());
            at += size;
        }
        if (at != p.Length) return false;   // anything after the last packet isn't part of one
        seq = number;
        packets.AddRange(list);
        return true;
    }
}
