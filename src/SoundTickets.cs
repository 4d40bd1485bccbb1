/*
 * Issues random 32-byte tokens for a session and later maps a presented token back to that
 * session, under one lock. Issue keeps at most one token per session, matched by reference, and
 * prunes expired ones; Redeem removes the token it matches so a second redeem fails; Forget clears
 * a session's token when it ends.
 */
namespace QuaraTra;

/// <summary>One-time permissions for sound, each random and tied to the session that asked for it.
/// A permission expires after a while, is forgotten when its session ends, and can be redeemed at most once.</summary>
internal sealed class SoundTickets<TSession> where TSession : class
{
    /// <summary>How long a permission stays valid.</summary>
    private const long LifeMs = 120_000;

    private readonly object _lock = new();
    private readonly List<Entry> _live = new();

    /// <summary>Issues a fresh permission for the session, replacing its earlier one and dropping expired ones.</summary>
    public byte[] Issue(TSession session, long nowMs)
    {
        // Drawn outside the lock, since it touches none of the shared state.
        var ticket = System.Security.Cryptography.RandomNumberGenerator.GetBytes(SoundWire.TicketBytes);
        lock (_lock)
        {
            _live.RemoveAll(e => ReferenceEquals(e.Session, session) || nowMs - e.IssuedMs > LifeMs);
            _live.Add(new Entry(ticket, session, nowMs));
        }
        // The caller gets a copy, so changing it cannot alter the stored token.
        return (byte[])ticket.Clone();
    }

    /// <returns>The session whose permission this was, or null; the permission is used up.</returns>
    public TSession? Redeem(ReadOnlySpan<byte> ticket, long nowMs)
    {
        if (ticket.Length != SoundWire.TicketBytes) return null;
        lock (_lock)
        {
            Entry? match = null;
            foreach (var e in _live)
                if (System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(e.Ticket, ticket)) match = e;
            _live.RemoveAll(e => nowMs - e.IssuedMs > LifeMs);
            // An expired match was pruned just before, so Remove fails and null comes back: issued
            // at 0, a redeem at 120001 is refused while one at 120000 is accepted.
            if (match is null || !_live.Remove(match)) return null;
            return nowMs - match.IssuedMs <= LifeMs ? match.Session : null;
        }
    }

    /// <summary>Forgets the session's permission.</summary>
    public void Forget(TSession session)
    {
        lock (_lock) _live.RemoveAll(e => ReferenceEquals(e.Session, session));
    }

    private sealed record Entry(byte[] Ticket, TSession Session, long IssuedMs);
}
