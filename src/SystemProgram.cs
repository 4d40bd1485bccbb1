/*
 * Looks up a program by name in the directories listed in PATH, on systems other than Windows, and
 * remembers the answer for each name. Find passes a new name to Search along with PATH as it is at
 * that moment. Search walks the absolute entries in order and asks IsExecutableFile about each
 * candidate. IsExecutableFile follows symlinks to the final file and reads its Unix mode bits.
 */
using System.Collections.Concurrent;
using System.Security.Principal;
using System.Text.Json;

namespace QuaraTra;

/// <summary>
/// Finds programs on PATH, outside Windows.
/// </summary>
internal static class SystemProgram {
    /// <summary>
    /// Keyed by the name as given. A null answer is cached too, so a program installed after the
    /// first lookup, or a later change to PATH, is not seen for that name while the process runs.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Found = new();

    /// <summary>The program under that name, or null if there isn't one. The search is
    /// cached.</summary>
    public static string Find(string name)
        => Found.GetOrAdd(name, n => Search(n, Environment.GetEnvironmentVariable("PATH")));

    /// <summary>The first entry of path that is absolute and holds an executable regular
    /// file of that name. Empty and relative entries are skipped, and so are names with a
    /// slash, "." and "..". Always null on Windows.</summary>
    internal static string Search(string name, string path) {
        if (OperatingSystem.IsWindows() || string.IsNullOrEmpty(name) || name.Contains('/')
            || name is "." or "..") return null;
        // Entries are tried in PATH order, so with "/usr/local/bin:/usr/bin" a copy in
        // /usr/local/bin is returned before one in /usr/bin.
        foreach (var dir in (path ?? "").Split(Path.PathSeparator,
                     StringSplitOptions.RemoveEmptyEntries)) {
            if (!Path.IsPathFullyQualified(dir)) continue;
            var candidate = Path.Combine(dir, name);
            if (IsExecutableFile(candidate)) return candidate;
        }
        return null;
    }

    private static bool IsExecutableFile(string file) {
        try {
            if (!File.Exists(file)) return false;
            // A symlink is followed to the file it ends at, and that file's mode is checked.
            var target = File.ResolveLinkTarget(file, true) ?? new FileInfo(file);
            if (target is not FileInfo { Exists: true }) return false;   // not a file, or by then not one
            if (OperatingSystem.IsWindows()) return false;
            return (target.UnixFileMode & (UnixFileMode.OtherExecute | UnixFileMode.GroupExecute
                   | UnixFileMode.UserExecute)) != 0;   // any of the three
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }
}
