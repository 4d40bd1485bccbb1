/*
 * Works out where the pointer is and where it is drawn, and tells when a watched process has
 * ended. PointerPosition reads the hotspot and the PNG size from a pointer shape to get the screen
 * rectangle the pointer covers, turns screen points into picture pixels, and places the shape on
 * the shown picture scaled with it. ProcessWatch joins a process number and its start time into a
 * string, and later reopens the process by number and compares the start time before giving back a
 * handle to wait on.
 */
using System;
using System.Buffers.Binary;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace QuaraTra;

/// <summary>The mouse pointer's place on the screen and its place in the picture, which can be smaller than what is
/// shared.</summary>
internal static class PointerPosition
{
    /// <summary>
    /// The answer OnPicture gives for a point outside the shared area.
    /// </summary>
    public static readonly Point Off = new(-1, -1);

    /// <summary>Where the pointer sits on the screen. A shape that gives no size gets <paramref name="unknown"/> pixels all around.</summary>
    public static Rectangle Around(Point at, byte[]? shape, int unknown, int margin)
    {
        if (shape is not null && shape.Length == 0) return Rectangle.Empty;       // Hidden: there is nothing to draw.

        var fallback = new Rectangle(at.X - unknown, at.Y - unknown, 2 * unknown, 2 * unknown);
        // The shape is two 16-bit hotspot values followed by a PNG, so the signature's P, N and G
        // sit at bytes 5 to 7 and the header width and height at bytes 20 and 24, big-endian as
        // PNG stores them; 28 bytes are the least that hold both.
        if (shape is null || shape.Length < 28 || shape[5] != 'P' || shape[6] != 'N' || shape[7] != 'G')
            return fallback;                                                       // Not a PNG: no size, no hotspot.

        var hotX = BitConverter.ToInt16(shape, 0);
        var hotY = BitConverter.ToInt16(shape, 2);
        var width = BinaryPrimitives.ReadInt32BigEndian(shape.AsSpan(20));
        var height = BinaryPrimitives.ReadInt32BigEndian(shape.AsSpan(24));
        if (width <= 0 || height <= 0 || width > 1024 || height > 1024)
            return fallback;                                                       // An implausible size.

        // Pointer at (100, 100), hotspot (5, 5), a 32×32 shape and margin 2 give (93, 93, 36, 36).
        return new Rectangle(at.X - hotX - margin, at.Y - hotY - margin, width + 2 * margin, height + 2 * margin);
    }

    /// <summary>Where a screen point is in the picture's pixels; a point outside the shared area answers off.</summary>
    public static Point OnPicture(Point screen, Rectangle area, int width, int height)
    {
        // An area of zero width or height contains no point, so the divisions never divide by
        // zero; the products go through long to stay clear of int overflow. Area (1920, 0, 1920,
        // 1080) and a 960×540 picture put screen (2880, 540) at (480, 270).
        if (!area.Contains(screen) || width <= 0 || height <= 0) return Off;
        return new((int)((long)(screen.X - area.X) * width / area.Width),
                   (int)((long)(screen.Y - area.Y) * height / area.Height));
    }

    /// <summary>Where the pointer's top-left goes on the shown picture, and its size there. The position scales with
    /// the picture; the shape shrinks with it, down to a quarter, but never grows, and its hotspot shrinks alike, so
    /// the pointer stays where it points.</summary>
    public static (double X, double Y, double W, double H) Place(Point at, Point hotspot, int width, int height,
                                                                 double left, double top, double shownWidth, int pictureWidth)
    {
        // Both axes use the horizontal scale. A 1920-pixel picture shown 960 wide gives scale and
        // shrink 0.5, so a 32×32 pointer at (100, 50) with hotspot (10, 10) lands at left + 45,
        // top + 20 and is 16×16; shown 3840 wide, shrink stays 1.
        var scale = pictureWidth > 0 ? shownWidth / pictureWidth : 1;
        var shrink = Math.Clamp(scale, 0.25, 1);
        return (left + at.X * scale - hotspot.X * shrink, top + at.Y * scale - hotspot.Y * shrink,
                width * shrink, height * shrink);
    }
}

/// <summary>Tells whether a process is still the one that was watched. Windows reuses a dead process's number, and an
/// answer about the new one must not look like news about the old one.</summary>
internal static class ProcessWatch
{
    /// <summary>The process: its number and the moment it started.</summary>
    public static string Identity()
        => $"{Environment.ProcessId}.{Created(GetCurrentProcess())}";

    /// <summary>Something that signals when that process ends. A process that is gone, or whose number now belongs
    /// to another, gives a handle that is already signalled. Null when it cannot be told.</summary>
    public static System.Threading.WaitHandle? Open(string identity)
    {
        var parts = identity.Split('.');
        // The identity must be a number and a start time joined by one dot, as Identity writes it;
        // anything else gives null.
        if (parts.Length != 2 || !int.TryParse(parts[0], out var id) || !long.TryParse(parts[1], out var started)) return null;

        var handle = OpenProcess(SYNCHRONIZE | PROCESS_QUERY_LIMITED_INFORMATION, false, id);
        // Any failure other than no such process, such as refused access, answers null, since the
        // process cannot be told apart.
        if (handle.IsInvalid)
        {
            var error = Marshal.GetLastWin32Error();
            handle.Dispose();
            return error == ERROR_INVALID_PARAMETER                                // That process is no more.
                ? new System.Threading.ManualResetEvent(true)
                : null;
        }

        try
        {
            // The same number with another start time is another process. On a match Ended takes
            // the handle, and disposing Ended closes it.
            if (Created(handle.DangerousGetHandle()) == started)
                return new Ended(handle);                                          // Still the same process.
        }
        catch (Win32Exception) { handle.Dispose(); return null; }

        handle.Dispose();
        return new System.Threading.ManualResetEvent(true);                        // That number is another one.
    }

    /// <summary>Signals when its process ends.</summary>
    private sealed class Ended : System.Threading.WaitHandle
    {
        /// <summary>
        /// A process handle is signalled when the process exits, so waiting on this waits for the
        /// end.
        /// </summary>
        public Ended(SafeWaitHandle process) { SafeWaitHandle = process; }
    }

    private const uint SYNCHRONIZE = 0x0010_0000;                                  // You may wait on that process.
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;                 // You may ask when it started.
    private const int ERROR_INVALID_PARAMETER = 87;                                // No such process.

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeWaitHandle OpenProcess(uint access, bool inherit, int processId);

    /// <summary>
    /// A pseudo-handle to the calling process that needs no closing; Identity reads its own start
    /// time through it.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(IntPtr process, out long created, out long exited, out long kernel, out long user);

    /// <summary>When the process started.</summary>
    private static long Created(IntPtr process)
        => GetProcessTimes(process, out var created, out _, out _, out _) ? created : throw new Win32Exception();
}
