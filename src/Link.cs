/*
 * Carries typed, length-prefixed frames over one TCP socket in both directions. Senders on any
 * thread put items on one of two queues under a lock on _queue. A single background writer thread
 * takes a batch, ordinary messages first and then a limited slice of bulk, builds header and tag
 * segments in a scratch array, and hands them to the socket in slices. A marker item in the
 * ordinary queue switches sending to AES-GCM at its place in the stream, while receiving switches
 * as soon as DecryptReceives is called. Close stops the queues, drops stale items and disposes the
 * socket, and the writer then exits.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace QuaraTra;

/// <summary>Host ↔ controller: one framed TCP connection, plus an optional secure channel on top of it.</summary>
/// <remarks>
/// Frame: 1-byte type, 4-byte little-endian length, payload (the length counts the payload only). Two priorities stand
/// in line: ordinary messages always before bulk video, and at most 256 KB between them.
/// </remarks>
internal sealed class Link : IDisposable
{
    /// <summary>
    /// Receive buffers are rented from this pool and pooled send buffers go back to it, so a buffer
    /// sent with pooled set must come from this same pool.
    /// </summary>
    internal static ArrayPool<byte> Pool { get; set; } = ArrayPool<byte>.Shared;

    /// <summary>
    /// The writer's scratch array holds one header and one tag for each item, so its size follows
    /// from MaxBatch plus MaxBulkBatch.
    /// </summary>
    const int HeaderSize = 5, TagSize = 16, MaxBatch = 64, MaxBulkBatch = 16, BulkPerWrite = 256 * 1024;
    /// <summary>
    /// 48 MB of unsent bytes across both queues; going past it closes the link rather than queueing
    /// more.
    /// </summary>
    const long MaxQueuedBytes = 48L << 20;
    /// <summary>
    /// Never written as a frame: a queue item of this type carries the send key and marks where
    /// encryption starts.
    /// </summary>
    const Msg SwitchToEncrypted = (Msg)255;

    readonly TcpClient _tcp;
    readonly Socket _socket;
    readonly BufferedStream _in;

    /// <summary>
    /// Length is the payload size within Data, which may be a longer rented array; Pooled means the
    /// buffer goes back to Pool once it is written or dropped.
    /// </summary>
    readonly record struct Item(Msg Type, byte[] Data, int Length, bool Pooled);
    readonly Queue<Item> _queue = new(), _bulk = new();
    /// <summary>
    /// Set under the lock on _queue; once it is true, Enqueue refuses items and the writer returns
    /// as soon as both queues are empty.
    /// </summary>
    bool _complete;
    readonly Thread _writer;
    /// <summary>
    /// Capacity one: several batches written with no one waiting leave a single release, so a
    /// waiter learns only that at least one batch went out.
    /// </summary>
    readonly SemaphoreSlim _handedOver = new(0, 1);

    // Set once the keys are known; until then frames travel in clear.
    AesGcm? _sendAead, _recvAead;
    /// <summary>
    /// Each counter becomes the nonce of the next frame in its direction and goes up by one per
    /// frame, so both ends must handle frames in the same order.
    /// </summary>
    ulong _sendCounter, _recvCounter;

    /// <summary>
    /// Queued byte totals, then the tick counts of the last bulk write and of the last ordinary
    /// batch of at least MuchPerWrite bytes; zero means never.
    /// </summary>
    long _queuedBytes, _queuedBulk, _bulkAt, _muchAt;
    const int MuchPerWrite = 64 << 10;
    /// <summary>
    /// 0 or 1, swapped atomically so that the body of Close runs once.
    /// </summary>
    int _closed;

    public long BytesIn, BytesOut;
    long _receivedAt;
    public IPEndPoint Remote { get; }
    public string? CloseReason { get; private set; }
    /// <summary>Has Close been called?</summary>
    public bool IsClosed => Volatile.Read(ref _closed) != 0;
    /// <summary>Has adding to the queues been stopped?</summary>
    public bool IsClosing => Volatile.Read(ref _complete);
    public bool IsEncrypted => _sendAead != null && _recvAead != null;
    public event Action<string>? Closed;

    /// <summary>
    /// Starts the writer thread at once, so sends can be queued from the moment the link is built.
    /// </summary>
    public Link(TcpClient tcp, int receiveTimeoutMs, int sendBufferBytes = 1 << 20)
    {
        _tcp = tcp;
        _socket = tcp.Client;
        tcp.NoDelay = true;
        tcp.ReceiveTimeout = receiveTimeoutMs;
        tcp.SendTimeout = 15000;
        tcp.SendBufferSize = sendBufferBytes;
        tcp.ReceiveBufferSize = 1 << 20;
        Remote = (IPEndPoint)tcp.Client.RemoteEndPoint!;
        // Reads go through a 64 KB buffer, so the 5-byte headers don't each cost a socket call.
        _in = new BufferedStream(tcp.GetStream(), MuchPerWrite);
        // Background, so this thread does not keep the process alive.
        _writer = new Thread(WriteLoop) { IsBackground = true, Name = "QuaraTra link writer" };
        _writer.Start();
    }

    /// <summary>
    /// Errors are swallowed, so setting it on a link that is already closed does nothing.
    /// </summary>
    public int ReceiveTimeout { set { try { _tcp.ReceiveTimeout = value; } catch { } } }
    public long ReceivedAt => Volatile.Read(ref _receivedAt);

    /// <summary>Has the far end gone away while we are not reading? (A quiet but connected host gives <c>false</c>.)</summary>
    public bool PeerGone
    {
        get
        {
            if (IsClosed) return true;
            // Readable with nothing to read means the far end closed the stream or the connection
            // failed; a connection that is only quiet is not readable.
            try { return _socket.Poll(0, SelectMode.SelectRead) && _socket.Available == 0; }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { return true; }
        }
    }

    // ---------- Sending ----------

    public long QueuedBytes => Interlocked.Read(ref _queuedBytes);
    public long QueuedBulkBytes => Interlocked.Read(ref _queuedBulk);

    /// <summary>Wait until the writer has handed a batch over to the socket, for at most <paramref name="maxMs"/>.</summary>
    public Task WaitForWriterAsync(int maxMs, CancellationToken ct) => _handedOver.WaitAsync(maxMs, ct);

    /// <summary>Has the writer taken from the bulk queue within the given time?</summary>
    public bool SentBulkWithin(int ms)
    {
        long at = Volatile.Read(ref _bulkAt);
        // Tick counts are compared by subtraction: a bulk write at 10 000 with now at 10 300 is
        // within 500 ms but not within 300.
        return at != 0 && Environment.TickCount64 - at < ms;
    }
    /// <summary>Has a batch of at least MuchPerWrite been written within the given time?</summary>
    public bool SentMuchWithin(int ms)
    {
        if (QueuedBytes - QueuedBulkBytes >= MuchPerWrite) return true; // still behind: not stalled but busy
        long at = Volatile.Read(ref _muchAt);
        return at != 0 && Environment.TickCount64 - at < ms;
    }

    public void Send(Msg type) => Send(type, Array.Empty<byte>(), 0);
    public void Send(Msg type, byte[] data) => Send(type, data, data.Length);
    /// <summary>
    /// The array is queued as given; with encryption on, the writer encrypts it in place, so the
    /// caller must not change or reuse it after passing it.
    /// </summary>
    public void Send(Msg type, byte[] data, int length, bool pooled = false) => Enqueue(_queue, type, data, length, pooled);
    public void Send(Msg type, Action<BinaryWriter> build)
    {
        var (data, length) = Build(build);
        Send(type, data, length);
    }

    public void SendBulk(Msg type, byte[] data, int length, bool pooled = false) => Enqueue(_bulk, type, data, length, pooled);
    public void SendBulk(Msg type, Action<BinaryWriter> build)
    {
        var (data, length) = Build(build);
        SendBulk(type, data, length);
    }

    static (byte[], int) Build(Action<BinaryWriter> build)
    {
        var mem = new MemoryStream(MaxBatch);
        using (var w = new BinaryWriter(mem, Encoding.UTF8, leaveOpen: true))
            build(w);
        // GetBuffer returns the stream's whole internal array, which may be longer than what was
        // written, so the written length is passed along with it.
        return (mem.GetBuffer(), (int)mem.Length);
    }

    void Enqueue(Queue<Item> queue, Msg type, byte[] data, int length, bool pooled)
    {
        // A pooled buffer is given back on every path where it is not queued, since nothing else
        // will return it.
        void Return() { if (pooled) QuaraTra.Link.Return(data); }

        if (IsClosed) { Return(); return; }
        // Over the limit because the peer is slow: the answer is to give up, not to grow without bounds.
        if (Interlocked.Add(ref _queuedBytes, length) > MaxQueuedBytes)
        {
            // The length is added before the check, so with 47 MB queued a 2 MB message tips the
            // total over 48 MB and closes the link.
            Return();
            Close("The network connection is too slow.");
            return;
        }
        // Bulk bytes are counted in _queuedBulk as well, so callers can tell how much of the
        // backlog is video.
        if (queue == _bulk) Interlocked.Add(ref _queuedBulk, length);
        bool added;
        // Both queues share the lock on _queue, which the writer also waits on, so one Pulse wakes
        // it for either queue.
        lock (_queue)
        {
            // Checked under the lock because CompleteAdding sets it under the same lock; an item
            // added after that point would never be written.
            added = !_complete;
            if (added) { queue.Enqueue(new Item(type, data, length, pooled)); Monitor.Pulse(_queue); }
        }
        if (!added)            // closed while we were getting here
        {
            Interlocked.Add(ref _queuedBytes, -length);
            if (queue == _bulk) Interlocked.Add(ref _queuedBulk, -length);
            Return();
        }
    }

    /// <summary>
    /// Called by FlushAndClose and by Close, so it can run twice; the second call finds the bulk
    /// queue empty and no clipboard items left.
    /// </summary>
    void CompleteAdding()
    {
        List<Item>? dropped = null;
        long droppedBulk = 0;
        lock (_queue)
        {
            _complete = true;
            if (_bulk.Count > 0)          // a backlog of frames that would arrive late is not worth sending
            {
                dropped = new List<Item>(_bulk);
                foreach (var item in _bulk) droppedBulk += item.Length;
                _bulk.Clear();
            }
            // Cycles the queue exactly once, so ordinary items keep their order while clipboard
            // items are taken out.
            for (int i = _queue.Count; i > 0; i--)
            {
                var item = _queue.Dequeue();
                if (item.Type == Msg.Clipboard) (dropped ??= new()).Add(item); // late clipboard: too stale to be worth anything
                else _queue.Enqueue(item);
            }
            // Wakes the writer, which returns once it finds both queues empty.
            Monitor.PulseAll(_queue);
        }
        if (dropped == null) return;
        long droppedBytes = 0;
        // Pooled buffers and byte counts are dealt with outside the lock.
        foreach (var item in dropped) { droppedBytes += item.Length; if (item.Pooled) Return(item.Data); }
        Interlocked.Add(ref _queuedBytes, -droppedBytes);
        if (droppedBulk != 0) Interlocked.Add(ref _queuedBulk, -droppedBulk);
    }

    /// <summary>Send what has been queued (bulk video is dropped), waiting for the writer at most 1.5 s, or
    /// <paramref name="waitMs"/> on a slow link, then close. The socket is shut down for sending first: the far end then
    /// reads the end of the stream.</summary>
    public void FlushAndClose(string reason, int waitMs = 2500, bool slowLink = false)
    {
        // The writer goes on draining ordinary messages after this, but nothing new can be added.
        CompleteAdding();
        long until = Environment.TickCount64 + waitMs;
        // On the writer thread itself a Join would wait on its own thread, so that case goes
        // straight to Close.
        if (Thread.CurrentThread != _writer)
        {
            // Join returns false when the writer is still busy after the wait; the socket is then
            // not shut down gently and Close cuts it off. With waitMs 2500 and no slowLink, it
            // waits 1500 ms.
            if (_writer.Join(slowLink ? waitMs : Math.Min(1500, waitMs)) && !IsClosed) // what is not sent by then is not sent
            {
                try
                {
                    // Patience on a slow link is at least one second from now and can stretch to
                    // until; otherwise it is at most one second and never past until. With until 2
                    // s away, a slow link waits up to 2 s and any other link waits up to 1 s.
                    _socket.Shutdown(SocketShutdown.Send); // the far end then sees the end of the stream
                    // Wait a little longer for it to be read, but not when the user is waiting to get away.
                    long patience = slowLink ? Math.Max(until, Environment.TickCount64 + 1000) : Math.Min(Environment.TickCount64 + 1000, until);
                    while (!PeerGone && Environment.TickCount64 < patience) Thread.Sleep(10);
                }
                catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
            }
        }
        // Runs in every case, also after a timed-out join; if the link was already closed, Close
        // returns at once.
        Close(reason);
    }

    // ---------- Encryption ----------

    public void EncryptSends(byte[] key) => Send(SwitchToEncrypted, key, key.Length); // the next message onwards is encrypted
    /// <summary>
    /// Takes effect from the next Read, so it must be called before the peer's first encrypted
    /// frame is read; AesGcm rejects keys that are not 16, 24 or 32 bytes.
    /// </summary>
    public void DecryptReceives(byte[] key) => _recvAead = new AesGcm(key, TagSize);

    /// <summary>Four bytes that are always zero, then the 64-bit counter. A (key, nonce) pair is never reused: the two ends
    /// count separately, and the two directions have their own keys.</summary>
    static void MakeNonce(Span<byte> nonce, ulong counter)
    {
        // Counter 1 gives 00 00 00 00 01 00 00 00 00 00 00 00.
        nonce[..4].Clear();
        BinaryPrimitives.WriteUInt64LittleEndian(nonce[4..], counter);
    }

    // ---------- Writer thread: waits for the queue, writes the frames, closes the link on a failure ----------

    void WriteLoop()
    {
        // Reused across batches; each item needs at most three segments: header, payload and tag.
        var batch = new List<Item>(MaxBatch + MaxBulkBatch);
        var segments = new List<ArraySegment<byte>>(3 * (MaxBatch + MaxBulkBatch));
        var scratch = new byte[(HeaderSize + TagSize) * (MaxBatch + MaxBulkBatch)]; // headers, and the tags
        try
        {
            while (true)
            {
                // Wait for something, then take what is queued: ordinary messages to MaxBatch or 4 MB, bulk to 16 or 256 KB.
                long bytes = 0, bulkBytes = 0;
                lock (_queue)
                {
                    // Waits only while both queues are empty, so items still queued after
                    // CompleteAdding go out before the loop returns.
                    while (_queue.Count == 0 && _bulk.Count == 0)
                    {
                        if (_complete) return;
                        Monitor.Wait(_queue);
                    }
                    // The 4 MB limit is checked before each take, so one large message can carry a
                    // batch past it.
                    while (batch.Count < MaxBatch && bytes < 4 << 20 && _queue.TryDequeue(out var item))
                    {
                        batch.Add(item); bytes += item.Length;
                    }
                    // The first bulk frame is taken whatever its size, later ones only while the
                    // total stays within 256 KB. With frames of 200 KB and 100 KB, the first goes
                    // now and the second waits, because 300 KB would go past the limit.
                    for (int i = 0; i < MaxBulkBatch && _bulk.TryPeek(out var frame) && (i == 0 || bulkBytes + frame.Length <= BulkPerWrite); i++)
                    {
                        batch.Add(_bulk.Dequeue()); bulkBytes += frame.Length;
                    }
                }
                // Stamped before and after writing, so SentBulkWithin stays true while a long bulk
                // write is held up in the socket.
                if (bulkBytes != 0) Volatile.Write(ref _bulkAt, Environment.TickCount64);
                WriteBatch(batch, segments, scratch);
                if (bulkBytes != 0) Volatile.Write(ref _bulkAt, Environment.TickCount64);
                // Only ordinary bytes count here; bulk alone never stamps _muchAt.
                if (bytes >= MuchPerWrite) Volatile.Write(ref _muchAt, Environment.TickCount64);
                batch.Clear();                              // drop the references before waiting again
                // The counts come down only after the bytes are written, so QueuedBytes includes
                // the batch being written.
                Interlocked.Add(ref _queuedBytes, -(bytes + bulkBytes));
                if (bulkBytes != 0) Interlocked.Add(ref _queuedBulk, -bulkBytes);
                // The frames are out: let anyone in WaitForWriterAsync know a batch has been handed over.
                if (_handedOver.CurrentCount == 0) _handedOver.Release();
            }
        }
        catch (Exception ex)
        {
            // Flush has already cleared Pooled on the items it sent, so only buffers not yet
            // returned go back here.
            foreach (var item in batch) if (item.Pooled) Return(item.Data);
            // A network failure gets a plain message; any other exception closes the link with its
            // own message.
            Close(ex is IOException or SocketException or ObjectDisposedException
                ? "The connection was lost."
                : ex.Message);
        }
        finally
        {
            // Only this thread uses the send key, so it is disposed here whichever way the loop
            // ends.
            _sendAead?.Dispose();
        }
    }

    /// <summary>The most bytes handed to one Send call.</summary>
    const int MaxSend = 256 << 10;

    /// <summary>
    /// Builds segments for each item and sends them together. A switch marker splits the batch, so
    /// frames queued before it go out unencrypted before the key takes effect.
    /// </summary>
    void WriteBatch(List<Item> batch, List<ArraySegment<byte>> segments, byte[] scratch)
    {
        // 12 bytes is the AES-GCM nonce size that MakeNonce fills.
        Span<byte> nonce = stackalloc byte[12];
        segments.Clear();
        int scratchUsed = 0;
        for (int i = 0; i < batch.Count; i++)
        {
            var item = batch[i];
            if (item.Type == SwitchToEncrypted)
            {
                Flush(segments, batch, i); scratchUsed = 0; // everything before goes out in clear
                // From here on each frame is encrypted and numbered by _sendCounter.
                _sendAead = new AesGcm(item.Data.AsSpan(0, item.Length), TagSize);
                continue;
            }
            // While the controller cannot keep up there is no point sending every move the pointer visited, only where it
            // is now: of two moves in a row, only the later one is sent.
            if (item.Type == Msg.MouseMove && i + 1 < batch.Count && batch[i + 1].Type == Msg.MouseMove)
                { if (item.Pooled) QuaraTra.Link.Return(item.Data); batch[i] = item with { Length = -1, Pooled = false }; continue; }

            // Items that reach this point are written. A mouse move skipped above keeps Length -1,
            // so Flush does not return its buffer a second time, and it adds nothing to BytesOut.
            var hdr = new ArraySegment<byte>(scratch, scratchUsed, HeaderSize);
            hdr[0] = (byte)item.Type;
            // Length is the plain payload size; the 16-byte tag after an encrypted payload is not
            // counted in it, and the reader adds it itself.
            BinaryPrimitives.WriteInt32LittleEndian(hdr.AsSpan(1), item.Length);
            scratchUsed += HeaderSize;
            segments.Add(hdr);
            // An empty payload adds no segment, so the tag of an encrypted empty message follows
            // its header directly.
            if (item.Length > 0) segments.Add(new ArraySegment<byte>(item.Data, 0, item.Length));
            if (_sendAead != null)
            {
                // The payload is encrypted in place, with the header as associated data; the tag follows the payload.
                var tag = new ArraySegment<byte>(scratch, scratchUsed, TagSize);
                scratchUsed += TagSize;
                MakeNonce(nonce, _sendCounter++);
                // The header bytes in scratch are the associated data, so a changed type or length
                // fails verification at the far end. The ciphertext overwrites the caller's array.
                _sendAead.Encrypt(nonce, item.Data.AsSpan(0, item.Length), item.Data.AsSpan(0, item.Length), tag, hdr);
                segments.Add(tag);
            }
            // Counts bytes on the wire: a 100-byte encrypted payload adds 5 + 100 + 16 = 121.
            Interlocked.Add(ref BytesOut, HeaderSize + item.Length + (_sendAead != null ? TagSize : 0));
        }
        // Sends the rest and returns every pooled buffer left in the batch.
        Flush(segments, batch, batch.Count);
    }

    /// <summary>Send what has been prepared, and return any pooled buffers in it.</summary>
    void Flush(List<ArraySegment<byte>> segments, List<Item> batch, int upTo)
    {
        if (segments.Count > 0) { SendAll(segments); segments.Clear(); }
        for (int i = 0; i < upTo; i++)
        {
            var item = batch[i];
            // Length -1 marks a skipped mouse move whose buffer was already returned.
            if (item.Pooled && item.Length >= 0) Return(item.Data);
            batch[i] = item with { Pooled = false }; // and not a second time, if another Flush follows
        }
    }

    /// <summary>Send the lot, in slices of up to MaxSend bytes each.</summary>
    readonly List<ArraySegment<byte>> _chunk = [];
    /// <summary>
    /// Socket.Send with a list may send fewer bytes than it was given, so this loops, building each
    /// slice of at most MaxSend bytes from where the last send stopped. With segments of 5, 300 000
    /// and 16 bytes, the first slice is 5 plus 262 139; if all 262 144 go out, the next slice
    /// starts at offset 262 139 of the second segment.
    /// </summary>
    void SendAll(List<ArraySegment<byte>> segments)
    {
        int first = 0, offset = 0;
        while (true)
        {
            _chunk.Clear();
            int room = MaxSend, skip = offset;
            for (int i = first; i < segments.Count && room > 0; i++)
            {
                int take = Math.Min(segments[i].Count - skip, room);
                if (take > 0) _chunk.Add(new ArraySegment<byte>(segments[i].Array!, segments[i].Offset + skip, take));
                room -= take;
                skip = 0;
            }
            // Empty once every segment has been sent.
            if (_chunk.Count == 0) return;
            int sent = _socket.Send(_chunk);
            // Moves first and offset past the bytes just sent.
            while (first < segments.Count)
            {
                int left = segments[first].Count - offset;
                if (sent < left) { offset += sent; break; }
                sent -= left; first++; offset = 0;
            }
        }
    }

    // ---------- Receiving ----------

    /// <summary>Read a message into a rented buffer (return it with Link.Return). Returns false when the connection closes
    /// cleanly. Throws InvalidDataException for a message that is too long.</summary>
    public bool Read(out Msg type, out byte[] buffer, out int length, int maxLength)
    {
        // The out values are set first, so a false return leaves them empty.
        type = 0; buffer = Array.Empty<byte>(); length = 0;
        Span<byte> header = stackalloc byte[HeaderSize];
        if (!ReadExact(header)) return false;
        type = (Msg)header[0];
        length = BinaryPrimitives.ReadInt32LittleEndian(header[1..]);
        // Checked before renting, so a bad length can't cause a huge allocation; the limit applies
        // to the payload, not to the tag.
        if (length < 0 || length > maxLength) throw new InvalidDataException($"Message too large ({length} bytes)");
        // Read once, so a key set by DecryptReceives during this call applies only from the next
        // message.
        var aead = _recvAead;
        int rented = length + (aead != null ? TagSize : 0);
        // A zero-length clear message rents nothing, and Return skips the empty array.
        var data = rented > 0 ? Pool.Rent(rented) : Array.Empty<byte>();
        try
        {
            // An end of stream in the middle of a message also returns false, as a clean close
            // does.
            if (rented > 0 && !ReadExact(data.AsSpan(0, rented))) { Return(data); return false; }
            if (aead != null)
            {
                Span<byte> nonce = stackalloc byte[12];
                // The counter moves on before Decrypt runs, also for a frame that then fails
                // verification.
                MakeNonce(nonce, _recvCounter++);
                // A message that fails verification throws AuthenticationTagMismatchException to the caller.
                aead.Decrypt(nonce, data.AsSpan(0, length), ((ReadOnlySpan<byte>)data).Slice(length, TagSize), data.AsSpan(0, length), header);
            }
        }
        catch { Return(data); throw; }

        // The buffer may be longer than length; the caller reads only length bytes and must give
        // the buffer back.
        buffer = data;
        // Counts the header, payload and tag as received.
        Interlocked.Add(ref BytesIn, HeaderSize + rented);
        return true;
    }

    /// <summary>
    /// Fills the whole span or returns false at end of stream; the caller then discards whatever
    /// was partly read.
    /// </summary>
    bool ReadExact(Span<byte> span)
    {
        int filled = 0;
        while (filled < span.Length)
        {
            int n;
            // Close can dispose the stream under a read: report that as a closed link.
            try { n = _in.Read(span[filled..]); }
            catch (NotSupportedException) when (IsClosed) { throw new ObjectDisposedException(nameof(Link)); }
            // Zero from Read means the far end closed its side.
            if (n <= 0) return false;
            // Stamped for each chunk, so ReceivedAt shows activity even in the middle of a long
            // message.
            Volatile.Write(ref _receivedAt, Environment.TickCount64);
            filled += n;
        }
        return true;
    }

    /// <summary>Return a rented buffer to the pool; the empty array was never rented.</summary>
    public static void Return(byte[] buffer) { if (buffer.Length != 0) Pool.Return(buffer); }

    // ---------- Closing ----------

    public void Close(string reason = "Closed")
    {
        // Only the first call runs the rest; later calls, whatever their reason, return at once
        // and keep the first reason.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        CloseReason = reason;
        // Drops bulk and clipboard items. The writer leaves once the remaining queue is empty, or
        // when its next write fails on the closed socket.
        CompleteAdding();
        // Shutdown first so anyone reading gets an orderly end of the stream.
        try { _socket.Shutdown(SocketShutdown.Both); } catch { }
        // Errors here are ignored so that the Closed handlers still run.
        try { _tcp.Dispose(); } catch { }
        // Handlers run on whichever thread closed the link, which may be the writer thread; their
        // exceptions are swallowed.
        try { Closed?.Invoke(reason); } catch { }
    }

    public void Dispose() => Close();

    // ---------- Message buffers ----------

    /// <summary>Decode a message's buffer: only its first <paramref name="length"/> bytes count, the rented array may be longer.</summary>
    public static BinaryReader Reader(byte[] buffer, int length) => new(new MemoryStream(buffer, 0, length, writable: false), Encoding.UTF8);

    /// <summary>Wrap a decoding error as a malformed-message error.</summary>
    public static InvalidDataException Malformed(Exception ex) => new InvalidDataException("Malformed message: " + ex.Message, ex);
}
