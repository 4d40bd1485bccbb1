/*
 * Manages the local cache folders for clipboard copies. Root picks a per-platform cache root;
 * ForBatch makes a uniquely named folder for each incoming batch, and NewOutgoingImage names a PNG
 * for a picture copied here. Applied and Outgoing each keep only the two newest entries: adding a
 * third evicts the oldest, which is deleted after Gate is released. Ended decides whether a
 * finished batch is kept or removed.
 */
using System.Security.Cryptography;

namespace QuaraTra;

internal static partial class ClipboardFolders {
    /// copies made here last longer than the ones made there
    const string OutPrefix = "out-";

    /// <summary>
    /// Guards Applied, Outgoing and the check-then-create step in ForBatch.
    /// </summary>
    private static readonly object Gate = new();
    /// root: when it was last swept, so a host that runs for days gets another one
    private static readonly Dictionary<string, long> Cleaned = new(StringComparer.Ordinal);
    /// the batch on the clipboard plus the one before it
    private static readonly List<string> Applied = [];
    /// <summary>
    /// PNG paths from NewOutgoingImage, oldest first.
    /// </summary>
    private static readonly List<string> Outgoing = [];
    /// every settings window would otherwise run the whole sweep again
    internal static TimeSpan SweepEvery { get; set; } = TimeSpan.FromHours(1);

    /// <summary>
    /// Windows uses local app data, and macOS uses ~/Library/Caches. Elsewhere XDG_CACHE_HOME is
    /// used only when it is an absolute path, as the XDG rule says; otherwise ~/.cache is used.
    /// </summary>
    public static string Root() {
        if (OperatingSystem.IsWindows()) {
            return Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "QuaraTra", "Clipboard");
        }
        if (OperatingSystem.IsMacOS()) {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Caches", "QuaraTra", "Clipboard");
        }
        var cache = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
        if (string.IsNullOrEmpty(cache) || !Path.IsPathRooted(cache)) {
            cache = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache");
        }
        return Path.Combine(cache, "QuaraTra", "Clipboard");
    }

    /// a batch's own folder. Still can't be what another batch turns out to be.
    public static string ForBatch(string root, uint batch) {
        Prepare(root);

        // Names join the local time to the second, the batch as 8 hex digits (batch 26 gives
        // "0000001a") and 16 random lowercase hex characters. Nine names are tried; a ninth clash
        // throws.
        for (var tries = 0; ; tries++) {
            var folder = Path.Combine(root,
                $"{DateTime.Now:yyyyMMdd-HHmmss}-{batch:x8}-{RandomNumberGenerator.GetHexString(16, true)}");

            lock (Gate) {
                if (Directory.Exists(folder) || File.Exists(folder)) {
                    if (tries >= 8) {
                        throw new IOException("No new folder for the clipboard could be made.");
                    }
                    continue;
                }
                Directory.CreateDirectory(folder);
                return folder;
            }
        }
    }

    /// a picture copied here: needs its folder before anything is pasted
    public static string NewOutgoingImage(string root) {
        Prepare(root);

        // Only the path is made here; nothing is written to it.
        var path = Path.Combine(root,
            $"{OutPrefix}{DateTime.Now:yyyyMMdd-HHmmss}-{Random.Shared.Next():x8}.png");

        List<string> excess;
        lock (Gate) {
            Outgoing.Add(path);
            // With a third path added, the count is 3, the first path is cut from the list and
            // deleted, and the newest two stay.
            excess = Outgoing.Count > 2 ? Outgoing.GetRange(0, Outgoing.Count - 2) : [];
            Outgoing.RemoveRange(0, excess.Count);
        }
        foreach (var old in excess) {
            Delete(old);
        }
        return path;
    }

    /// <summary>
    /// Makes the root, readable by this user alone, and at most once per SweepEvery deletes what
    /// earlier runs left there: copies from elsewhere after a day, copies made here after a week.
    /// </summary>
    private static void Prepare(string root) {
        if (OperatingSystem.IsWindows()) {
            Directory.CreateDirectory(root);
        } else {
            Directory.CreateDirectory(root, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        List<string> old;
        lock (Gate) {
            var now = Environment.TickCount64;
            if (Cleaned.TryGetValue(root, out var last) && now - last < SweepEvery.TotalMilliseconds) {
                return;
            }
            Cleaned[root] = now;
            old = new DirectoryInfo(root).EnumerateFileSystemInfos()
                .Where(e => !Applied.Contains(e.FullName) && !Outgoing.Contains(e.FullName)
                    && DateTime.UtcNow - e.LastWriteTimeUtc > TimeSpan.FromDays(e.Name.StartsWith(OutPrefix) ? 7 : 1))
                .Select(e => e.FullName).ToList();
        }
        foreach (var path in old) {
            Delete(path);
        }
    }

    /// this batch's folder is in use: goes before the oldest one, if they came to two
    public static void Used(string folder) {
        foreach (var old in Keep(folder)) {
            Delete(old);
        }
    }

    /// the one that took the clipboard plus the one before it: a paste keeps its files
    private static List<string> Keep(string folder) {
        lock (Gate) {
            // Removing and then adding moves a reused folder to the end instead of listing it
            // twice.
            Applied.Remove(folder); // being used now: after the one before it, not before
            Applied.Add(folder);
            var excess = Applied.Count > 2 ? Applied.GetRange(0, Applied.Count - 2) : [];
            Applied.RemoveRange(0, excess.Count);
            return excess;
        }
    }

    /// a send ended: unsent copies off the disk, sent ones kept as the most recent
    public static void Ended(ClipboardContent content, bool written) {
        // A copy without a folder has nothing on disk to manage.
        if (content.Folder is not { } folder) {
            return;
        }
        // A written batch becomes the newest kept one and may evict the oldest; an unwritten one
        // has its own folder removed. Deletion runs on a background task.
        var old = written ? Keep(folder) : [folder];
        if (old.Count > 0) {
            _ = Task.Run(() => {
                foreach (var path in old) {
                    Delete(path);
                }
            });
        }
    }

    public static void Delete(string path) {
        try {
            // A folder that is itself a link is not deleted recursively, so the contents of its
            // target are never removed.
            if (Directory.Exists(path) && new DirectoryInfo(path).LinkTarget is null) {
                Directory.Delete(path, true);
            } else if (File.Exists(path)) {
                File.Delete(path);
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            // gone already by another hand: nothing to clean up
        }
    }
}
