/*
 * Tracks the frames sent to one viewer and their acknowledgements to decide when sending should
 * hold off. Sent records each frame's size, time and behind flag. Acked discards frames up to the
 * acknowledged one, times it, and compares large frames sent behind with large frames sent alone
 * to set the hold flag. Hold reports whether that state would change now. A lock on the frame
 * queue guards all state.
 */
namespace QuaraTra.Host;

/// <summary>
/// What's still waiting on somebody else cannot be sent, and sending more of it regardless is not
/// a failure but the way holding a long screen up became one.
///
/// The protocol already says how far behind the viewer is: every frame is answered once it has
/// been applied ("shown" counts from zero), the answers arrive in order, and a viewer that has
/// caught up takes no longer to apply a frame now than a short while ago. So whether a viewer is
/// truly behind is itself something the two of us can agree on: frames waiting unanswered, and an
/// answer that is longer than usual coming back.
///
/// Without it a long screen keeps its buffers pinned, the cache between host and viewer grows
/// until allocations fail, and the bus is no longer being used: more copies are then being made
/// that cannot be taken the way they were asked for. The capture, which waits for the bus, stops
/// finding one, and a screen nobody is moving goes on being sent over a bus it has no use for,
/// because it means to keep making sure the viewer has the picture — which it has. Watching the
/// screen does not make it the screen.
///
/// So a slow answer only matters while there is something waiting on it: while nothing is, taking
/// longer says nothing that isn't already known. And hold is on for good only when how long we
/// take to send grows even though the answers don't — the bus filling. A window that stops
/// producing frames of its own meanwhile must not be where the sending starts.
/// </summary>
internal sealed class FramePacer
{
    /// What a viewer takes to apply it is a fraction of the time it takes draining the bus once
    /// it is, so the bytes in a frame — not how many there happen to be — are what counts as big.
    private const int BigFrame = 64 * 1024;

    /// An answer slower than this, while something is waiting on one, means the viewer is behind.
    private const int SlowAckMs = 30;

    /// The least a hold can preempt: longer than a viewer takes to close a window and stop
    /// answering, so the frames that went with it don’t reopen the hold.
    private const int TryMs = 4_000;

    /// How much longer, when we take longer to send on our own, than it once did before anything
    /// but we would notice taking longer: that is the bus filling, rather than what a growing
    /// picture pops up costs.
    private const double QueuedFactor = 1.6;

    /// <summary>
    /// Kept in send order; because acknowledgements arrive in that same order, Acked may discard
    /// every frame ahead of the one acknowledged.
    /// </summary>
    private readonly Queue<(uint Seq, int Bytes, long Sent, bool Behind)> _frames = new();
    /// <summary>
    /// Sum of Bytes over the frames still queued.
    /// </summary>
    private int _unacked;
    private long _sentAt;
    private long _lastTook;
    private long _nextTry;
    private Sample? _alone;
    private Sample? _behind;
    private bool _hold;

    public void Sent(uint seq, int bytes, bool behind, long now)
    {
        lock (_frames)
        {
            _frames.Enqueue((seq, bytes, now, behind));
            _unacked += bytes;
            _sentAt = now;
            // A big frame whose behind flag matches the current hold state pushes the next change
            // TryMs away; sent at 1,000 ms, it keeps Hold from reporting behind before 5,000 ms.
            if (behind == _hold && bytes >= BigFrame)
            {
                _nextTry = now + TryMs;
            }
        }
    }

    /// <summary>
    /// When the frame this answer is for was sent, or null if there was no such frame — an
    /// answer for nothing, counted once already.
    /// </summary>
    public long? Acked(uint seq, long now)
    {
        lock (_frames)
        {
            // Frames ahead of the acknowledged one leave with it and release their bytes; if the
            // sequence is not queued at all, the whole queue empties and null is returned.
            while (_frames.TryDequeue(out var frame))
            {
                _unacked -= frame.Bytes;
                if (frame.Seq != seq)
                {
                    continue;
                }

                _lastTook = now - frame.Sent;
                if (frame.Bytes >= BigFrame)
                {
                    if (frame.Behind) _behind = new Sample(_lastTook, frame.Bytes);
                    else _alone = new Sample(_lastTook, frame.Bytes);

                    // How the viewer compares with how it did doing the same with something as
                    // big, when the gap can't be explained away by the sizes being different.
                    if (_alone is { } alone
                        && _behind is { } queued
                        && Math.Max(alone.Bytes, queued.Bytes) * 2 <= Math.Min(alone.Bytes, queued.Bytes) * 3
                    )
                    {
                        // Samples compare only when sizes differ by at most 1.5 times: 100 KB
                        // alone and 140 KB behind qualify (280 ≤ 300), 100 and 160 KB do not. Hold
                        // turns on when the behind frame took at least 1.6 times as long, e.g. 80
                        // ms against 50.
                        _hold = queued.Took >= alone.Took * QueuedFactor;
                    }
                }

                return frame.Sent;
            }

            return null;
        }
    }

    public long? OldestUnacked
    {
        get
        {
            lock (_frames) return _frames.TryPeek(out var oldest) ? oldest.Sent : null;
        }
    }

    /// <summary>
    /// True when the hold state changed: the viewer has fallen behind, or has caught up.
    /// </summary>
    public bool Hold(long now)
    {
        lock (_frames)
        {
            if (_unacked < BigFrame || _lastTook < SlowAckMs)
            {
                return false; // nothing to drop yet, or the viewer is keeping up
            }

            // When not holding, behind needs only the TryMs window to have passed. When holding,
            // it stays true while the last send is no older than a quarter of the alone sample's
            // time; with no alone sample the comparison with null is false, so holding continues.
            bool behind =
                now >= _nextTry
                && (
                    !_hold
                    // Still holding while frames went out more recently than a quarter of what
                    // catching up took before.
                    || !(now - _sentAt > _alone?.Took / 4)
                );
            return _hold != behind;
        }
    }

    private readonly record struct Sample(long Took, int Bytes);
}
