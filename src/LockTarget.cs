/*
 * Holds the decisions around locking a remote machine's screen, with every system query passed in
 * as a delegate or a record so these methods query nothing themselves. Choose picks the first live
 * session that serves the display. When none does, it settles on no lock if a graphical session is
 * known and on the screen saver if not. WaitUntilLocked then polls the lock hint and the screen
 * saver against a deadline, Result turns the asking and the watching into an Outcome, and Notice
 * words that Outcome for the remote side.
 */
using System.Globalization;

namespace QuaraTra;

/// <summary>
/// Decides which session to ask for a screen lock, whether the lock showed, and what to tell the person at the other end about it.
/// </summary>
internal static class LockTarget
{
  /// <summary>
  /// What asking for a screen lock came to.
  /// </summary>
  internal enum Outcome
  {
    Locked,
    NotLocked,
    /// <summary>Asked, but no lock screen was seen to come up.</summary>
    Unconfirmed,
  }

  /// <summary>
  /// What asking for a lock came to: not asked is not locked; asked and seen not to lock is unconfirmed; otherwise it is taken as locked.
  /// </summary>
  public static Outcome Result(bool asked, bool? seen)
  {
    if (!asked) return Outcome.NotLocked;
    // A null seen means the lock could not be watched, and that counts as Locked, not Unconfirmed.
    return seen == false ? Outcome.Unconfirmed : Outcome.Locked;
  }

  /// <summary>
  /// Whether a session shows as locked: its lock hint says yes, or it has no hint and its screen saver is active.
  /// </summary>
  public static bool ShowsLocked(string? lockedHint, bool? saverActive) =>
    lockedHint == "yes" || lockedHint is null && saverActive == true;

  /// <summary>
  /// Watches the session's lock hint and screen saver until they show it locked, or until the wait has run out.
  /// </summary>
  /// <param name="waitMs">How long to watch for it, in milliseconds.</param>
  /// <param name="now">The current time, in milliseconds.</param>
  /// <param name="pause">What to do between looks.</param>
  /// <param name="blanked">Set when a look found the screen saver active.</param>
  public static bool WaitUntilLocked(Func<string?> lockedHint, Func<bool?> saverActive, long waitMs, Func<long> now, Action pause, out bool blanked)
  {
    blanked = false;
    // The deadline is fixed once and only checked after a look, so a waitMs of 0 still gives
    // exactly one look before returning false.
    var deadline = now() + waitMs;
    while (true)
    {
      var hint = lockedHint();
      // A yes hint returns before the screen saver is queried, so blanked keeps what earlier looks
      // set.
      if (hint == "yes")
        return true;
      var saver = saverActive();
      // Past the yes check this is only true for a session with no hint and an active saver; a
      // hint of no with an active saver is not taken as locked but still sets blanked.
      if (ShowsLocked(hint, saver))
        return true;
      blanked |= saver == true;
      if (now() >= deadline)
        return false;
      pause();
    }
  }

  /// <summary>
  /// What the person at the other end is told when the machine did not lock; null when it did.
  /// </summary>
  public static string? Notice(Outcome outcome, string hostName) =>
    outcome switch
    {
      Outcome.Locked => null,
      Outcome.Unconfirmed => hostName + " was asked to lock, but no lock screen came up, so it may not be locked: it may have no screen locker running.",
      _ => hostName + " could not be locked from here.",
    };

  /// <summary>
  /// Which facility to ask for a lock: a session, the screen saver, or none.
  /// </summary>
  internal enum Way
  {
    Session,
    ScreenSaver,
    None,
  }

  internal readonly record struct Choice(Way Way, string? SessionId = null);

  /// <summary>
  /// The first session that is not closing and serves the display <paramref name="served"/>. When none does, a known graphical session means there is nothing to ask, and
  /// otherwise the screen saver is asked.
  /// </summary>
  public static Choice Choose(string? served, bool servedIsXwayland, string graphical, IEnumerable<Session> sessions)
  {
    // Sessions are tried in the order given, and the first match wins even where a later one would
    // also serve.
    foreach (var session in sessions)
    {
      if (session.State != "closing" && Serves(session, served, servedIsXwayland, graphical))
        return new Choice(Way.Session, session.Id);
    }
    // An empty graphical id means no graphical session is known, the only case that falls back to
    // the screen saver.
    return graphical.Length > 0 ? new Choice(Way.None) : new Choice(Way.ScreenSaver);
  }

  private static bool Serves(Session s, string? served, bool servedIsXwayland, string graphical) =>
    served switch
    {
      // No display named: only the graphical session serves it.
      null => s.Id.Length > 0 && s.Id == graphical,
      _ => s.Type switch
      {
        // On X11 the display numbers must match.
        "x11" => DisplayNumber(served) is { } number && DisplayNumber(s.Display) == number,
        // On Wayland, with the display served through Xwayland, the graphical session is the one.
        "wayland" when servedIsXwayland && s.Id.Length > 0 => s.Id == graphical,
        _ => false,
      },
    };

  /// <summary>The display number in a display name such as <c>:0</c> or <c>unix:1.0</c>, without the screen; null when it names none.</summary>
  internal static int? DisplayNumber(string? display)
  {
    if (string.IsNullOrEmpty(display))
      return null;
    var colon = display.LastIndexOf(':');
    // Only the bare :N and unix:N forms are read; localhost:0 gives null, and the last colon is
    // the one used.
    if (colon < 0 || display[..colon] is not ("" or "unix"))
      return null;
    var after = display[(colon + 1)..];
    var dot = after.IndexOf('.');
    if (dot >= 0) after = after[..dot];
    // NumberStyles.None refuses signs and spaces, so :1.0 gives 1 while a bare colon or :-1 gives
    // null.
    return int.TryParse(after, NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number : null;
  }

  /// <summary>
  /// Reads <c>key=value</c> lines: only the first equals sign divides an entry, and a repeated key keeps its last value.
  /// </summary>
  internal static Dictionary<string, string> Properties(string text)
  {
    var all = new Dictionary<string, string>(StringComparer.Ordinal);
    foreach (var line in text.Split('\n'))
    {
      var equals = line.IndexOf('=');
      // An equals sign at index 0 would leave an empty key, so such lines are skipped along with
      // lines that have none; a=b=c stores b=c under a.
      if (equals > 0)
        all[line[..equals]] = line[(equals + 1)..].TrimEnd('\r');
    }
    return all;
  }

  /// <summary>A session: its id, type, display and state.</summary>
  internal sealed record Session(string Id, string Type, string Display, string State);
}
