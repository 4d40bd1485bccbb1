/*
 * Keeps the machine from suspending because it is idle, by running systemd-inhibit in block mode
 * around cat. TryStart checks that both programs exist, then runs Hold on the thread pool and
 * returns at once. Hold asks for a sleep-and-idle lock first and falls back to an idle-only lock.
 * The running process is published in _process under the same lock that guards the disposed flag.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace QuaraTra.Linux;

/// <summary>
/// Holds off the suspend triggered by idleness, for as long as the session runs.
/// </summary>
/// <remarks>
/// systemd-inhibit holds the lock while the command it runs is alive; that command
/// is cat, which runs for as long as its stdin stays open: EOF on it is the signal to let go.
/// </remarks>
internal sealed partial class SystemdInhibit : IDisposable
{
    private readonly string _why;
    private readonly object _gate = new();
    private Process? _process;
    private bool _disposed;

    private SystemdInhibit(string why) => _why = why;

    /// <summary>Null when systemd-inhibit or cat can't be found.</summary>
    public static IDisposable? TryStart(string why)
    {
        if (SystemProgram.Find("systemd-inhibit") == null || SystemProgram.Find("cat") == null)
        {
            Log.Write("systemd-inhibit is not installed: the computer may sleep by itself while it is viewed");
            return null;
        }

        var it = new SystemdInhibit(why);
        // Hold can block for up to 2 × 2000 ms waiting on exits, so it runs off the caller's
        // thread.
        _ = Task.Run(() =>
        {
            try { it.Hold(); }
            catch (InvalidOperationException) { }
        });
        return it;
    }

    private void Hold()
    {
        // Tried in order: the first one that stays running is the one held.
        foreach (string what in new[] { "sleep:idle", "idle" })
        {
            var p = Start(what);
            if (p == null) return;
            // A process still running after 2 s is taken as holding the lock. It stays alive with
            // its stdin open, kept in _process.
            if (!p.WaitForExit(2000))
            {
                Log.Write($"Keeping the computer from {(what == "idle" ? "idling" : "sleeping")} while it is viewed (systemd-inhibit, {what})");
                return;
            }
            // An exit within 2 s means logind refused this kind of lock. The slot is cleared
            // before the next attempt, unless disposal has happened, in which case nothing more is
            // started.
            lock (_gate)
            {
                if (_disposed) return;
                _process = null;
            }
            Log.Write($"systemd-inhibit --what={what} ended with code {p.ExitCode}");
            p.Dispose();
        }
        Log.Write("logind refused to keep the computer awake: it may sleep by itself while it is viewed");
    }

    private Process? Start(string what)
    {
        var si = new ProcessStartInfo(SystemProgram.Find("systemd-inhibit")!)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,  // EOF here is what lets it go
            RedirectStandardOutput = true,
            RedirectStandardError = true,  // its errors are logged
        };
        // ArgumentList passes each entry as one argument, so a reason containing spaces needs no
        // quoting.
        foreach (var a in new[] { "--what=" + what, "--who=QuaraTra", "--why=" + _why,
            "--mode=block", SystemProgram.Find("cat")! })
            si.ArgumentList.Add(a);
        // The disposed check and the publishing of _process share the lock, so no process is
        // started after disposal has been recorded.
        lock (_gate)
        {
            if (_disposed) return null;
            try
            {
                var p = Process.Start(si);
                if (p == null) return null;
                p.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) Log.Write("systemd-inhibit: " + e.Data); };
                // Output is drained and ignored. Both streams are read asynchronously so neither
                // pipe fills up.
                p.OutputDataReceived += (_, _) => { };
                p.BeginErrorReadLine();
                p.BeginOutputReadLine();
                return _process = p;
            }
            catch (Exception ex)
            {
                Log.Write("systemd-inhibit could not be started: " + ex.Message);
                return null;
            }
        }
    }

    /// <summary>Closes cat's stdin, so cat ends and systemd-inhibit lets go of the lock.</summary>
    public void Dispose()
    {
        Process? p;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            p = _process;
            _process = null;
        }
        if (p == null) return;
        try { p.StandardInput.Close(); p.WaitForExit(2000); }
        catch (Exception) { /* already gone */ }
        p.Dispose();
    }
}
