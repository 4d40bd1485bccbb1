/*
 * Keeps one owed release per kind and code, each carrying its own checks for whether it can be
 * reached, whether the key or button is still down, and how to send it. Retry works on a snapshot,
 * so those checks and sends run outside the lock. It drops an entry only if that entry is still
 * equal to the one it tried, so a newer refusal for the same key survives. When a retry interval
 * is given, a one-shot timer runs Retry and re-arms itself while anything is owed.
 */
namespace QuaraTra.Host;

// Key and button releases Windows refused while the desktop was locked. Left unsent they hold
// keys down or buttons pressed in the session, which is worse than a press going missing, so
// they are kept and retried until delivered (or given up on after an age). Each retry is handed
// to SharedPresses, which decides whether the release is still owed.
internal sealed class OwedReleases
{
    private sealed record Owed(long Since, Func<bool> Reachable, Func<bool> IsDown, Func<bool> Send);
    public const int GiveUpMs = 30 * 60 * 1000; // Windows said no for this long: give up
    private const int MaxOwed = 256;            // bounds a flood while the host is locked away

    /// <summary>
    /// A second refusal for the same key replaces the first and restarts its age.
    /// </summary>
    private readonly Dictionary<(int Kind, long Code), Owed> _owed = [];
    private readonly SharedPresses _held;
    private readonly int _retryMs;
    /// <summary>
    /// Created on the first Add and disposed once nothing is owed. With _retryMs 0 it is never
    /// created, and releases are retried only when Retry is called.
    /// </summary>
    private Timer? _timer;

    public OwedReleases(SharedPresses held, int retryMs = 0)
        { _held = held; _retryMs = retryMs; }

    public int Count { get { lock (_owed) return _owed.Count; } }

    public void Add(int kind, long code, long now, Func<bool> reachable, Func<bool> isDown, Func<bool> send)
    {
        lock (_owed)
        {
            // At the cap a new key is dropped, but a key already owed can still be refreshed.
            if (_owed.Count >= MaxOwed && !_owed.ContainsKey((kind, code))) return;
            _owed[(kind, code)] = new Owed(now, reachable, isDown, send);
            if (_retryMs > 0 && _timer == null)
                _timer = new Timer(_ => Tick(), null, _retryMs, Timeout.Infinite);
        }
    }

    public void Forget(int kind, long code) { lock (_owed) _owed.Remove((kind, code)); }

    // Tries every owed release again, giving up on those owed for too long.
    public void Retry(long now)
    {
        KeyValuePair<(int Kind, long Code), Owed>[] owed;
        lock (_owed) owed = [.. _owed];
        var abandoned = 0;
        foreach (var (key, release) in owed)
        {
            // Example: a release owed since tick 0 is given up at any now above 1,800,000.
            if (now - release.Since > GiveUpMs)
            {
                // Given up on: dropped without sending.
                abandoned++;
                Drop(key, release);
            }
            else if (release.Reachable())
            {
                // Stays true if SharedPresses does not run the callback, and the entry is then
                // dropped as no longer owed.
                var done = true;
                _held.Release(this, key.Kind, key.Code, () =>
                {
                    // If the entry was forgotten or replaced meanwhile, nothing is sent here, and
                    // Drop below leaves a replacement in place.
                    lock (_owed) if (!_owed.TryGetValue(key, out var current) || current != release) return;
                    // Done once the key or button is up or the send succeeds; a failed send keeps
                    // the release owed.
                    done = !release.IsDown() || release.Send();
                });
                if (done) Drop(key, release);
            }
        }
        if (abandoned > 0)
            Log.Write($"Gave up on {abandoned} key or button release(s) Windows would not take: still blocked after {GiveUpMs / 60000} minutes");
    }

    private void Drop((int, long) key, Owed release)
    {
        lock (_owed) if (_owed.TryGetValue(key, out var current) && current == release) _owed.Remove(key);
    }

    private void Tick()
    {
        try { Retry(Environment.TickCount64); }
        catch (Exception e) { Log.Write("Releasing a held key failed: " + e.Message); }
        lock (_owed)
        {
            // Re-armed while anything is owed; otherwise the timer is disposed, so the next Add
            // starts a fresh one.
            if (_owed.Count > 0) _timer?.Change(_retryMs, Timeout.Infinite);
            else { _timer?.Dispose(); _timer = null; }
        }
    }
}
