/*
 * Runs one shared sound capture and hands each block it produces to every attached viewer channel,
 * starting a capture when one is needed and stopping it when none is. Attach, Detach, capture
 * failures, the retry timer and the grace timer only change state and queue Settle. In SettleNow,
 * one thread at a time compares that state with Settled and starts or stops the capture until the
 * two agree. Each start or stop bumps a generation number, so blocks and failure calls from a
 * capture that has been replaced are ignored. After a failure the hub is down: attached channels
 * are closed, new ones are turned away, and the retry timer doubles its interval while a viewer
 * still wants sound.
 */
using System.Threading;

namespace QuaraTra.Host;

// Captures sound once for every viewer: if N viewers each opened their own capture the host would
// play the same sound N times. Captures on the first wanting viewer, tees each block to every wanting
// viewer, and stops capturing once the last one goes. Retries after a failure with one settling
// pass at a time, so the capture stops only once no one wants it.
internal sealed class SoundHub : IDisposable
{
    /// <summary>
    /// Base retry interval in ms. Going down starts the retry timer at this value, and ViewerAsked
    /// cuts a longer interval back to it.
    /// </summary>
    public int RetryMs { get; set; } = 3000;
    /// <summary>
    /// Cap for the doubling retry interval; a value below RetryMs is treated as RetryMs.
    /// </summary>
    public int MaxRetryMs { get; set; } = 60000;
    /// <summary>
    /// How long a capture that has just come back keeps running with no channels attached; a
    /// negative value counts as zero.
    /// </summary>
    public int GraceMs { get; set; } = 10000;

    private readonly Func<ISoundSource> _source;
    private readonly Func<bool> _anyoneWants;
    private readonly Func<bool> _allowed;
    private readonly Action _changed;
    private readonly Timer _retry, _grace;
    private volatile bool _down;
    private bool _retrying;
    /// <summary>
    /// Current retry delay, doubled on each retry tick while sound is allowed: 3000, 6000, 12000,
    /// 24000, 48000, then held at 60000.
    /// </summary>
    private int _retryInMs;
    /// <summary>
    /// Set to 1 by a retry tick to let one start attempt through while down; the attempt clears it,
    /// so a tick allows one try.
    /// </summary>
    private int _probeDue;
    /// <summary>
    /// Tick count until which a running capture with no channels is still kept; zero means no
    /// grace.
    /// </summary>
    private long _keepUntil;
    private volatile bool _disposed;
    private volatile ISoundSource? _running;
    /// <summary>
    /// _settling admits one SettleNow pass at a time, _generation tags each capture's callbacks,
    /// and _broken is set when the running capture reports failure.
    /// </summary>
    private int _settling, _generation, _broken;
    private readonly object _lock = new();
    /// <summary>
    /// Copy-on-write: the array is replaced whole under _lock, so OnBlock and ChannelCount can read
    /// a snapshot without locking.
    /// </summary>
    private HostSoundChannel[] _channels = [];

    public SoundHub(Func<ISoundSource> source, Func<bool> anyoneWants, Func<bool> allowed, Action changed)
    {
        _source = source;
        _anyoneWants = anyoneWants;
        _allowed = allowed;
        _changed = changed;
        _retry = new Timer(_ => RetryTick(), null, Timeout.Infinite, Timeout.Infinite);
        _grace = new Timer(_ => Settle(), null, Timeout.Infinite, Timeout.Infinite);
    }

    public int ChannelCount => Volatile.Read(in _channels).Length;
    public bool Capturing => _running != null;
    public bool CaptureDown => _down;

    // Whether it is still trying rather than standing still after a failure.
    // CaptureDown cannot answer that: it stays true while the viewer has turned sound off, and a
    // viewer that only has to hear a retry can never be told once the hub has stopped retrying.
    public bool Retrying { get { lock (_lock) return _retrying; } }

