/*
 * Decides whether the connection is struggling from two signals: how long frame acknowledgements
 * have stayed late, kept as the time lateness began, and how much dropped sound was reported in
 * the last ten seconds. FrameAcked and Unacknowledged start or clear lateness, Uploading and the
 * two seconds after it suppress it, and Reset silences Struggling for a full window. All state
 * sits behind one lock, with times in the caller's milliseconds.
 */
namespace QuaraTra;

/// <summary>Notices that the link has become too slow: frames have been acknowledged late for a while, or too much sound was dropped recently.
/// While an upload is going on, late frames are not counted.</summary>
internal sealed class SlowLinkWatch
{
    /// <summary>A frame acknowledged this late counts as late.</summary>
    private const long LateMs = 2000;

    /// <summary>How long frames must stay late, how far back dropped sound is counted, and how long after a reset nothing counts.</summary>
    private const long WindowMs = 10_000;

    private const int DroppedLimitMs = 3000;

    private readonly object _lock = new();
    private readonly Queue<(long At, int Ms)> _drops = new();
    /// <summary>
    /// long.MinValue marks that no reset happened; Struggling checks for it before subtracting,
    /// which would otherwise overflow.
    /// </summary>
    private long _resetAt = long.MinValue;
    private long? _lateSince;

    /// <summary>How long after an upload late frames are not counted.</summary>
    private const long AfterUploadMs = 2000;

    /// <summary>
    /// _lastAckAt lets Unacknowledged tell an empty wait after a fresh acknowledgement from an idle
    /// link.
    /// </summary>
    private long? _lastAckAt, _uploadAt;

    /// <summary>An upload is going on; late frames until shortly after it say nothing about the link.</summary>
    public void Uploading(long nowMs)
    {
        lock (_lock)
        {
            _uploadAt = nowMs;
            _lateSince = null;
        }
    }

    private bool AfterUpload(long nowMs) => _uploadAt is { } at && nowMs - at < AfterUploadMs;

    /// <summary>A frame sent at <paramref name="sentMs"/> has been acknowledged.</summary>
    public void FrameAcked(long sentMs, long nowMs)
    {
        // ??= keeps the start of a late stretch, so only lateness lasting a whole window counts;
        // one on-time acknowledgement ends it.
        lock (_lock)
        {
            _lastAckAt = nowMs;
            // Frames acknowledged right after an upload say nothing about the link.
            if (AfterUpload(nowMs)) _lateSince = null;
            else if (nowMs - sentMs > LateMs) _lateSince ??= nowMs;
            else _lateSince = null;
        }
    }

    /// <summary>The oldest frame still waiting for its acknowledgement, or null if none is waiting.</summary>
    public void Unacknowledged(long? oldestSentMs, long nowMs)
    {
        lock (_lock)
        {
            // Within two seconds of an upload lateness is cleared instead of started.
            if (AfterUpload(nowMs)) { _lateSince = null; return; }
            // With nothing waiting, a recent acknowledgement leaves the state to FrameAcked; otherwise the link is not late.
            if (oldestSentMs is { } sent) { if (nowMs - sent > LateMs) _lateSince ??= nowMs; }
            else if (!(_lastAckAt is { } ack && nowMs - ack < LateMs)) _lateSince = null;
        }
    }

    /// <summary>Sound that was dropped before it could be sent.</summary>
    public void SoundDropped(int ms, long nowMs)
    {
        lock (_lock)
        {
            // The entry keeps the caller's millisecond count, so Struggling sums real durations
            // rather than counting entries.
            _drops.Enqueue((nowMs, ms));
            PruneDrops(nowMs);
        }
    }

    private void PruneDrops(long nowMs)
    {
        while (_drops.Count > 0 && nowMs - _drops.Peek().At >= WindowMs) _drops.Dequeue();
    }

    public bool Struggling(long nowMs)
    {
        lock (_lock)
        {
            // Right after a reset everything is still arriving late.
            if (_resetAt != long.MinValue && nowMs - _resetAt < WindowMs) return false;
            // Frames must have stayed late for the full 10 s: late since 5000 becomes struggling
            // at 15000.
            if (_lateSince is { } since && nowMs - since >= WindowMs) return true;

            PruneDrops(nowMs);
            var total = 0;
            // 160 reported drops of 20 ms make 3200 ms and count as struggling; exactly 3000 does
            // not.
            foreach (var (_, ms) in _drops) total += ms;
            // More than three seconds of sound dropped within the window counts as much as late frames.
            return total > DroppedLimitMs;
        }
    }

    /// <summary>Forgets late frames and dropped sound, and ignores the link for a window from now.</summary>
    public void Reset(long nowMs)
    {
        lock (_lock)
        {
            // Upload and acknowledgement times are kept, so the upload grace still applies after a
            // reset.
            _lateSince = null;
            _drops.Clear();
            _resetAt = nowMs;
        }
    }
}
