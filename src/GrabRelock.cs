/*
 * Decides when a held keyboard grab is taken again. It is never retaken while the screen is known
 * to be locked, and after sleep only where another process of the same user holds a delay
 * inhibitor on sleep. An unknown lock state, null, does not stop it.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuaraTra;

/// <summary>
/// When a keyboard grab is to be taken again, and whether the desktop locks itself when the
/// machine goes to sleep, told by the sleep inhibitors logind reports.
/// </summary>
static class GrabRelock {
    /// <summary>Whether a held grab is taken again: not while the screen is known to be locked, and after sleep only where the desktop locks on it.</summary>
    public static bool LockAgain(bool sleep, bool grabHeld, bool desktopLocksOnSleep, bool? locked)
        => grabHeld && locked != true && (!sleep || desktopLocksOnSleep);

    /// <summary>
    /// What is split on colons and matched by whole kind, so a list such as "shutdown:sleep" counts
    /// as sleep.
    /// </summary>
    internal sealed record Inhibitor(string What, string Who, string Why, string Mode, uint Uid, uint Pid);

    /// <summary>Whether the desktop locks on sleep: another process of the user holds a delaying inhibitor on sleep.</summary>
    public static bool DesktopLocksOnSleep(IEnumerable<Inhibitor> inhibitors, uint uid, uint pid)
        => inhibitors.Any(i => i.Mode == "delay" && i.Uid == uid && i.Pid != pid
            && i.What.Split(':').Contains("sleep"));
}
