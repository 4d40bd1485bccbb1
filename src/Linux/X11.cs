/*
 * The libX11 calls shared by the pieces that open their own connection to an X display. OpenDisplay
 * throws instead of returning null, and HungUp looks at the socket without Xlib, whose default
 * handler ends the process on a connection the server dropped.
 */
using System;
using System.Runtime.InteropServices;

namespace QuaraTra.Linux;

internal static unsafe class X11
{
    private const string LibX11 = "libX11.so.6";

    [DllImport(LibX11)] private static extern IntPtr XOpenDisplay(string? name);
    [DllImport(LibX11)] private static extern int XCloseDisplay(IntPtr display);
    [DllImport(LibX11)] private static extern int XConnectionNumber(IntPtr display);
    [DllImport(LibX11)] public static extern int XPending(IntPtr display);
    [DllImport(LibX11)] public static extern int XNextEvent(IntPtr display, void* ev);
    [DllImport(LibX11)] public static extern int XFlush(IntPtr display);
    [DllImport(LibX11)] public static extern int XQueryExtension(IntPtr display, string name, int* opcode, int* firstEvent, int* firstError);

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd { public int Fd; public short Events; public short Revents; }
    [DllImport("libc", SetLastError = true)] private static extern int poll(PollFd* fds, nuint count, int timeout);
    [DllImport("libc", SetLastError = true)] private static extern nint recv(int fd, byte* buf, nuint len, int flags);

    /// <summary>Throws InvalidOperationException when the display can't be opened.</summary>
    public static IntPtr OpenDisplay(string? name)
    {
        IntPtr d;
        try { d = XOpenDisplay(name); }
        catch (DllNotFoundException) { throw new InvalidOperationException("libX11.so.6 is not installed"); }
        return d != IntPtr.Zero ? d : throw new InvalidOperationException($"The X display {name} can't be opened");
    }

    public static void CloseDisplay(IntPtr display) => XCloseDisplay(display);

    /// <summary>Reads and drops whatever the server sent that nobody waits for.</summary>
    public static void DiscardEvents(IntPtr display)
    {
        byte* ev = stackalloc byte[192]; // sizeof(XEvent)
        while (XPending(display) > 0) XNextEvent(display, ev);
    }

    /// <summary>Whether the server closed the connection: the socket hangs up or reads end of file.</summary>
    public static bool HungUp(IntPtr display)
    {
        const short PollIn = 1, PollErr = 8, PollHup = 16, PollNval = 32;
        var p = new PollFd { Fd = XConnectionNumber(display), Events = PollIn };
        if (poll(&p, 1, 0) <= 0) return false;
        if ((p.Revents & (PollErr | PollHup | PollNval)) != 0) return true;
        byte b;
        return (p.Revents & PollIn) != 0 && recv(p.Fd, &b, 1, 0x2 | 0x40) == 0; // MSG_PEEK | MSG_DONTWAIT
    }
}
