/*
 * Removes the deletions of chosen paths from the list of file operations waiting for the next
 * restart, and leaves renames and other deletions in place. Without walks the list two entries at
 * a time. It strips each source path with Plain and compares it with the paths, ignoring case. It
 * builds a new array only when something was dropped, and null tells the caller the list is
 * unchanged.
 */
namespace QuaraTra;

/// <summary>
/// Edits the file operations Windows keeps for the next restart, in the form MoveFileEx
/// uses: pairs of paths, where an empty second path means a deletion, and paths may carry
/// the \??\ prefix of NT paths.
/// </summary>
internal static class PendingDeletes {
    /// <summary>What is left after removing the deletions of any of these paths, or null if
    /// nothing was removed; the paths removed are added to cancelled. A list with an odd
    /// number of entries can't be read as pairs: it gives null if none of its entries names
    /// one of the paths, and throws otherwise.</summary>
    public static string[] Without(IReadOnlyList<string> operations,
        IReadOnlyCollection<string> paths, List<string> cancelled) {
        if (operations.Count % 2 != 0) {   // one entry short of whole pairs
            if (!operations.Any(file => paths.Any(p => string.Equals(Plain(file), p,
                    StringComparison.OrdinalIgnoreCase)))) return null;
            throw new InvalidDataException("Windows has file operations waiting for the next restart that can't be read. Restart the computer, then try again.");
        }
        var keep = new List<string>(operations.Count);
        // For ["\??\C:\a.txt", "", "\??\C:\b", "C:\c"] with paths {"c:\A.TXT"}, the first pair is
        // a matching deletion: it is dropped and "C:\a.txt" goes into cancelled. The second pair
        // is a rename and is kept, so the result is ["\??\C:\b", "C:\c"].
        for (var i = 0; i < operations.Count; i += 2) {
            // An empty second half is a deletion: only deletions of these paths are dropped.
            if (operations[i + 1].Length == 0 && Match(operations[i])) {
                cancelled.Add(Plain(operations[i]));
                continue;
            }
            keep.Add(operations[i]);
            keep.Add(operations[i + 1]);
        }
        return keep.Count == operations.Count ? null : keep.ToArray();

        bool Match(string file) => paths.Any(p => string.Equals(Plain(file), p,
            StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The path without what comes up to and including the \??\ prefix of an NT
    /// path.</summary>
    private static string Plain(string file) {
        // Anything before the prefix goes with it, so "x\??\C:\a" becomes "C:\a". A path without
        // the prefix is compared unchanged.
        var at = file.IndexOf(@"\??\", StringComparison.Ordinal);
        return at < 0 ? file : file[(at + 4)..];
    }
}
