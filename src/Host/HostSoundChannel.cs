/*
 * Feed runs on the capture thread: it gates, encodes and queues each block, then pulses the
 * sender. SendLoop runs on its own thread and packs queued packets into numbered Sound messages
 * whenever the link has nothing left to send. The _fed counter under _signal is their handshake:
 * the sender reads it before deciding and sleeps only if no block has arrived since. The encoder
 * is swapped or disposed only under _encodeLock, so SetBitrate, Feed and Close never use it at the
 * same time. Close runs once and tears down the link, the sender, the encoder and the hub's hold
 * on the channel, then calls each Closed handler.
 */
using System.Net.Sockets;
using System.Threading;

namespace QuaraTra.Host;

// One viewer's sound. A sender thread takes encoded packets off a queue as they are appended, packs
// up to two into each message, and sends a message once the tunnel is empty and there are two
// packets waiting or the one waiting has waited long enough. A message carries the number of its
// first packet, so a dropped one is seen and counted. Sound is latency-sensitive, but sometimes a
// packet needs leaving behind: if a new one doesn't fit in the queue, the oldest waiting packet is
// given up on and counted, rather than stopping to wait. Encodes on the capture thread, whose pace
// the audio device sets.
internal sealed class HostSoundChannel
{
    // How often the sender checks whether the tunnel is empty while it still holds packets, and how long
    // a lone packet is held back in the hope of a second one to pair it with.
    private const int BusyPollMs = 10, LoneWaitMs = 40, PacketMs = 20;

    private readonly Link _link;
    private readonly Action<int, long>? _dropped;
    private readonly object _encodeLock = new();
    private SoundEncoder? _encoder;
    private readonly SilenceGate _gate = new();
    /// <summary>
    /// Reused encode buffer; each packet is copied out of it before the next encode can overwrite
    /// it.
    /// </summary>
    private readonly byte[] _scratch = new byte[SoundWire.MaxPacketBytes];
    private int _bitrate;
    private readonly SoundSendQueue _queue = new();
    /// <summary>
    /// Tick count at which the most recent packet was queued; the sender times lone packets against
    /// it.
    /// </summary>
    private long _lastAddAt;
    private readonly object _signal = new();
    /// <summary>
    /// Counts fed packets. The sender waits only while this is unchanged, so a pulse sent before it
    /// starts waiting is not lost.
    /// </summary>
    private long _fed;
    /// <summary>
    /// Once-only flags: closed, sender started, and a feed failure already logged.
    /// </summary>
    private int _closed, _started, _feedFailed;

    internal Action<HostSoundChannel>? Detach;
    public event Action<HostSoundChannel>? Closed;
    public bool IsClosed => Volatile.Read(ref _closed) != 0;

    public HostSoundChannel(Link link, TcpClient tcp, int bitrate, Action<int, long>? dropped = null)
    {
        _link = link; _bitrate = bitrate; _dropped = dropped;
        _encoder = new SoundEncoder(bitrate);

        // Asks for a small OS send buffer; if the socket is already closed or failing the setting
        // throws, and that is ignored here.
        try { tcp.SendBufferSize = SoundWire.SendBufferBytes; }
        catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
    }

    public int Bitrate { get { lock (_encodeLock) return _bitrate; } }

    public void Start()
    {
        // Start runs once; from then on, closing the link closes this channel.
        if (Interlocked.Exchange(ref _started, 1) != 0) return;
        _link.Closed += _ => Close();

        // The viewer closed while the host was still writing the acknowledgement.
        if (_link.IsClosed) { Close(); return; }

        // A background thread does not keep the process alive; it ends when the channel closes.
        new Thread(SendLoop) { IsBackground = true, Name = "QuaraTra sound sender" }.Start();
    }

    public void SetBitrate(int bitrate)
    {
        lock (_encodeLock)
        {
            // Nothing to do if the bitrate is the same or the channel is closed (encoder gone).
            // Otherwise the new encoder is in place before the old one is disposed, all under the
            // lock that Feed encodes under.
            if (_bitrate == bitrate || _encoder == null) return;
            _bitrate = bitrate;
            var old = _encoder; _encoder = new SoundEncoder(bitrate); old.Dispose();
        }
    }

