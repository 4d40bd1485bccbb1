namespace QuaraTra;

/// <summary>What to tell someone whose settings folder may belong to root, and the command that gives it back.</summary>
internal static class RootOwned
{
    /// <summary>The command that gives a directory back to a named user.</summary>
    public static string Fix(string folder, string user) => "sudo chown -R " + Quote(user) + ": " + Quote(folder);

    /// <summary>The settings are out of reach: QuaraTra goes on with temporary settings that are never written, and
    /// names the fix.</summary>
    public static string StandInSettings(string file, string folder, string user, string restart) =>
        $"QuaraTra can't use its settings file, {file}, so it runs on temporary settings: other computers can't connect, " +
        $"the password and remembered computers aren't used, and changes aren't saved. If it belongs to root (QuaraTra was " +
        $"run with sudo), give it back in a terminal: {Fix(folder, user)} Then {restart}.";

    /// <summary>The settings folder can't be used at all: QuaraTra stops rather than disguise the state it is in.</summary>
    public static string FolderUnusable(string folder, string user, string why) =>
        $"QuaraTra can't start: it may not use its settings folder, {folder} ({why.TrimEnd('.')}). If it belongs to root (QuaraTra was " +
        $"run with sudo), give it back in a terminal: {Fix(folder, user)} Then start QuaraTra again.";

    // A word of plain characters goes as it is; anything else goes in single quotes, each quote inside it written as '\''.
    internal static string Quote(string word) =>
        word.Length > 0 && word.All(c => char.IsAsciiLetterOrDigit(c) || "/._-+@".Contains(c))
            ? word
            : "'" + word.Replace("'", @"'\''") + "'";
}
