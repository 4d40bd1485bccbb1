/*
 * Tells whether a file that reports no length can still be sent, by opening it without waiting and
 * trying a seek. A native library that cannot be loaded answers yes.
 */
using System;
using System.Runtime.InteropServices;

namespace QuaraTra;

/// <summary>
/// Whether a file can be read as one: a file that reports no length may be a pipe, a socket or a
/// device node, which a send cannot take.
/// </summary>
static class UnixFiles {
    const int ENXIO = 6;

    [DllImport("libc", SetLastError = true)]
    private static extern int open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern long lseek(int fd, long offset, int whence);

    [DllImport("libc")]
    private static extern int close(int fd);

    /// <summary>
    /// Whether a file is one a send can take. One with a length is; one without is opened without
    /// waiting and must allow seeking. Where the question cannot be asked, the answer is yes.
    /// </summary>
    public static bool IsSendable(string path, long length) {
        if (OperatingSystem.IsWindows() || length > 0) return true;
        try {
            // Read only and O_NONBLOCK, so that a pipe without a writer does not hold us.
            var fd = open(path, OperatingSystem.IsMacOS() ? 4 : 2048);
            // ENXIO from this open, as a socket file gives, means no. Any other failure to open
            // answers yes.
            if (fd < 0) return Marshal.GetLastPInvokeError() != ENXIO;
            try {
                // SEEK_CUR: a pipe or a socket refuses it.
                return lseek(fd, 0, 1) >= 0;
            } finally {
                // The descriptor is closed on every way out of the try.
                close(fd);
            }
        } catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) {
            return true;
        }
    }
}
