/*
 * Reads the program's version from assembly attributes once, when the type is first used, and
 * formats it for display; ParseVersion and Commit pull the number and the short commit hash back
 * out of such strings. The changelog runs through three steps. Changelog sorts the embedded
 * CHANGELOG.md lines into kinds. Inline splits the backtick, bold and italic markup of a line into
 * styled spans. ChangelogRtf builds one RTF document from the sorted lines, calling Inline on item
 * and text lines and RtfText on every piece of text, face names included.
 */
using System.Drawing;
using System.Reflection;

namespace QuaraTra;

/// <summary>The running program's name, version.</summary>
internal static class AppInfo
{
    /// <summary>
    /// Builds the display version from the informational version attribute, falling back to the
    /// assembly version's first three parts, and "?" when neither exists.
    /// </summary>
    private static string ReadVersion()
    {
        var asm = typeof(AppInfo).Assembly;
        // InformationalVersion is "A.B.C" or "A.B.C+commit"; without it the
        // assembly version's first three parts stand in.
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (string.IsNullOrEmpty(info)) return asm.GetName().Version?.ToString(3) ?? "?";
        var plus = info.IndexOf('+');
        if (plus < 0) return info;
        // Everything after the first '+' is treated as commit metadata, so "0.1.13+5e185f8abc"
        // becomes "0.1.13 (5e185f8)"; a suffix of seven characters or fewer is shown whole.
        var meta = info[(plus + 1)..];
        // A build with commit metadata shows it shortened, "0.1.13 (5e185f8)".
        return $"{info[..plus]} ({(meta.Length > 7 ? meta[..7] : meta)})";
    }

    /// <summary>Version for display with the file version's revision appended
    /// before any commit suffix ("0.2.3.31 (10324e4)"). Unchanged when the
    /// file version has no positive revision.</summary>
    internal static string WithBuild(string version, string? fileVersion)
    {
        // A three-part or unparsable file version has no positive revision (three parts give -1),
        // so the version comes back as passed in.
        if (!System.Version.TryParse(fileVersion, out var v) || v.Revision <= 0) return version;
        var sp = version.IndexOf(' ');
        return sp < 0 ? $"{version}.{v.Revision}" : $"{version[..sp]}.{v.Revision}{version[sp..]}";
    }

    /// <summary>The numeric version in a version string, ignoring any commit
    /// suffix; null when there is none.</summary>
    public static Version? ParseVersion(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Only the text before the first space or '+' is parsed, so "0.1.13+abc" and "0.1.13
        // (abc)" both yield 0.1.13.
        if (!System.Version.TryParse(text.Trim().Split(' ', '+')[0], out var v)) return null;
        // A two-part string leaves Build at -1; clamping it to 0 makes "1.2" and "1.2.0" produce
        // equal Version values.
        var build = Math.Max(0, v.Build);
        return v.Revision > 0 ? new Version(v.Major, v.Minor, build, v.Revision) : new Version(v.Major, v.Minor, build);
    }

    /// <summary>Short git hash inside a version string, "0.1.13 (5e185f8)".</summary>
    public static string? Commit(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        text = text.Trim();
        var plus = text.IndexOf('+');
        var paren = text.IndexOf(" (", StringComparison.Ordinal);
        // The '+' form wins when present; the parenthesised form counts only when the text also
        // ends with ')', otherwise there is no hash.
        var hex = plus >= 0 ? text[(plus + 1)..] : paren >= 0 && text.EndsWith(')') ? text[(paren + 2)..^1] : "";
        hex = hex.Trim();
        // Hashes longer than seven characters are cut to seven, and an empty one gives null.
        return hex.Length is > 0 and > 7 ? hex[..7] : hex.Length > 0 ? hex : null;
    }

    /// <summary>A changelog line's kind: version heading, section heading,
    /// bullet item, or plain text.</summary>
    public enum LineKind { Version, Heading, Item, Text }

    /// <summary>How a span of inline markup sets its text: bold for names and
    /// term entries, italic for asides, plain otherwise ("b **name** — desc").</summary>
    public enum Look { Plain, Italic, Bold }