    public void Feed(float[] block)
    {
        if (IsClosed) return;
        try
        {
            // Stopped at the door when nothing would hear it: what is in the buffer when a sound
            // starts describes that sound, not the silence before it, and the rest is just silence.
            if (!_gate.Pass(block)) return;

            byte[] packet;
            long now;
            bool dropped;
            lock (_encodeLock)
            {
                if (_encoder == null) return;
                var n = _encoder.Encode(block, _scratch);
                if (n <= 0) return;
                // One packet per capture pass, which is one per 20ms. Smaller packets would mean the
                // sender wakes more often for the same audio, and splits a block across packets
                // nothing else needs.
                packet = _scratch.AsSpan(0, n).ToArray();
            }
            now = Environment.TickCount64;
            // Add reports whether the queue had to give up a packet to make room, and the loss is
            // reported as one PacketMs (20 ms) of sound.
            dropped = _queue.Add(packet, now);
            // Stamped only after the packet is in, never under the encode lock: a sender that saw
            // this before the packet could write a message too early, or write nothing at all.
            Volatile.Write(ref _lastAddAt, now);
            // Wakes the sender; incrementing _fed also lets a sender that has not started waiting
            // yet see the packet and skip the wait.
            lock (_signal) { _fed++; Monitor.Pulse(_signal); }
            if (dropped) _dropped?.Invoke(PacketMs, now);
        }
        catch (Exception ex)
        {
            // Only the first failure is logged; the channel is closed either way.
            if (Interlocked.Exchange(ref _feedFailed, 1) == 0) Log.Write("Encoding sound failed: " + ex.Message);
            Close();
        }
    }

    // Sends a message once the tunnel is empty and there are two packets waiting or the one
    // waiting has had its while; never waits longer than the oldest packet allows.
    private void SendLoop()
    {
        var chosen = new List<byte[]>(2);
        var payloads = new List<ReadOnlyMemory<byte>>(2);
        uint next = 0;
        var lastSentAt = Environment.TickCount64;
        try
        {
            while (!IsClosed)
            {
                long seen;
                // Read before anything is decided, so a packet fed during this pass makes the wait
                // below skip.
                lock (_signal) seen = _fed;
                if (_link.IsClosed) { Close(); break; }

                var now = Environment.TickCount64;
                int wait;
                // The link still holds unsent bytes, so the sender checks again in 10 ms rather
                // than piling more packets behind them.
                if (_link.QueuedBytes != 0) wait = BusyPollMs;
                else
                {
                    var waiting = _queue.Count;
                    var oldestAge = now - Volatile.Read(ref _lastAddAt);
                    // Example: one packet waiting whose last add was 45 ms ago goes alone; two
                    // waiting packets go together at once.
                    if (waiting >= SoundWire.PacketsPerMessage || waiting > 0 && oldestAge >= LoneWaitMs)
                    {
                        chosen.Clear();
                        // The queue may have emptied since Count was read; the loop simply decides
                        // again.
                        if (!_queue.TryTake(SoundWire.PacketsPerMessage, chosen, out var firstSeq)) continue;
                        payloads.Clear(); foreach (var p in chosen) payloads.Add(p);
                        _link.Send(Msg.Sound, SoundWire.Packets(firstSeq, payloads));
                        // Example: firstSeq 7 with two packets makes next 9, the number the empty
                        // message below carries.
                        next = firstSeq + (uint)chosen.Count;
                        lastSentAt = now;
                        continue;
                    }
                    // While nothing is waiting, an empty message carrying the next number goes out
                    // every five seconds.
                    if (waiting == 0 && now - lastSentAt >= SoundWire.KeepaliveMs)
                    {
                        _link.Send(Msg.Sound, SoundWire.Packets(next, []));
                        lastSentAt = now;
                        continue;
                    }
                    // Example: one packet added 15 ms ago gives a 25 ms wait; with nothing waiting
                    // and 1200 ms since a send, the wait is 3800 ms. The clamp keeps the wait
                    // between 1 and 5000 ms.
                    wait = waiting > 0 ? (int)(LoneWaitMs - oldestAge) : (int)(SoundWire.KeepaliveMs - (now - lastSentAt));
                    wait = Math.Clamp(wait, 1, SoundWire.KeepaliveMs);
                }
                // Sleeps until a new packet is fed or the wait runs out.
                lock (_signal) if (_fed == seen && !IsClosed) Monitor.Wait(_signal, wait);
            }
        }
        catch (Exception ex) { Log.Write("Sending sound failed: " + ex.Message); Close(); }
    }

    public void Abandon()
    {
        // Closes a channel that was never started or attached: the link is left alone, and neither
        // Detach nor Closed is called.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        lock (_encodeLock) { _encoder?.Dispose(); _encoder = null; }
    }

    public void Close()
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        _link.Close("Sound stopped");
        // Wakes a waiting sender so it sees IsClosed and exits.
        lock (_signal) Monitor.PulseAll(_signal);
        // A Feed already past its IsClosed check finds no encoder and returns.
        lock (_encodeLock) { _encoder?.Dispose(); _encoder = null; }
        // Detach is set by the hub's Attach and removes this channel from the hub. Each Closed
        // handler runs in its own try, so a failing handler does not stop the rest.
        try { Detach?.Invoke(this); } catch (Exception ex) { Log.Write("Ending sound failed: " + ex.Message); }
        var handlers = Closed;
        if (handlers == null) return;
        foreach (Action<HostSoundChannel> handler in handlers.GetInvocationList())
        {
            try { handler(this); }
            catch (Exception ex) { Log.Write("Ending sound failed: " + ex.Message); }
        }
    }
}
