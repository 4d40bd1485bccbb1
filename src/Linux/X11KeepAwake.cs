/*
 * Stops an X display from blanking while it is viewed, using a connection of its own to the
 * display. The constructor connects, suspends the screen saver through the extension where it can,
 * and resets the idle timer. A timer then repeats the reset every 20 s, closing a connection the
 * server dropped and reopening it on the next tick. One lock serialises the constructor's connect,
 * each tick and disposal, so the handle is never used after it has been closed.
 */
using System;
using System.Runtime.InteropServices;

namespace QuaraTra.Linux;

/// <summary>
/// Keeps the X screen saver from blanking the screen while it is viewed: it is
/// suspended through the MIT-SCREEN-SAVER extension where possible, and reset periodically.
/// </summary>
internal sealed class X11KeepAwake : IDisposable
{
    private const string LibXss = "libXss.so.1";
    /// <summary>
    /// Also the timer's first delay, and quoted in seconds in the fallback log message.
    /// </summary>
    private const int ResetMs = 20_000;

    [DllImport(LibXss)]
    private static extern unsafe int XScreenSaverQueryVersion(IntPtr display, int* major, int* minor);

    [DllImport(LibXss)]
    private static extern void XScreenSaverSuspend(IntPtr display, int suspend);

    // XResetScreenSaver is in libX11 itself, not in libXss
    [DllImport("libX11.so.6")]
    private static extern int XResetScreenSaver(IntPtr display);

    private readonly string _display;
    private readonly System.Threading.Timer _timer;
    private readonly object _gate = new();
    private IntPtr _d;
    private bool _disposed;
    private bool _suspendLogged;

    public X11KeepAwake(string display)
    {
        _display = display;
        // The first connection passes true, so a display that can't be opened fails construction;
        // later reconnects from Tick swallow that failure instead.
        lock (_gate) Connect(true);
        _timer = new System.Threading.Timer(_ => Tick(), null, ResetMs, ResetMs);
    }

    private void Connect(bool throwIfNot)
    {
        try { _d = X11.OpenDisplay(_display); }
        catch (InvalidOperationException) when (!throwIfNot) { return; }

        Suspend();
        Reset();
    }

    private unsafe void Suspend()
    {
        int opcode, firstEvent, firstError;
        int major = 0, minor = 0;
        string? reason = null;
        try
        {
            // Suspend needs version 1.1 or later. A failed version query reports the 0.0 it
            // started with and falls back to resetting.
            if (X11.XQueryExtension(_d, "MIT-SCREEN-SAVER", &opcode, &firstEvent, &firstError) == 0)
                reason = "the X server has no MIT-SCREEN-SAVER";
            else if (XScreenSaverQueryVersion(_d, &major, &minor) == 0 || major < 1 || (major == 1 && minor < 1))
                reason = $"MIT-SCREEN-SAVER {major}.{minor} is too old";
            else
                XScreenSaverSuspend(_d, 1);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            reason = "libXss.so.1 is not installed";
        }

        // Suspend runs again on every reconnect, and the flag keeps this notice to one per
        // instance.
        if (reason != null && !_suspendLogged)
        {
            _suspendLogged = true;
            Log.Write($"The X screen saver can't be suspended while the screen is viewed ({reason}): resetting it every {ResetMs / 1000} s instead");
        }
    }

    /// <summary>Restarts the screen saver's idle timer.</summary>
    private void Reset()
    {
        XResetScreenSaver(_d);
        X11.XFlush(_d);
        X11.DiscardEvents(_d);
    }

    private void Tick()
    {
        lock (_gate)
        {
            if (_disposed) return;
            // A connection the X server dropped is reopened.
            if (_d != IntPtr.Zero && X11.HungUp(_d))
            {
                X11.CloseDisplay(_d);
                _d = IntPtr.Zero;
            }
            // A failed reconnect leaves _d at zero, so the next tick tries again. A successful one
            // has already reset inside Connect.
            if (_d == IntPtr.Zero) { Connect(false); return; }
            Reset();
        }
    }

    public void Dispose()
    {
        // The timer is disposed before the lock is taken. A tick that still runs afterwards sees
        // _disposed under the lock and returns.
        _timer.Dispose();
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            // CloseDisplay undoes the suspend: the extension keeps it per client.
            if (_d != IntPtr.Zero) X11.CloseDisplay(_d);
            _d = IntPtr.Zero;
        }
    }
}
