/*
 * Wraps one pipe stream: Greet exchanges hellos, ReadLoop hands on incoming messages until the
 * stream ends, and Send queues frames for a background writer. Send and WriteOutboxAsync share the
 * outbox, byte count and writing flag under _sending, so one writer task at a time drains the
 * queue in order. A full outbox, a failed write or a write outlasting WriteTimeout closes the
 * connection, after which Send refuses. Greet writes and reads the stream directly, so it comes
 * before Send and ReadLoop.
 */
namespace QuaraTra.Host;


/// <summary>
/// One end of the pipe: framed JSON in both directions, with every write going out in the order
/// it was asked for.
///
/// The writer is the service's and has a deadline. A synchronous write to a pipe nobody reads
/// is waited on forever by the thread asking, so the writes go through a queue instead, drained
/// on a thread of their own: a writer blocked writing a message to an idle agent would be a
/// writer that can't say no to the agent asking.
/// </summary>
internal sealed class AgentConnection(Stream stream) : IDisposable
{
    /// <summary>
    /// How long a write may sit before the other side is taken to have stopped reading. Longer
    /// than a message ever is to read, shorter than any wait anybody asked for.
    /// </summary>
    internal TimeSpan WriteTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Most bytes the queue may hold before the other side is taken to have stopped draining:
    /// two of the largest messages.
    /// </summary>
    internal long OutboxLimit { get; init; } = 2L * AgentProtocol.MaxMessage;

    private readonly object _sending = new();
    private readonly Queue<byte[]> _outbox = new();
    private readonly Stream _stream = stream;
    private long _queued;
    private bool _writing;
    /// <summary>
    /// Nonzero once closed; read through Volatile.Read so any thread can check it without taking
    /// _sending.
    /// </summary>
    private int _closed;

    public AgentHello? Theirs { get; private set; }

    public bool IsClosed => Volatile.Read(ref _closed) != 0;

    public event Action? Closed;

    /// <summary>
    /// Both sides announce what they are this way round: we say who we are, then take their word
    /// for it. Returns null when there is no agent at the other end — nobody at all, something
    /// that isn't one, or an agent too old to know that a hello exists.
    /// </summary>
    public AgentHello? Greet(string appVersion)
    {
        // Their first message is read at once, or an agent that had something to say first would
        // never be heard at all. The reading gets its own thread, so that our hello goes out
        // whatever the other side does.
        Task<AgentHello?> reading = Task.Run(() =>
        {
            try
            {
                // Any first message that is not a hello also yields null, because the as cast
                // fails.
                return AgentProtocol.Read(_stream) as AgentHello;
            }
            catch (Exception e) when (e is IOException or InvalidDataException or ObjectDisposedException or OperationCanceledException)
            {
                return null;
            }
        });

        // Our hello is written synchronously, bypassing the outbox; if that write fails, null is
        // returned without waiting for the reading task.
        if (!Write(AgentProtocol.Encode(new AgentHello(AgentProtocol.Version, appVersion, ClipboardFiles: true))))
        {
            return null;
        }
        // Blocks until their first frame arrives, the pipe closes or reading fails.
        Theirs = reading.GetAwaiter().GetResult();
        return Theirs;
    }