    /// <summary>
    /// Returns the embedded changelog as a flat list of classified lines; a missing resource gives
    /// an empty list rather than an error.
    /// </summary>
    public static List<(LineKind kind, string text)> Changelog()
    {
        var lines = new List<(LineKind kind, string text)>();
        using var stream = typeof(AppInfo).Assembly.GetManifestResourceStream("CHANGELOG.md");
        if (stream is null) return lines;
        using var reader = new StreamReader(stream);
        for (string? line; (line = reader.ReadLine()) is not null;)
        {
            // Only "# " with a single hash is the title; "## " and "### " lines do not match this
            // prefix.
            if (line.StartsWith("# ", StringComparison.Ordinal)) continue; // the page title
            if (line.Trim().Length is 0) continue;
            if (line.StartsWith("### ", StringComparison.Ordinal)) lines.Add((LineKind.Heading, line[4..].Trim()));
            else if (line.StartsWith("## ", StringComparison.Ordinal)) lines.Add((LineKind.Version, $"Version {line[3..].Trim()}"));
            else if (line.StartsWith("- ", StringComparison.Ordinal)) lines.Add((LineKind.Item, line[2..].Trim()));
            else if (line.StartsWith(' ') && lines.Count > 0 && lines[^1].kind is LineKind.Item) lines[^1] = (LineKind.Item, lines[^1].text + " " + line.Trim());
            else lines.Add((LineKind.Text, line.Trim()));
        }
        return lines;
    }

    /// <summary>CHANGELOG.md's inline markup: `code` drops its backticks,
    /// **names** are bold, *asides* are italic.</summary>
    public static List<(string text, Look look)> Inline(string line)
    {
        var parts = new List<(string, Look)>();
        var plain = new System.Text.StringBuilder();
        // Flushes pending plain text as its own span before adding a styled one, keeping spans in
        // source order.
        void AddStyled(string text, Look look)
        {
            if (plain.Length > 0) { parts.Add((plain.ToString(), Look.Plain)); plain.Clear(); }
            parts.Add((text, look));
        }
        for (var i = 0; i < line.Length; i++)
        {
            // Backticks are dropped and the code text joins the plain run without its own span; an
            // empty pair "``" or an unclosed backtick is kept as literal text.
            if (line[i] is '`') { var e = line.IndexOf('`', i + 1); if (e > 0 && e > i + 1) { plain.Append(line, i + 1, e - i - 1); i = e; continue; } }
            // Bold needs a closing "**" with at least one character between; setting i to the
            // second closing '*' lets the loop's increment step past it.
            if (line[i] is '*' && i + 1 < line.Length && line[i + 1] is '*') { var e = line.IndexOf("**", i + 2, StringComparison.Ordinal); if (e > 0 && e > i + 2) { AddStyled(line[(i + 2)..e], Look.Bold); i = e + 1; continue; } }
            // An italic opener must start the line or follow a non-letter, non-digit, so a '*'
            // inside a word stays literal.
            if (line[i] is '*' && (i == 0 || !char.IsLetterOrDigit(line[i - 1])))
            {
                // An italic aside closes at a * that follows a non-space and
                // is not followed by a letter or digit.
                int Closing(string k, int from)
                {
                    for (var j = k.IndexOf('*', from + 1); j > 0; j = k.IndexOf('*', j + 1))
                    {
                        // For "see *this* now" the '*' after "this" follows a non-space and
                        // precedes a space, so it closes the aside.
                        if (!char.IsWhiteSpace(k[j - 1]) && (j + 1 == k.Length || !char.IsLetterOrDigit(k[j + 1]))) return j;
                    }
                    return -1;
                }
                // The character after the opener must be neither whitespace nor '*', so "a * b"
                // stays plain.
                if (i + 1 < line.Length && !char.IsWhiteSpace(line[i + 1]) && line[i + 1] != '*')
                { var e = Closing(line, i + 1); if (e > 0) { AddStyled(line[(i + 1)..e], Look.Italic); i = e; continue; } }
            }
            // Any character not consumed by markup is buffered as plain text.
            plain.Append(line[i]);
        }
        // An empty line still yields one empty Plain span, so callers always get at least one
        // part.
        if (plain.Length > 0 || parts.Count == 0) parts.Add((plain.ToString(), Look.Plain));
        return parts;
    }