    // A viewer just asked for sound while capture was down: don't make them wait out the rest of the
    // retry interval, which can have grown to a minute.
    public void ViewerAsked()
    {
        lock (_lock)
        {
            // Example: a grown interval of 24000 is cut to 3000 and the timer is rearmed from now;
            // an interval already at RetryMs is left alone.
            if (!_retrying || _retryInMs <= RetryMs) return;
            _retryInMs = RetryMs;
            _retry.Change(_retryInMs, Timeout.Infinite);
        }
    }

    public void Review() => Settle();

    public void Attach(HostSoundChannel channel)
    {
        channel.Detach = Detach;
        bool withdraw;
        lock (_lock)
        {
            // A closed channel, or one already attached, is ignored, so a second Attach cannot
            // feed the same channel twice.
            if (channel.IsClosed || Array.IndexOf(_channels, channel) >= 0) return;
            // While capture is down a new channel is turned away: it is closed and viewers are
            // told, instead of being attached to a capture that is not running.
            withdraw = _down;
            if (!withdraw) _channels = [.. _channels, channel];
        }
        if (withdraw) { channel.Close(); Changed(); return; }
        Settle();
    }

    private void Detach(HostSoundChannel channel)
    {
        lock (_lock)
        {
            if (Array.IndexOf(_channels, channel) < 0) return;
            _channels = [.. _channels.Where(c => c != channel)];
        }
        Settle();
    }

    private void OnBlock(int generation, float[] block)
    {
        // Blocks from a capture that has since been stopped or replaced carry an older generation
        // and are dropped.
        if (Volatile.Read(ref _generation) != generation) return;
        foreach (var channel in Volatile.Read(in _channels)) channel.Feed(block);
    }

    private void OnFailed(int generation)
    {
        if (Volatile.Read(ref _generation) != generation) return;
        Log.Write("Sound capture stopped working");
        // Marks the running capture broken; Settled then turns false, and the settling pass stops
        // the capture and goes down.
        Volatile.Write(ref _broken, 1);
        Settle();
    }

    private void RetryTick()
    {
        try
        {
            var anyone = !_disposed && _anyoneWants();
            var changed = false;
            lock (_lock)
            {
                // Nothing to retry: either capture is up or no viewer wants sound. Retrying ends,
                // any down state is cleared, and viewers are told only if capture was down.
                if (!_down || !anyone)
                {
                    changed = _down;
                    _down = false;
                    StopRetrying();
                }
                else
                {
                    // Raised before the viewers are heard from, so a channel that comes up now
                    // doesn't withdraw the ask just made on its behalf.
                    if (_allowed()) { Volatile.Write(ref _probeDue, 1); _retryInMs = Math.Min(_retryInMs * 2, Math.Max(RetryMs, MaxRetryMs)); }
                    // When sound is not allowed, no probe is set and the interval stays as it is;
                    // the timer keeps ticking until nobody wants sound.
                    if (_retrying) _retry.Change(_retryInMs, Timeout.Infinite);
                }
            }
            // Settle runs the probe just raised; it is skipped only when the down state was just
            // cleared, in which case viewers are told instead.
            if (changed) Changed(); else Settle();
        }
        catch (Exception e) { Log.Write("Trying sound capture again failed: " + e.Message); }
    }

    // Called with _lock held.
    private void StopRetrying()
    {
        _retrying = false;
        _retry.Change(Timeout.Infinite, Timeout.Infinite);
    }

    private void Settle() => ThreadPool.QueueUserWorkItem(_ =>
    {
        try { SettleNow(); }
        catch (Exception e) { Log.Write("Settling sound capture failed: " + e.Message); }
    });

    private void Changed() => ThreadPool.QueueUserWorkItem(_ =>
    {
        try { _changed(); }
        catch (Exception e) { Log.Write("Telling viewers about sound failed: " + e.Message); }
    });

