/*
 * Builds string keys that say whether a clipboard copy was already sent, so the same content is
 * not sent twice. Of picks a key by kind: text keys hold the text itself, and picture keys hold a
 * SHA-256 of the PNG bytes. Files hashes the names, lengths and bytes of whole file and folder
 * trees within fixed caps. CopiedFiles builds a cheaper key from the paths plus names, sizes and
 * write times. The prefixes "T:", "I:", "F:" and "P:" keep keys of different kinds from ever being
 * equal; null means no key, so the copy is not baselined.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace QuaraTra;

/// what to remember as "already sent" for a copy
internal static class ClipboardKey {
    /// <summary>
    /// Files stops at 10,000 files or 100 MiB in total, and CopiedFiles stops at 10,000 entries;
    /// pictures over 100 MiB get no key.
    /// </summary>
    private const int capFiles = 10_000;
    private const long capBytes = 100L * 1024 * 1024;
    private const int maxEntries = 10_000;
    private const long maxPictureBytes = 100L * 1024 * 1024;

    public static string Text(string text) {
        return "T:" + text;
    }

    public static string Picture(ReadOnlySpan<byte> data) {
        return "I:" + Convert.ToHexString(SHA256.HashData(data));
    }

    /// none when one item can't be read anymore: nothing is sent twice under a guess
    public static string Files(IReadOnlyList<string> paths) {
        try {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

            var files = 0;
            long bytes = 0;
            // One 64 KiB buffer is reused for every file read in this call.
            var buffer = new byte[64 * 1024];

            // Each piece ends with a NUL, so "ab"+"c" and "a"+"bc" hash differently.
            void Add(string what) {
                hash.AppendData(Encoding.UTF8.GetBytes(what + "\0"));
            }

            bool AddFile(string path, string name) {
                // A buffer size of 1 turns off FileStream's own buffering, since reads already go
                // through the 64 KiB buffer.
                using var stream = new FileStream(
                    path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan);

                // past the caps: not sent, so no key either
                if (++files > capFiles || (bytes += stream.Length) > capBytes) {
                    // Both counters grow before the check, so the first file that goes over a cap
                    // ends the whole key: with two 60 MiB files, the second makes bytes 120 MiB,
                    // which is over 100 MiB, and Files returns null.
                    return false;
                }

                // Names are relative to the copied item's own name and carry "f" or "d", so the
                // same tree copied from another place gives the same key.
                Add("f" + name);
                // The length goes in before the bytes, which marks where one file's content ends
                // and the next name begins.
                Add(stream.Length.ToString(CultureInfo.InvariantCulture));

                int read;
                while ((read = stream.Read(buffer)) > 0) {
                    hash.AppendData(buffer, 0, read);
                }
                return true;
            }

            bool AddFolder(string path, string name) {
                Add("d" + name);

                // Sorting by ordinal name makes the key independent of the order in which the file
                // system lists entries.
                foreach (var entry in new DirectoryInfo(path).EnumerateFileSystemInfos()
                        .OrderBy(static t => t.Name, StringComparer.Ordinal)) {
                    // links are left out, so a folder holding a loop still gets a key
                    if (entry.LinkTarget is not null) {
                        continue;
                    }
                    // A false from any nested file or folder goes all the way up and makes Files
                    // return null.
                    if (!(entry is DirectoryInfo
                        ? AddFolder(entry.FullName, name + "/" + entry.Name)
                        : AddFile(entry.FullName, name + "/" + entry.Name))) {
                        return false;
                    }
                }
                return true;
            }

            foreach (var path in paths) {
                // Trimming the separator first makes "docs/" give "docs" rather than an empty
                // name.
                var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
                if (!(Directory.Exists(path) ? AddFolder(path, name) : AddFile(path, name))) {
                    return null; // too many or too large to send: leave the clipboard be
                }
            }
            return "F:" + Convert.ToHexString(hash.GetHashAndReset());
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException) {
            return null; // deleted or unreadable: copied again only
        }
    }

    /// the paths without what is in them: copying again builds a folder for the new send
    public static string CopiedFiles(IReadOnlyList<string> paths) {
        static bool Unreadable(Exception ex) {
            return ex is IOException or UnauthorizedAccessException or ArgumentException
                or NotSupportedException;
        }
        // The key starts with the paths themselves, joined by newlines; the hash of their contents
        // is appended only if hashing succeeds.
        var key = new StringBuilder("P:").AppendJoin('\n', paths);

        try {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var entries = 0;

            void Add(string name, FileSystemInfo i) {
                // Folders hash a length of -1, and every entry hashes its UTC write time, so a
                // touched file changes the key without being read.
                hash.AppendData(Encoding.UTF8.GetBytes(
                    $"{name}\0{(i as FileInfo)?.Length ?? -1}\0{i.LastWriteTimeUtc.Ticks}\0"));
            }

            bool AddFolder(DirectoryInfo folder) {
                List<FileSystemInfo> found;
                try {
                    found = folder.EnumerateFileSystemInfos()
                        .OrderBy(static by => by.Name, StringComparer.Ordinal).ToList();
                } catch (Exception ex) when (Unreadable(ex)) {
                    hash.AppendData("\0closed\0"u8); // this folder only: the rest is still sent
                    return true;
                }
                foreach (var entry in found) {
                    // The count runs across all the paths together; going over it stops further
                    // hashing, but the key is still finished with what was hashed so far.
                    if (++entries > maxEntries) {
                        return false;
                    }
                    Add(entry.Name, entry);
                    // Linked folders are listed but not entered, so a loop can't recurse forever.
                    if (entry is DirectoryInfo sub && entry.LinkTarget is null && !AddFolder(sub)) {
                        return false;
                    }
                }
                return true;
            }

            foreach (var path in paths) {
                try {
                    var item = Directory.Exists(path)
                        ? (FileSystemInfo)new DirectoryInfo(path)
                        : new FileInfo(path);
                    var name = item.Name;

                    // A linked top item is hashed as its final target but keeps the link's own
                    // name.
                    if (item is { Exists: true, LinkTarget: not null }) {
                        item = item.ResolveLinkTarget(true) ?? item;
                    }
                    if (!item.Exists) {
                        hash.AppendData("\0gone\0"u8);
                        continue;
                    }
                    Add(name, item);
                    if (item is DirectoryInfo d && !AddFolder(d)) {
                        break;
                    }
                } catch (Exception ex) when (Unreadable(ex)) {
                    hash.AppendData("\0closed\0"u8); // one item at a time, a folder whole
                }
            }
            key.Append('\n').Append(Convert.ToHexString(hash.GetHashAndReset()));
        } catch (Exception ex) when (Unreadable(ex)) {
            // nothing baselined, so a swap away and back still sends
        }
        return key.ToString();
    }

    /// hashes the copy as it is now, so it is not sent over and over
    public static string Of(ClipboardContent content) {
        // Any other kind, such as a picture that is too large, gets no key.
        switch (content) {
            case ClipboardText text:
                return Text(text.Text);
            case ClipboardFiles files:
                return Files(files.Paths);
            case ClipboardImage image:
                // the handlers' cap; larger: quit reading rather than size it by memory
                try {
                    using var stream = new FileStream(
                        image.PngPath, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete);
                    // Same "I:" form as Picture, so equal PNG bytes give equal keys whichever way
                    // they were hashed.
                    return stream.Length > maxPictureBytes
                        ? null
                        : "I:" + Convert.ToHexString(SHA256.HashData(stream));
                } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                    or ArgumentException or NotSupportedException) {
                    return null;
                }
            default:
                return null;
        }
    }
}
