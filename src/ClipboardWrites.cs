/*
 * Hands copies that arrive from other computers to the clipboard one at a time on the window
 * thread, keeping only the newest. Add puts each copy into a single waiting slot and posts Next
 * through the writer, and _posted keeps it to one outstanding post. Next takes the slot and
 * prepares the copy either inline or on the thread pool. Write then puts it on the clipboard, or
 * puts it back when another program has the clipboard open. A copy that's given up on goes to
 * ClipboardFolders.Ended as not written.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuaraTra;

/// <summary>
/// Everything that makes sure only the last copy from another computer on the
/// window thread gets onto the clipboard, without blocking it.
/// Its own file since the tests are a fake writer, not Windows.
/// </summary>
internal sealed class ClipboardWrites<T>
    where T : class
{
    /// <summary>
    /// How often a copy that can't be put on the clipboard now (another program
    /// has it open) is tried again.
    /// </summary>
    public const int BusyRetries = 5;
    /// <summary>
    /// Order is the _added count taken at Add and Stamp is the hub's generation then. Sequence is
    /// recorded only when a busy write is put back, and Tries counts those put-backs.
    /// </summary>
    private sealed record Waiting(ClipboardContent Content, object Origin, long Order, long Stamp, uint? Sequence = null, int Tries = 0);
    private readonly IClipboardWriter<T> _writer;
    private Waiting? _waiting;
    /// <summary>
    /// Counts every Add. A waiting copy whose Order no longer equals it has been overtaken, which
    /// is what Stale checks first.
    /// </summary>
    private long _added;
    // true while a copy is being prepared off the window thread.
    private bool _preparing;
    private readonly object _adding = new();
    /// <summary>
    /// Holds 1 while a post of Next is outstanding, so a burst of Adds leads to one post rather
    /// than one each.
    /// </summary>
    private int _posted;
    public ClipboardWrites(IClipboardWriter<T> writer)
    {
        _writer = writer;
    }

    /// <summary>
    /// Called from whatever thread a copy from another computer arrived on.
    /// </summary>
    public void Add(ClipboardContent content, object? origin)
    {
        // Counting the copy and putting it at the front of the queue are one step,
        // so the one waiting is always the newest.
        Waiting copy;
        Waiting? replaced;
        lock (_adding)
        {
            // Example: with _added at 7, this copy gets Order 8. A later Add makes _added 9, so
            // Stale sees this one as overtaken even if it has already been taken out of the slot.
            copy = new Waiting(content, origin, Interlocked.Increment(ref _added), ClipboardHub.Generation);
            replaced = Interlocked.Exchange(ref _waiting, copy);
        }
        if (replaced is not null)
        {
            // This takes the place of one that hadn't been taken off the window
            // thread yet: that one is concluded here.
            Dropped(replaced);
        }
        // A replaced copy means the slot was already being served. An inline copy still goes on to
        // post, since Next doesn't hold an inline copy back behind a preparation in progress.
        if (replaced is not null && !_writer.Inline(content)) { return; } // Next is already waiting for it
        // Exchange returns the old flag, so only the caller that turned 0 into 1 posts.
        if (Interlocked.Exchange(ref _posted, 1) != 0) { return; }
        try
        {
            _writer.Post(Next);
        }
        catch (Exception e)
        {
            Volatile.Write(ref _posted, 0);
            if (e is not InvalidOperationException) { throw; }
            // The window thread isn't running any more, so nothing would take this
            // off the queue. Take it back, but only if it's still the one there:
            // something newer may have taken its place, and that one has to stay.
            if (Interlocked.CompareExchange(ref _waiting, null, copy) == copy)
            {
                Dropped(copy);
            }
        }
    }

    /// <summary>
    /// What's here for one that wasn't put on the clipboard: what its paths were
    /// opened for is no longer needed.
    /// </summary>
    private static void Dropped(Waiting copy)
    {
        ClipboardFolders.Ended(copy.Content, false);
    }

    /// <summary>
    /// Whether a copy that's been waiting to be written shouldn't be any more: a
    /// newer one is waiting behind it, the user is copying more on this machine
    /// since then, or sharing is off.
    /// </summary>
    private bool Stale(Waiting copy)
    {
        return Volatile.Read(in _added) != copy.Order
            || ClipboardHub.Generation != copy.Stamp
            || !_writer.Sharing;
    }

    /// <summary>
    /// Runs through the writer's Post. It takes the waiting copy, drops it when it's overtaken, and
    /// writes it either here or after preparing it on the thread pool.
    /// </summary>
    public void Next()
    {
        // Read the queue only after what has just posted it has been taken away: a
        // copy can be added from another computer between this answer and then, and
        // it must be the one that's read by the next post rather than taken here.
        Volatile.Write(ref _posted, 0);
        var copy = Interlocked.Exchange(ref _waiting, null);
        if (copy is null) { return; }
        bool inline = _writer.Inline(copy.Content);
        if (_preparing && !inline)
        {
            // A copy is still being prepared: put this one back for when that's
            // done. If a newer one has come in meanwhile, this one is dropped.
            if (Interlocked.CompareExchange(ref _waiting, copy, null) is not null) { Dropped(copy); }
            return;
        }
        // One that's been put back after the clipboard was busy is given up on when
        // the clipboard has changed since: a copy made here meanwhile needs nothing more.
        if ((copy.Sequence is uint sequence && _writer.Sequence != sequence) || Stale(copy))
        {
            // Sequence is set only on a copy put back after Busy, so a different clipboard
            // sequence means the clipboard changed after that failed try.
            Dropped(copy);
            return;
        }
        if (inline)
        {
            // Prepared and written here, all on this thread.
            Write(copy, Prepare(copy));
            return;
        }
        // Anything else is prepared off the window thread, so it isn't kept waiting.
        _preparing = true;
        Task.Run(() => Prepare(copy)).ContinueWith(t =>
        {
            // Prepare catches its own exceptions and returns null, so Result doesn't throw for a
            // failed preparation, and Write drops a null.
            var prepared = t.Result;
            try
            {
                _writer.Post(() =>
                {
                    _preparing = false;
                    // A copy that came in during preparation was put back by Next rather than
                    // written, and nothing else posts for it, so Next is called here. When Write
                    // returns true, the copy was put back after Busy and left to RetryLater.
                    if (!Write(copy, prepared) && Volatile.Read(in _waiting) is not null) { Next(); }
                });
            }
            catch (InvalidOperationException)
            {
                // The window thread is gone: free what was prepared, since nothing else will.
                if (prepared is not null) { _writer.Free(prepared); }
                Dropped(copy);
            }
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Prepares a copy for writing; null when that fails.
    /// </summary>
    private T? Prepare(Waiting copy)
    {
        try
        {
            return _writer.Prepare(copy.Content, () => Stale(copy));
        }
        catch (Exception e)
        {
            Log.Write($"Clipboard write failed: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Puts what's been prepared on the clipboard, and says what happened: a write
    /// that found another program with the clipboard open is put back, at the front
    /// and to be tried again, and whether that's been done is what the caller goes
    /// on from.
    /// </summary>
    private bool Write(Waiting copy, T? prepared)
    {
        // Checked again because preparation on the thread pool takes time, and a newer copy or a
        // local copy may have come in meanwhile.
        if (prepared is not null && Stale(copy))
        {
            // Something newer has come since it was prepared: the next copy writes instead.
            _writer.Free(prepared);
            prepared = null;
        }
        if (prepared is null) { Dropped(copy); return false; }
        var result = _writer.Write(prepared, copy.Content, copy.Origin);
        // Any result other than Busy concludes the copy, passing on whether it reached the
        // clipboard.
        if (result != ClipboardWrite.Busy)
        {
            ClipboardFolders.Ended(copy.Content, result == ClipboardWrite.Written);
            return false;
        }
        // Example: the first write has Tries 0 and the put-backs give 1 to 5. A copy with Tries 5
        // that finds the clipboard busy again isn't put back, so a copy gets at most six writes.
        if (copy.Tries < BusyRetries)
        {
            // Back at the front to be tried again, unless a newer copy is already waiting.
            var then = copy with { Sequence = _writer.Sequence, Tries = copy.Tries + 1 };
            // Fills only an empty slot. If a newer copy is already waiting, this one falls through
            // to Dropped without the log, since it still had tries left.
            if (Interlocked.CompareExchange(ref _waiting, then, null) is null)
            {
                _writer.RetryLater();
                return true;
            }
        }
        if (copy.Tries >= BusyRetries)
        {
            Log.Write("A copy from another computer could not be put on the clipboard: another program kept it open");
        }
        Dropped(copy);
        return false;
    }
}
