/*
 * Gives the wait before each restart: 1, 2, 4, 8, 16 and 32 seconds, then 60 seconds on every
 * later call. The wait goes back to one second after a run of five minutes or more, or after
 * Reset.
 */
namespace QuaraTra;

/// <summary>How long a supervisor waits before starting whatever it runs again.</summary>
/// <remarks>
/// Doubling up to a minute: when the child will not run at all, hammering it is neither useful nor kind to the machine.
/// A child that ran for five minutes or more starts again after one second, rather than carrying the last failure's wait.
/// </remarks>
internal sealed class RestartBackoff
{
    int _seconds = 1;

    public TimeSpan Next(TimeSpan uptime)
    {
        if (uptime >= TimeSpan.FromMinutes(5))
            _seconds = 1;
        var wait = TimeSpan.FromSeconds(_seconds);
        _seconds = Math.Min(_seconds * 2, 60);
        return wait;
    }

    public void Reset() => _seconds = 1;
}
