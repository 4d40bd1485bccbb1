/*
 * Keeps, per id, the time a wake-up is abandoned and whether it should end in a connection;
 * callers Start entries and then poll Check with the ids now online. Times are the caller's
 * milliseconds and the deadline is GiveUpAfter past the latest Start, so a Start at 1000 gives up
 * only once now passes 121000.
 */
namespace QuaraTra;

/// <summary>The computers whose wake-up was asked for, with when to stop waiting for them.</summary>
internal sealed class WakeList
{
    private readonly Dictionary<string, (long GiveUpAt, bool Connect)> _waking = new();

    public int Count => _waking.Count;

    public bool Contains(string id) => _waking.ContainsKey(id);

    /// <summary>Asking again restarts the stop time. A wake-up that was asked to connect stays the connecting kind.</summary>
    public void Start(string id, bool connect, long now)
    {
        if (_waking.TryGetValue(id, out var existing)) connect |= existing.Connect;
        _waking[id] = (now + (long)WakeOnLan.GiveUpAfter.TotalMilliseconds, connect);
    }

    public void Stop(string id) => _waking.Remove(id);

    /// <summary>Reports the first connecting computer that has come online; others that came online are dropped. Anything past its stop time gives up, and the connecting ones among them are reported. Returns whether any gave up.</summary>
    public bool Check(ICollection<string> online, long now, out string? arrived, out List<string> gaveUp)
    {
        arrived = null;
        gaveUp = new();
        var changed = false;
        // Iterates a copy so entries can be removed inside the loop.
        foreach (var (id, (giveUpAt, connect)) in _waking.ToList())
        {
            if (online.Contains(id))
            {
                // Once one connecting id has arrived, further online connecting ids stay listed
                // and can be reported by a later Check; non-connecting ones are simply removed.
                if (!connect || arrived is null)
                {
                    if (connect) arrived = id;
                    _waking.Remove(id);
                }
            }
            else if (now > giveUpAt)
            {
                if (connect) gaveUp.Add(id);
                _waking.Remove(id);
                // Only giving up sets the return value; removing arrived ids does not.
                changed = true;
            }
        }
        return changed;
    }
}
