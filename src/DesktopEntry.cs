/*
 * Reads and edits the keys of a freedesktop .desktop entry's [Desktop Entry] group as plain text.
 * Keys walks the lines and yields each key with its line index. Get takes the last value from
 * those keys, and Set rewrites or inserts lines by their indexes. IsOff, SwitchOn, WithProgram and
 * Program build on Get and Set to read and change autostart and the Exec command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace QuaraTra;

/// <summary>
/// What reading and changing a .desktop entry's [Desktop Entry] group needs.
/// Kept apart so the tests are this, not a desktop.
/// </summary>
internal static class DesktopEntry
{
    /// <summary>
    /// Compared against a whole trimmed line, so a header with anything else on it is a different
    /// group.
    /// </summary>
    private const string MainGroup = "[Desktop Entry]";

    /// <summary>
    /// A key's value from an entry's main group: the last definition when it's
    /// defined twice. A key outside that group isn't recognised.
    /// </summary>
    public static string? Get(string text, string key)
    {
        string? value = null;
        foreach (var (_, name, v) in Keys(text.Split('\n')))
        {
            // Later matches overwrite earlier ones, so with Hidden=true followed by Hidden=false
            // the result is "false".
            if (name == key) { value = v; }
        }
        return value;
    }

    /// <summary>
    /// Whether the entry stops auto-starting: Hidden, where Settings turns it, or
    /// X-GNOME-Autostart-enabled turning itself off, where GNOME's Startup
    /// Applications toggle does.
    /// </summary>
    public static bool IsOff(string text, bool autostart) =>
        IsTrue(Get(text, "Hidden")) || (autostart && IsFalse(Get(text, "X-GNOME-Autostart-enabled")));

    /// <summary>
    /// What Settings writes going back on: Hidden cleared and X-GNOME-Autostart-enabled
    /// restored, each one this entry actually has (a key it doesn't have isn't
    /// invented, and one already true stays as it is).
    /// </summary>
    public static string SwitchOn(string text)
    {
        // Only keys that Get finds are changed, so Set always replaces a line here and never adds
        // one.
        if (IsTrue(Get(text, "Hidden"))) { text = Set(text, "Hidden", "false"); }
        if (IsFalse(Get(text, "X-GNOME-Autostart-enabled"))) { text = Set(text, "X-GNOME-Autostart-enabled", "true"); }
        return text;
    }

    /// <summary>
    /// The entry with its Exec pointing at <paramref name="program"/>, unchanged when
    /// it already points there.
    /// </summary>
    public static string WithProgram(string text, string program, string? args)
    {
        var current = Get(text, "Exec");
        // Example: Exec=/usr/bin/fu --tray with program /usr/bin/fu is left as it is, while
        // /usr/bin/fubar doesn't match because of the space. The comparison uses the raw Exec
        // text, before the unescaping Program does.
        if (current is not null && (current == program || current.StartsWith(program + " ", StringComparison.Ordinal))) { return text; }
        return Set(text, "Exec", args is not null ? program + " " + args : program);
    }

    /// <summary>
    /// The program an entry's Exec begins with, the way Exec's own escaping reads
    /// it; null when the entry has no Exec.
    /// </summary>
    public static string? Program(string text)
    {
        var exec = Get(text, "Exec");
        if (exec is null) { return null; }
        var unescaped = new StringBuilder();
        for (var i = 0; i < exec.Length; i++)
        {
            // A backslash as the last character is kept as it is.
            if (exec[i] != '\\' || i + 1 == exec.Length) { unescaped.Append(exec[i]); continue; }
            // Exec's backslash escapes: \s, \n, \t, \r, and any other character for itself.
            var c = exec[++i];
            unescaped.Append(c switch
            {
                's' => ' ',
                'n' => '\n',
                't' => '\t',
                'r' => '\r',
                _ => c,
            });
        }
        // Exec's double quotes: a field quoted to hold a space or ", with \" \` \$ \\ escaped inside.
        var program = new StringBuilder();
        var j = 0;
        // Example: "/opt/my app/fu" --tray gives /opt/my app/fu. A quote that is never closed
        // takes the rest of the line.
        if (unescaped.Length > 0 && unescaped[0] == '"')
        {
            j = 1;
            while (j < unescaped.Length && unescaped[j] != '"')
            {
                // Inside quotes, a backslash makes the next character literal, so \" doesn't end
                // the field.
                if (unescaped[j] == '\\' && j + 1 < unescaped.Length) { j++; }
                program.Append(unescaped[j]);
                j++;
            }
        }
        else
        {
            while (j < unescaped.Length && unescaped[j] != ' ') { program.Append(unescaped[j]); j++; }
        }
        // %% is Exec's escaped percent sign. An empty first field, as when Exec starts with a
        // space, gives null.
        return program.Length > 0 ? program.ToString().Replace("%%", "%") : null;
    }

    /// <summary>
    /// The entry with a key's value set: every definition of it in the main group,
    /// else added after the main group's last line. A [Desktop Entry] group it
    /// doesn't have is added first, at the start. The file's own line endings are
    /// kept, a \r each, on the new lines too.
    /// </summary>
    public static string Set(string text, string key, string value)
    {
        var all = text.Split('\n').ToList();
        // Splitting on \n leaves each \r at the end of its line. Any CRLF in the file makes the
        // new lines end in \r too.
        var eol = text.Contains("\r\n") ? "\r" : "";
        var replaced = false;
        var last = -1;
        foreach (var (index, name, _) in Keys(all))
        {
            if (name != key) { continue; }
            // Every definition in the main group gets the new value, and each line keeps its own
            // \r.
            all[index] = key + "=" + value + (all[index].EndsWith('\r') ? "\r" : "");
            replaced = true;
        }
        if (replaced) { return string.Join('\n', all); }
        var inGroup = false;
        for (var i = 0; i < all.Count; i++)
        {
            var line = all[i].Trim();
            if (line.StartsWith('[')) { inGroup = line == MainGroup; }
            // The header and comment lines count here, so an empty group gets the key right after
            // its header, and trailing blank lines are skipped.
            if (inGroup && line.Length > 0) { last = i; }
        }
        if (last < 0)
        {
            // No main group at all: it's put at the start.
            all.InsertRange(0, [MainGroup + eol, key + "=" + value + eol]);
            return string.Join('\n', all);
        }
        // Example: in "[Desktop Entry]\r\nName=A", last is the final line, so it becomes
        // "Name=A\r" and the new key follows without \r, keeping the file without a final newline.
        // A file ending in \n has a blank last element, so the insert branch is taken.
        if (last == all.Count - 1) { all[last] += eol; all.Add(key + "=" + value); }
        else { all.Insert(last + 1, key + "=" + value + eol); }
        return string.Join('\n', all);
    }

    /// <summary>
    /// Each key=value a main [Desktop Entry] group holds, with the line it's on.
    /// Keys under any other group or before any header are left out; blank lines
    /// and comments are skipped.
    /// </summary>
    private static IEnumerable<(int Line, string Key, string Value)> Keys(IReadOnlyList<string> lines)
    {
        var inGroup = false;
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i].Trim();
            if (line.Length == 0 || line[0] == '#') { continue; }
            if (line[0] == '[') { inGroup = line == MainGroup; continue; }
            var split = line.IndexOf('=');
            // A line without '=' or starting with '=' is ignored. The key and value are trimmed on
            // either side of the '='.
            if (inGroup && split > 0) { yield return (i, line[..split].TrimEnd(), line[(split + 1)..].TrimStart()); }
        }
    }

    /// <summary>
    /// Only these exact spellings count, so "True" or "yes" read as neither true nor false.
    /// </summary>
    private static bool IsTrue(string? value) => value is "true" or "1";
    private static bool IsFalse(string? value) => value is "false" or "0";
}
