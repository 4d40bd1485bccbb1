/*
 * Buffers encoded sound packets between a producer calling Add and a sender calling TryTake, all
 * under one lock. A sequence counter follows the front packet, so the numbers a sender sees stay
 * continuous across drops, and each drop's time is kept so DroppedMs can report recent losses.
 */
namespace QuaraTra;

/// <summary>The sound packets waiting to be sent, kept apart from the picture so one cannot stall the other.
/// When the queue is full the oldest packet is dropped, and the drops of the last ten seconds are counted.</summary>
internal sealed class SoundSendQueue
{
    /// <summary>How many packets can be waiting: 25 of them at 20 ms is half a second.</summary>
    private const int MaxPackets = 25;

    /// <summary>The length of sound in one packet.</summary>
    private const int PacketMs = 20;

    /// <summary>How far back drops are remembered.</summary>
    private const long DropWindowMs = 10_000;

    private readonly object _lock = new();
    private readonly Queue<byte[]> _packets = new();
    private readonly Queue<long> _drops = new();

    /// <summary>The sequence number of the packet in front of the queue. It counts up whenever a packet is taken out and never resets.</summary>
    private uint _firstSeq;

    /// <returns>Whether the oldest packet was dropped to make room.</returns>
    public bool Add(byte[] packet, long nowMs)
    {
        lock (_lock)
        {
            _packets.Enqueue(packet);
            // At most one packet is dropped per Add, since the count can exceed the limit by only
            // one.
            var dropped = _packets.Count > MaxPackets;
            if (dropped)
            {
                _packets.Dequeue();
                // A dropped packet still uses up its number: after 26 adds the front packet is
                // number 1, so a TryTake of 10 reports seq 1 and leaves the counter at 11.
                _firstSeq++;
                _drops.Enqueue(nowMs);
            }
            PruneDrops(nowMs);
            return dropped;
        }
    }

    /// <summary>
    /// Removes timestamps 10 seconds old or more from the front, where the oldest sit.
    /// </summary>
    private void PruneDrops(long nowMs)
    {
        while (_drops.Count > 0 && nowMs - _drops.Peek() >= DropWindowMs) _drops.Dequeue();
    }

    /// <summary>Takes up to <paramref name="max"/> packets from the queue and reports the sequence number of the first of them.</summary>
    public bool TryTake(int max, List<byte[]> into, out uint seq)
    {
        lock (_lock)
        {
            seq = _firstSeq;
            // seq is set even when nothing is taken, so the caller still learns the next number.
            if (_packets.Count == 0 || max <= 0) return false;
            for (var i = 0; i < max && _packets.Count > 0; i++)
            {
                into.Add(_packets.Dequeue());
                _firstSeq++;
            }
            return true;
        }
    }

    public int Count { get { lock (_lock) return _packets.Count; } }

    /// <summary>How much sound was dropped within the window, in milliseconds.</summary>
    public int DroppedMs(long nowMs)
    {
        lock (_lock)
        {
            PruneDrops(nowMs);
            // Each drop counts as one full packet, so 3 drops report 60 ms.
            return _drops.Count * PacketMs;
        }
    }
}
