/*
 * Tracks whether a viewer-driven unlock left the remote screen owing a relock, and uses a
 * generation counter to cancel relock attempts that have gone stale. Unlocked records the debt,
 * TakeLockAgain turns it into a Relock token stamped with the current generation, and TryLockAgain
 * carries that out only while the generation still matches. Unlocked, SharingStarts and
 * TakeLockAgain each bump the counter, so any of them outdates earlier tokens. The static helpers
 * judge from idle times whether input came from a person or from the injected Enter: with 1000 ms
 * idle, input is the person's if the Enter went out 3000 ms ago (1000 + 250 < 3000), but not if it
 * went out 1100 ms ago.
 */
namespace QuaraTra;

/// <summary>Unlocks the remote computer's sign-in screen for a viewer that was allowed to, by sending Enter, and locks it again afterwards unless a person has been using the computer in the meantime.</summary>
internal sealed class ViewerUnlock
{
    /// <summary>The waits between the attempts to send Enter to the locked computer.</summary>
    public static readonly System.TimeSpan[] RetryDelays =
    {
        System.TimeSpan.FromSeconds(2),
        System.TimeSpan.FromSeconds(5),
        System.TimeSpan.FromSeconds(15),
        System.TimeSpan.FromSeconds(30),
        System.TimeSpan.FromSeconds(60),
    };

    /// <summary>Input more recent than this means a person is at the remote computer.</summary>
    private const ulong PersonIdleMs = 5000;

    public enum Result { Refused, Pending, Unlocked }
    public enum Relocking { Locked, NotLocked, Dropped }

    /// <summary>
    /// Guards _owed and _generation, which are read and changed together from different callers.
    /// </summary>
    private readonly object _gate = new();
    private bool _owed;
    private int _generation;

    /// <summary>
    /// Unlocking needs all three: the setting on, the session being a viewer's, and the permission
    /// still held.
    /// </summary>
    public static bool ShouldUnlock(bool setting, bool forViewer, bool permissionKept) =>
        setting && forViewer && permissionKept;

    /// <summary>The message shown when the remote screen has locked: either connecting again unlocks it, or it has to be unlocked at the computer.</summary>
    public static string LockedMessage(bool setting, bool permissionKept) =>
        "The remote computer's screen was locked, which stopped screen sharing. " +
        (ShouldUnlock(setting, true, permissionKept) ? "Connect again to unlock it." : "Unlock it there, then connect again.");

    /// <summary>Unless the unlock was refused, the screen is owed a relock later. Returns whether the screen is unlocked.</summary>
    public bool Unlocked(Result result)
    {
        if (result != Result.Refused)
        {
            lock (_gate)
            {
                _owed = true;
                // Bumping the generation makes any Relock handed out before this unlock stale.
                _generation++;
            }
        }
        return result == Result.Unlocked;
    }

    /// <summary>Sharing is live again; a relock still in flight is dropped.</summary>
    public void SharingStarts()
    {
        lock (_gate) _generation++;
    }

    /// <summary>Whether recent input came from a person rather than from the Enter that was sent. Without the time since that Enter, recent input counts as the person's.</summary>
    public static bool StoppedByPerson(ulong? idleMs, long? sinceInjectedMs = null) =>
        idleMs is < PersonIdleMs &&
        (sinceInjectedMs is not { } sinceInjected || (long)(idleMs.Value + InjectedMarginMs) < sinceInjected);

    /// <summary>Hands out a relock when one is owed. If a person stopped it at the computer, nothing is owed any more.</summary>
    public Relock? TakeLockAgain(bool stoppedAtComputer = false)
    {
        lock (_gate)
        {
            // With nothing owed there is no token, and the generation is left as it is.
            if (!_owed) return null;
            _generation++; // a lock still in flight is dropped as well
            if (stoppedAtComputer)
            {
                _owed = false;
                return null;
            }
            // The token carries the generation just bumped, so it stays current only until the
            // next Unlocked, SharingStarts or TakeLockAgain.
            return new Relock(_generation);
        }
    }

    public readonly record struct Relock(int Generation);

    /// <summary>Locks the screen again, unless the relock is stale, the viewer is coming back, or the computer has been used, in which case nothing is owed any more.</summary>
    public Relocking TryLockAgain(Relock relock, Func<bool> viewerComing, Func<bool> usedAtComputer, Func<bool> lockAndConfirm)
    {
        // Only the staleness check runs under the gate; the three callbacks below run outside it,
        // so they can take their time or take other locks without holding up the other methods,
        // and a generation change in between is caught again by Settle.
        lock (_gate)
            if (!_owed || _generation != relock.Generation) return Relocking.Dropped;
        // A returning viewer drops this attempt but leaves the relock owed.
        if (viewerComing()) return Relocking.Dropped;
        if (usedAtComputer())
        {
            // Someone used the computer, so the debt is cleared instead of locking the screen on
            // them.
            Settle(relock);
            return Relocking.Dropped;
        }
        // A lock that fails or cannot be confirmed keeps the relock owed, so a later TakeLockAgain
        // can try again.
        if (!lockAndConfirm()) return Relocking.NotLocked;
        Settle(relock); // only the attempt that caused the lock may settle the point
        return Relocking.Locked;
    }

    /// <summary>Whether the computer was used after the screen was left alone, allowing a margin for the input that was sent.</summary>
    public static bool UsedSinceStopped(ulong? idleMs, long sinceStoppedMs) =>
        idleMs is { } idle && sinceStoppedMs > InjectedMarginMs && idle < (ulong)(sinceStoppedMs - InjectedMarginMs);

    /// <summary>The margin between sending input and it showing up as the computer's last input.</summary>
    private const long InjectedMarginMs = 250;

    private void Settle(Relock relock)
    {
        // Clears the debt only if no newer unlock or sharing start bumped the generation
        // meanwhile; otherwise that newer event still owes its own relock.
        lock (_gate) if (_generation == relock.Generation) _owed = false;
    }
}