    private bool Write(byte[] frame)
    {
        if (IsClosed)
        {
            return false;
        }

        try
        {
            _stream.Write(frame);
            _stream.Flush();
            return true;
        }
        // An agent that went away is nothing to argue about.
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException or OperationCanceledException)
        {
            // A failed direct write closes the connection, so later Send calls return false.
            Close();
            return false;
        }
    }

    /// <summary>
    /// Queues a message for the agent, in the order things were asked of it, and returns at
    /// once: the whole point is that a writer behind somebody who isn’t reading can’t tell us
    /// no. False only when there is no agent to send to any more — and when there are too many
    /// messages waiting for the one at the front to be read, which is the same thing: whatever
    /// asked this gets told no, not kept waiting behind a session that has stopped drawing.
    /// </summary>
    public bool Send(AgentMessage message)
    {
        if (IsClosed)
        {
            return false;
        }

        byte[] frame;
        try
        {
            frame = AgentProtocol.Encode(message);
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or NotSupportedException)
        {
            // No message of ours should ever fail to encode; one that did is dropped, not the pipe.
            Log.Write($"Agent message {message.GetType().Name} not sent: {e.Message}");
            // Encoding failures and oversized messages return true: that message is lost, but the
            // connection stays open.
            return true;
        }

        // The body size, excluding the prefix, is what Read at the other end compares with
        // MaxMessage.
        if (frame.Length - 4 > AgentProtocol.MaxMessage)
        {
            Log.Write($"Agent message {message.GetType().Name} of {frame.Length - 4} bytes not sent: too large");
            return true;
        }

        bool starts;
        long queued;
        lock (_sending)
        {
            if (IsClosed)
            {
                return false;
            }
            queued = _queued;
            // The limit counts whole frames including prefixes; with the default, two maximal
            // frames exceed it by 8 bytes, so a second one is refused while the first waits.
            if (queued + frame.Length <= OutboxLimit)
            {
                _outbox.Enqueue(frame);
                _queued += frame.Length;
                // Only the call that finds no writer running starts one; the rest just enqueue.
                starts = !_writing;
                _writing = true;
                // -1 marks success, so a value of zero or more after the lock means the outbox was
                // full and holds the bytes waiting.
                queued = -1;
            }
            else
            {
                starts = false;
            }
        }
        if (queued >= 0)
        {
            Log.Write($"Agent pipe: the other side isn't reading ({queued >> 10} KB waiting to be written): closed");
            Close();
            return false;
        }
        if (starts)
        {
            Task.Run(WriteOutboxAsync);
        }
        return true;
    }

    private async Task WriteOutboxAsync()
    {
        while (true)
        {
            byte[] frame;
            lock (_sending)
            {
                if (IsClosed || !_outbox.TryDequeue(out frame!))
                {
                    _writing = false; // nothing queued: the next message starts the writer again
                    return;
                }
                // Bytes are released on dequeue, before the write, so the limit measures what
                // waits rather than what is being written.
                _queued -= frame.Length;
            }

            using var timeout = new CancellationTokenSource(WriteTimeout);
            // The registration closes the connection when the deadline passes, even if the write
            // ignores the token; disposing it after each frame keeps an old deadline from firing.
            using var notRead = timeout.Token.Register(() =>
            {
                if (IsClosed) return;
                Log.Write($"Agent pipe: the other side hasn't read for {WriteTimeout.TotalSeconds:0.#} s: closed");
                Close();
            });
            try
            {
                await _stream.WriteAsync(frame, timeout.Token).ConfigureAwait(false);
                await _stream.FlushAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Expected pipe failures, including cancellation by the deadline, close quietly;
                // anything else is logged with its stack trace first.
                if (e is not (IOException or ObjectDisposedException or InvalidOperationException or OperationCanceledException))
                {
                    Log.Write($"Agent pipe: writing failed: {e}");
                }
                Close();
                lock (_sending)
                {
                    _writing = false; // the messages still in it: the reader's loop ends with the pipe
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Reads until the pipe closes, handing each message on as it arrives.
    /// </summary>
    public void ReadLoop(Action<AgentMessage> onMessage)
    {
        try
        {
            while (!IsClosed)
            {
                AgentMessage? message = AgentProtocol.Read(_stream);
                if (message is null)
                {
                    break;
                }
                onMessage(message);
            }
        }
        catch (Exception e) when (e is IOException or InvalidDataException or ObjectDisposedException or OperationCanceledException)
        {
            // Errors arriving after Close come from the stream being torn down and are not logged.
            if (!IsClosed) Log.Write($"Agent pipe: {e.Message}");
        }
        catch (Exception e)
        {
            // Any other exception, including one thrown by onMessage, ends the loop instead of
            // escaping it.
            Log.Write($"Agent pipe: handling a message failed: {e}");
        }
        finally
        {
            // However the loop ended, the connection closes, which also stops the outbox writer.
            Close();
        }
    }

    public void Dispose() { Close(); }

    /// <summary>
    /// Closes once: later Sends refuse, the queue is dropped, the stream is closed so ReadLoop
    /// ends, and Closed is raised.
    /// </summary>
    public void Close()
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        lock (_sending)
        {
            _outbox.Clear();
            _queued = 0;
        }
        try { _stream.Dispose(); }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        Closed?.Invoke();
    }
}