    // A running capture is settled while it works and someone listens (or the grace has not run
    // out). Without one, it is settled when disposed, when sound is off, when down with no retry
    // due, or when nobody listens.
    private bool Settled
    {
        get
        {
            var allowed = _allowed();
            if (_running != null)
                return !_disposed && Volatile.Read(ref _broken) == 0 &&
                       (ChannelCount > 0 ||
                        allowed && Environment.TickCount64 < Interlocked.Read(ref _keepUntil));
            if (_disposed || !allowed) return true;
            if (_down) return Volatile.Read(ref _probeDue) == 0;
            return ChannelCount == 0;
        }
    }

    private void SettleNow()
    {
        // The outer loop checks Settled again after the flag is released, so a change made while
        // another pass was finishing still gets settled. A thread that finds the flag taken leaves
        // the work to that pass.
        while (!Settled && Interlocked.Exchange(ref _settling, 1) == 0)
        {
            try
            {
                while (!Settled)
                {
                    if (_running is { } running)
                    {
                        // The generation is bumped before the capture is stopped, so blocks and
                        // failures it reports while stopping are ignored.
                        var broken = Interlocked.Exchange(ref _broken, 0) != 0;
                        Interlocked.Increment(ref _generation);
                        _running = null;
                        try { running.Stop(); }
                        catch (Exception e) { Log.Write("Stopping sound capture failed: " + e.Message); }
                        if (broken) GoDown();
                        continue;
                    }
                    var wasDown = _down;
                    // Consumes the probe, so a failed start while down ends the loop: Settled then
                    // stays true until the next retry tick.
                    if (wasDown) Volatile.Write(ref _probeDue, 0);
                    var source = _source();
                    var generation = Interlocked.Increment(ref _generation);
                    Volatile.Write(ref _broken, 0);
                    var started = false;
                    if (source != null)
                    {
                        try { started = source.Start(
                            block => OnBlock(generation, block),
                            () => OnFailed(generation)); }
                        catch (Exception e) { if (!wasDown) Log.Write("Starting sound capture failed: " + e.Message); }
                    }
                    // A start that fails while already down is neither logged nor sent down again,
                    // so retries stay quiet. A first failure calls GoDown, which starts the retry
                    // timer and closes the attached channels.
                    if (started) { _running = source; if (wasDown) CameBack(); }
                    else { if (!wasDown) { if (source != null) Log.Write("Sound capture could not start"); GoDown(); } continue; }
                }
            }
            finally { Volatile.Write(ref _settling, 0); }
        }
    }

    private void GoDown()
    {
        HostSoundChannel[] channels;
        lock (_lock)
        {
            _down = true;
            Interlocked.Exchange(ref _keepUntil, 0);
            channels = _channels;
            if (!_retrying && !_disposed)
            {
                _retrying = true;
                _retryInMs = RetryMs;
                _retry.Change(_retryInMs, Timeout.Infinite);
            }
        }
        // Channels are closed after the lock is released. Each Close calls back into Detach, which
        // removes the channel and queues another Settle.
        foreach (var channel in channels) channel.Close();
        Changed();
    }

    private void CameBack()
    {
        var grace = Math.Max(0, GraceMs);
        lock (_lock)
        {
            _down = false;
            StopRetrying();
            Volatile.Write(ref _probeDue, 0);
            // Lets the restarted capture stay up with no channels attached until the grace runs
            // out; Changed below tells viewers that capture works again.
            Interlocked.Exchange(ref _keepUntil, Environment.TickCount64 + grace);
        }
        // Fires 50 ms after the deadline so the Settle it queues finds the grace expired: with
        // GraceMs 10000, the timer fires at 10050.
        _grace.Change(grace + 50, Timeout.Infinite);
        Log.Write("Sound capture works again");
        Changed();
    }

    public void Dispose()
    {
        // Settled counts a disposed hub as settled only when no capture is running, so the Settle
        // below stops a running one.
        _disposed = true;
        lock (_lock) { StopRetrying(); _retry.Dispose(); }
        _grace.Change(Timeout.Infinite, Timeout.Infinite);
        _grace.Dispose();
        Settle();
    }
}
