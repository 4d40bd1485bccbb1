/*
 * Grants one holder at a time in arrival order. A caller that finds the lock free with nobody
 * queued takes it at once; otherwise it queues a node and waits on _sync until its node is first
 * and the lock is free. Exit clears the flag and wakes every waiter, but only the one at the front
 * proceeds.
 */
namespace QuaraTra.Host;

/// <summary>
/// A mutual exclusion that hands itself on in the order people asked for it.
///
/// Monitor.Enter wakes whichever blocked thread the scheduler feels like, so a writer someone is
/// waiting on can sit behind one that asked later for a while: for a consent prompt only --
/// somebody who already says yes can wait behind somebody for a second, somewhere that asks
/// what they’re allowed is not somewhere that's fine.
/// </summary>
internal sealed class FairLock
{
    private readonly LinkedList<object> _queue = new();
    private readonly object _sync = new();
    private bool _held;

    /// <summary>
    /// Waits its turn for at most <paramref name="timeoutMs"/>, which may be 0 — a writer that wants
    /// a refusal when there is no buffer to be had now, not one that waits on a bus it then has to
    /// wait out again — or infinite.
    /// </summary>
    public bool TryEnter(int timeoutMs)
    {
        lock (_sync)
        {
            if (!_held && _queue.Count == 0)
            {
                _held = true;
                return true;
            }
            if (timeoutMs == 0)
            {
                return false;
            }

            LinkedListNode<object> ours = _queue.AddLast(new object());
            // A negative timeout has no deadline, and Enter relies on this by passing -1.
            long deadline = timeoutMs < 0 ? long.MaxValue : Environment.TickCount64 + timeoutMs;
            while (_held || !ReferenceEquals(_queue.First, ours))
            {
                long left = deadline - Environment.TickCount64;
                if (left <= 0)
                {
                    // Leaving the queue may put another waiter at the front, so all are woken to
                    // check again.
                    _queue.Remove(ours);
                    Monitor.PulseAll(_sync);
                    return false;
                }
                // The remaining time is recomputed each pass, because wakes also come from other
                // waiters' pulses; each wait is capped at int.MaxValue ms.
                Monitor.Wait(_sync, (int)Math.Min(left, int.MaxValue));
            }

            _queue.RemoveFirst();
            _held = true;
            return true;
        }
    }

    public void Enter() => TryEnter(-1);

    public void Exit()
    {
        lock (_sync)
        {
            _held = false;
            Monitor.PulseAll(_sync);
        }
    }
}
