/*
 * Checks that a host with a signed-in viewer keeps the X screen saver from coming on, and that it
 * comes on once the viewer leaves. The display's own saver settings are read first. In finally
 * they are restored and the saver is reset, so other tests on the shared display keep their old
 * timeout.
 */
using System.Runtime.InteropServices;
using QuaraTra.Linux;
using Xunit;

namespace QuaraTra.Tests;

public class KeepAwakeTests
{
    [DllImport("libX11.so.6")] static extern int XSetScreenSaver(nint display, int timeout, int interval, int blanking, int exposures);
    [DllImport("libX11.so.6")] static extern int XGetScreenSaver(nint display, out int timeout, out int interval, out int blanking, out int exposures);
    [DllImport("libX11.so.6")] static extern nint XDefaultRootWindow(nint display);
    [DllImport("libX11.so.6")] static extern int XResetScreenSaver(nint display);
    [DllImport("libXss.so.1")] static extern int XScreenSaverQueryInfo(nint display, nint drawable, out Info info);

    // XScreenSaverInfo; State 1 is ScreenSaverOn.
    struct Info { public nint Window; public int State, Kind; public nuint TilOrSince, Idle, EventMask; }

    /// <summary>
    /// Asks the screen saver extension about the root window and returns its State field.
    /// </summary>
    static int State(nint d)
    {
        XScreenSaverQueryInfo(d, XDefaultRootWindow(d), out var info);
        return info.State;
    }

    [Fact]
    public void TheScreenSaverWaitsWhileAViewerWatchesAndComesOnceTheyGo()
    {
        // A separate connection to the shared display, used only for saver queries and settings,
        // and closed in finally.
        var d = X11.OpenDisplay(XDisplay.Name);
        XGetScreenSaver(d, out var timeout, out var interval, out var blanking, out var exposures);
        try
        {
            // A one-second screen saver on the display that the host shares.
            XSetScreenSaver(d, 1, 0, blanking, exposures);
            using var server = SignInTests.Host("pw", platform: new LinuxPlatform(XDisplay.Name));
            using (var viewer = Viewer.SignIn(server.Port, "pw"))
            {
                // Waiting for a frame makes sure sharing has begun before the saver is watched.
                Assert.NotNull(viewer.Wait(Msg.Frame));
                // Xvfb turns its saver on only once woken, so it is asked often.
                for (int i = 0; i < 12; i++, Thread.Sleep(250)) Assert.NotEqual(1, State(d));
            }
            // Another test's viewer may still hold it for a while.
            for (int i = 0; i < 150 && State(d) != 1; i++) Thread.Sleep(100);
            // After polling for up to about fifteen seconds, the saver must be on.
            Assert.Equal(1, State(d));
        }
        finally
        {
            XSetScreenSaver(d, timeout, interval, blanking, exposures);
            XResetScreenSaver(d);
            X11.CloseDisplay(d);
        }
    }
}
