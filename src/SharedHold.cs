/*
 * Counts the viewers of one started resource. Use raises the count and, for the first viewer,
 * calls start. Each returned User calls End once, and End releases the resource when the count
 * falls to zero. Dispose releases it at once and turns later Use and End calls into no-ops.
 * Releases run outside the lock, so a slow Dispose of the resource does not block viewers who
 * arrive meanwhile.
 */
using System.Threading;

namespace QuaraTra;

/// <summary>
/// Something held once while anyone at all watches: the first viewer starts it, later ones
/// share it, and it is released when the last leaves. The count and the held value change
/// under one lock, and the start runs under it too, so viewers arriving together can't
/// start it twice.
/// </summary>
internal sealed class SharedHold : IDisposable {
    private Func<IDisposable> _start;
    private readonly object _gate = new();
    private int _users;
    private IDisposable _held;
    private bool _disposed;

    /// <summary>start makes what is held; when it fails, the failure is logged and nothing
    /// is held.</summary>
    public SharedHold(Func<IDisposable> start) => _start = start;

    /// <summary>One more viewer watching: the first one starts the hold. After Dispose nothing
    /// is started. The handle returned ends this viewer's share.</summary>
    public IDisposable Use() {
        lock (_gate) {
            // The count rises even when start throws, so the failed viewer still holds a share
            // that its End balances. With nothing held, later viewers don't retry the start until
            // every viewer has left.
            if (!_disposed && _users++ == 0) {
                try { _held = _start(); }
                catch (Exception e) { Log.Write("Could not start what is held while viewers watch: " + e.Message); }
            }
        }
        return new User(this);
    }

    private void End() {
        IDisposable old;
        lock (_gate) {
            if (_disposed || --_users > 0) return;
            old = _held;
            _held = null;
        }
        old?.Dispose();   // outside the lock
    }

    public void Dispose() {
        IDisposable old;
        lock (_gate) {
            if (_disposed) return;   // once
            _disposed = true;
            old = _held;
            _held = null;
        }
        old?.Dispose();
    }

    private sealed class User : IDisposable {
        private SharedHold _hold;
        private int _done;

        public User(SharedHold hold) => _hold = hold;

        /// <summary>Ends this viewer's share once, however often it is called.</summary>
        public void Dispose() {
            if (Interlocked.Exchange(ref _done, 1) == 0) _hold.End();
        }
    }
}
