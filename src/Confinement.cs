/*
 * Keeps file access below a root folder by testing the names the system resolved, not the names as
 * given. MakeFolders creates a path one part at a time and refuses any part that is or becomes a
 * link. After a file is opened, Inside and StillInside get the name its handle resolved to from
 * RealPath and test it against the root's real name with Within. RealPath asks Windows for a
 * handle's final name, reads /proc/self/fd on Linux and Android, uses proc_pidfdinfo on macOS, and
 * uses realpath for a path elsewhere. A name that cannot be had is null, and the checks then
 * answer true.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace QuaraTra;

/// <summary>
/// Keeps a path that is meant to stay below a folder from reaching somewhere else. Every claim
/// of "nothing outside this path" stops being true if some folder on the way to it is a link to
/// somewhere else, so the folders are made and checked one by one and the files that were opened
/// are checked by the name the system resolved them to.
/// </summary>
static class Confinement {
    /// <summary>What we refuse: a folder on the way that is a link to somewhere else.</summary>
    public const string Linked = "A folder on the way to it is a link to somewhere else.";

    /// <summary>
    /// Within and StillInside compare names with this. It ignores case on Windows and macOS and is
    /// exact elsewhere, so on Linux "/Data/x" is not below "/data".
    /// </summary>
    static readonly StringComparison Comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;

    /// <summary>Opens a file or a folder, for asking the system what it resolved it to.</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share,
        nint security, uint disposition, uint flags, nint template);

    /// <summary>Name of the file the open handle is, with every way resolved.</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle file, [Out] char[] path, uint length, uint flags);

    /// <summary>Name of the file a path determines, with every way resolved.</summary>
    [DllImport("libc", SetLastError = true)]
    private static extern nint realpath([MarshalAs(UnmanagedType.LPUTF8Str)]string path, nint resolved);

    /// <summary>Releases the buffer realpath allocates when given none of its own.</summary>
    [DllImport("libc")] private static extern void free(nint p);

    /// <summary>Information on a descriptor, among it the name of the file it is.</summary>
    [DllImport("libc", SetLastError = true)]
    private static unsafe extern int proc_pidfdinfo(int pid, int fd, int flavor, byte* buffer, int size);

    /// <summary>Whether the path is a symbolic link rather than what it spells.</summary>
    public static bool IsLink(string path) => new FileInfo(path).LinkTarget != null;

    /// <summary>
    /// Creates the parts of a path below a root one by one, refusing one that is there but is a
    /// link, and one that turns out to be a link once it was created. Creating through the whole
    /// path would resolve every link of it before anything could refuse one.
    /// </summary>
    public static void MakeFolders(string root, ReadOnlySpan<string> parts) {
        // The path grows by one part per turn, so each part is checked on its own before anything
        // below it is created through it.
        var path = root;
        foreach (var part in parts) {
            path = Path.Combine(path, part);
            // This check comes before Directory.Exists, which follows a link to a folder and would
            // report it as a folder to go on through.
            if (IsLink(path)) throw new IOException(Linked);
            if (Directory.Exists(path)) continue;

            Directory.CreateDirectory(path);
            // Something else may have put a link there meanwhile: then the folder on the way is
            // not the one we made.
            if (IsLink(path)) throw new IOException(Linked);
        }
    }

    /// <summary>Whether a real path is below a folder that is one. Below, not the folder itself nor another one the name merely starts with.</summary>
    public static bool Within(string real, string realRoot) {
        // The root gets exactly one separator at its end. With root "/data", below is "/data/":
        // "/data/x" is inside, "/database" fails the prefix, and "/data/" itself fails the length
        // test.
        var below = Path.TrimEndingDirectorySeparator(realRoot);
        if (!Path.EndsInDirectorySeparator(below)) below += Path.DirectorySeparatorChar;
        return real.Length > below.Length && real.StartsWith(below, Comparison);
    }

    /// <summary>Whether a file an open resolved to is one we expected to be below there; true where its name cannot be had.</summary>
    public static bool Inside(SafeFileHandle file, string realRoot) {
        if (realRoot == null) return true;
        var real = RealPath(file);
        return real == null || Within(real, realRoot);
    }

    /// <summary>
    /// Whether the file an open resolved to is below there, and the folder it resolved to is still
    /// the one the temporary name it was opened by is in. True where the names cannot be had.
    /// </summary>
    public static bool StillInside(SafeFileHandle file, string temp, string realRoot) {
        if (realRoot == null) return true;

        var onFile = RealPath(file);
        if (onFile == null) return true;
        if (!Within(onFile, realRoot)) return false;

        // The temporary name's folder is resolved again now, and it must be the folder the opened
        // file resolved into. A folder on that path that now resolves elsewhere gives another name
        // and fails. A trailing separator is trimmed so that the two forms compare.
        var inside = RealPath(Path.GetDirectoryName(temp));
        return inside == null || string.Equals(
            Path.TrimEndingDirectorySeparator(inside), Path.GetDirectoryName(onFile), Comparison);
    }

    /// <summary>
    /// Name of the file a path determines, with every way in it resolved. Null if it cannot be had,
    /// which the checks treat as "don't know", not as a way out.
    /// </summary>
    public static string RealPath(string folder) {
        try {
            // On Windows the name is read from a handle opened on the path. The handle is closed
            // when this block ends, after FinalPath has read from it.
            if (OperatingSystem.IsWindows()) {
                // Backup semantics, so that a folder can be opened as well.
                using var h = CreateFileW(folder, 0x80, 7, 0, 3, 0x02000000, 0);
                return h.IsInvalid ? null : FinalPath(h);
            }
            // Given no buffer, realpath allocates one, which goes back through free once the name
            // is copied out. Zero means the path could not be resolved.
            var p = realpath(folder, 0);
            if (p == 0) return null;
            try { return Marshal.PtrToStringUTF8(p); } finally { free(p); }
        } catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException
                                         or IOException) {
            // A missing native library or entry point, or an IOException, gives the same null as a
            // failed resolution.
            return null;
        }
    }

    /// <summary>Name of the file a descriptor is, with every way in it resolved; null if it cannot be had.</summary>
    public static unsafe string RealPath(SafeFileHandle file) {
        var taken = false;
        try {
            // The reference keeps the handle from being closed, and its number from going to
            // another file, while the raw descriptor is in use. It is released in finally only if
            // it was taken.
            file.DangerousAddRef(ref taken);
            if (OperatingSystem.IsWindows()) return FinalPath(file);
            var fd = (int)(long)file.DangerousGetHandle();
            if (OperatingSystem.IsLinux() || OperatingSystem.IsAndroid())
                return new FileInfo($"/proc/self/fd/{fd}").LinkTarget;
            if (OperatingSystem.IsMacOS()) {
                // PROC_PIDFDVNODEPATHINFO: the name follows the information on the descriptor
                // and its vnode, and runs up to the first zero.
                const int VnodeInfoPath = 176, PathLength = 1024, Info = 2;
                var buffer = new byte[VnodeInfoPath + PathLength];
                fixed (byte* p = buffer) {
                    // The call must fill the whole buffer; a shorter answer or a failure gives
                    // null.
                    if (proc_pidfdinfo(Environment.ProcessId, fd, Info, p, buffer.Length) < buffer.Length) return null;
                    var end = Array.IndexOf(buffer, (byte)0, VnodeInfoPath);
                    // IndexOf returns -1 where no zero follows, and a zero right at the offset
                    // means an empty name; both give null.
                    return end <= VnodeInfoPath ? null
                        : System.Text.Encoding.UTF8.GetString(buffer, VnodeInfoPath, end - VnodeInfoPath);
                }
            }
            return null;
        } catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException
                                         or IOException or UnauthorizedAccessException) {
            return null;
        } finally {
            if (taken) file.DangerousRelease();
        }
    }

    /// <summary>Name of the file the handle is, with every way in it resolved.</summary>
    static string FinalPath(SafeFileHandle h) {
        // A buffer of 512 characters is tried first. If a name needs 700, got is 700, the buffer
        // becomes 701 and the second call fits.
        var buffer = new char[512];
        for (var attempt = 0; attempt < 3; attempt++) {
            var got = GetFinalPathNameByHandleW(h, buffer, (uint)buffer.Length, 0);
            if (got == 0) return null;
            // When the buffer is too small, got is the length it needs.
            if (got < buffer.Length) return new string(buffer, 0, (int)got);
            buffer = new char[got + 1];
        }
        return null;
    }
}