    /// <summary>The changelog as RTF: three faces (body, version lines,
    /// section headings), each line its own paragraph, all in one text color.</summary>
    public static string ChangelogRtf(
        IReadOnlyList<(LineKind kind, string text)> lines,
        (string face, float pt, bool bold) body, (string face, float pt, bool bold) version, (string face, float pt, bool bold) heading,
        Color text)
    {
        // The order fixes the font numbers: \f0 body, \f1 the version-line face, \f2 the
        // section-heading face.
        var faces = new[] { body, version, heading };
        var rtf = new System.Text.StringBuilder(@"{\rtf1\ansi\uc1\deff0{\fonttbl");
        // Face names are escaped like any other text.
        for (var i = 0; i < faces.Length; i++) rtf.Append($@"{{\f{i}\fnil {RtfText(faces[i].face)};}}");
        // The color table's first entry is empty (the default), so \cf1 selects the given color
        // for the whole document.
        rtf.Append($@"}}{{\colortbl ;\red{text.R}\green{text.G}\blue{text.B};}}\cf1").Append('\n');
        for (var k = 0; k < lines.Count; k++)
        {
            var (kind, content) = lines[k];
            // Gap and space are in steps of 15 twips. The first version line gets no gap above, so
            // the document does not open with blank space.
            var (gap, font, space, indent) = kind switch
            {
                LineKind.Version => (k is 0 ? 0 : 14, 1, 4, 0),
                LineKind.Heading => (6, 2, 3, 0),
                LineKind.Item => (0, 0, 3, 10),
                _ => (0, 0, 3, 0),
            };
            // The line's own weight; a bold inline span later restores to this, so bold spans
            // inside a bold face stay bold.
            var bold = faces[font].bold ? @"\b " : @"\b0 ";
            // \fs takes half-points: a 10.5 pt face is written as \fs21.
            rtf.Append($@"\pard\sb{gap * 15}\sa{space * 15}\li{indent * 15}\f{font}\fs{(int)Math.Round(faces[font].pt * 2f)}{bold}")
               .Append(kind is LineKind.Item ? RtfText("•  ") : "");
            // Version and heading lines skip Inline, so any asterisks or backticks in them show
            // literally.
            var parts = kind is LineKind.Version or LineKind.Heading
                ? new List<(string text, Look look)> { (content, Look.Plain) } // one line, its own weight
                : Inline(content);
            foreach (var (part, look) in parts)
            {
                rtf.Append(look is Look.Italic ? @"\i " : look is Look.Bold ? @"\b " : "").Append(RtfText(part))
                   .Append(look is Look.Italic ? @"\i0 " : look is Look.Bold ? bold : "");
            }
            // No \par after the last line, so the document does not end in an empty paragraph.
            if (k < lines.Count - 1) rtf.Append(@"\par");
            rtf.Append('\n');
        }
        return rtf.Append('}').ToString();
    }

    /// <summary>Braces and backslashes in text, and non-ASCII as \u#?.</summary>
    private static string RtfText(string text)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        foreach (var ch in text)
        {
            if (ch is '\\' or '{' or '}') sb.Append('\\').Append(ch);
            else if (ch is >= ' ' and < (char)127) sb.Append(ch);
            else sb.Append("\\u").Append(((short)ch).ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('?');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Static initializers run in textual order, so this must stay above VersionWithBuild, which
    /// reads it.
    /// </summary>
    public static string Version { get; } = ReadVersion();

    /// <summary>What the UI shows: the version with the file version's build revision.</summary>
    public static string VersionWithBuild { get; }
        = WithBuild(Version, typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version);

    /// <summary>True when published as a single file: the assembly has no location.</summary>
    public static bool SingleFile { get; } = typeof(AppInfo).Assembly.Location.Length is 0;
}
