/*
 * Makes the agent's decisions without touching the pipe or any window: whether a prompt, a
 * clipboard relay or a Files link is allowed, which clipboard content a message may become, and
 * whether a token's groups include the administrators group. The three desktop checks require the
 * same condition, an input desktop named exactly Default, compared case-sensitively, and no lock,
 * and CanPrompt also needs a connected agent. Clipboard paths and any other path an agent names go
 * through IsAbsolutePath.
 */
namespace QuaraTra.Host;

/// <summary>
/// The decisions the notification agent turns on, held apart from the windows, the pipe and the
/// win32: which evidence of a desktop is trusted, whether a prompt has anyone to be shown to,
/// and what the elevation icon and a copy mean — not clipboard policy, which is the service's.
///
/// Kept here so the questions that decide them can be answered under test, where the desktop's
/// name is the answer: the input desktop is "Winlogon" at a lock screen, and an agent that went
/// by appearance alone would take it for the user’s.
/// </summary>
internal static class AgentRules
{
    /// The interactive user’s desktop; everything else is the lock screen, a sign-in prompt, or a
    /// UAC prompt no other agent asked to see.
    public const string DefaultDesktop = "Default";

    /// SE_GROUP_ENABLED and SE_GROUP_USE_FOR_DENY_ONLY: an administrators SID on a token with
    /// either attribute set belongs to an administrator, elevated or not.
    public const uint GroupEnabled = 0x00000004;
    public const uint GroupDenyOnly = 0x00000010;

    /// <summary>
    /// If a prompt may be shown somewhere a person can answer it: somewhere there is a person at
    /// all, the input desktop is theirs, and they are signed in. The service asks this before
    /// turning an unattended watch away instead of holding it for someone who reads it later.
    /// </summary>
    public static bool CanPrompt(bool agentConnected, string inputDesktop, bool locked) =>
        agentConnected && inputDesktop == DefaultDesktop && !locked;

    /// <summary>
    /// If a copy may be relayed: only on the interactive user’s desktop, never on the lock screen
    /// or a UAC prompt — a text that has no business there, or secrets typed at a prompt the other
    /// agent wouldn’t have shown for what they were.
    /// </summary>
    public static bool RelaysClipboard(string inputDesktop, bool locked) =>
        inputDesktop == DefaultDesktop && !locked;

    /// <summary>
    /// The clipboard’s content as an agent says it, or null when what it said cannot be a
    /// clipboard’s content: a path that isn’t one, or nothing but empty text. A frame the other
    /// side cannot use is dropped here so it never becomes a refusal nobody asked to hear.
    /// </summary>
    public static ClipboardContent? CopiedContent(AgentClipboardChanged changed)
    {
        // Text outside 1 to 1,000,000 characters is dropped rather than refused, so files or an
        // image can still be relayed without it; a null Text counts as none.
        string? text = changed.Text?.Length is > 0 and <= 1_000_000 ? changed.Text : null;

        // Files win over an image, and an image over text; a single bad path rejects the whole
        // list, and the text kept above travels with files but is dropped alongside an image.
        if (changed.Files is { Length: > 0 } files)
        {
            // Path.IsPathFullyQualified rejects relative and drive-relative paths such as
            // C:dir\file, so every entry must be a full path under 32,767 characters with no NUL.
            return files.All(IsAbsolutePath) ? new ClipboardFiles(files, text) : null;
        }

        if (changed.Image is not null)
        {
            return IsAbsolutePath(changed.Image) ? new ClipboardImage(changed.Image) : null;
        }

        return text is null ? null : new ClipboardText(text);
    }

    /// <summary>
    /// Why a Files link mustn’t be opened on <paramref name="hostName"/>, or null if it may be:
    /// somebody has to be signed in, and the input desktop has to be theirs.
    /// </summary>
    public static string? NewFilesRefusal(string hostName, string user, string inputDesktop, bool locked)
    {
        // The user check comes before the desktop check, so an empty user name gets this reason
        // even on the lock screen.
        if (user.Length == 0)
        {
            return $"Nobody is signed in on {hostName}.";
        }
        return inputDesktop == DefaultDesktop && !locked
            ? null
            : $"Files can't start while {hostName} shows its lock screen, sign-in screen or a UAC prompt.";
    }

    /// <summary>
    /// If a token is the one an elevation prompt elevates: the administrators SID enabled or
    /// deny-only on either it or its linked half, which is where a UAC split puts the other one.
    /// </summary>
    public static bool IsAdministrator(
        IEnumerable<(string Sid, uint Attributes)>? groups,
        IEnumerable<(string Sid, uint Attributes)>? linkedGroups) =>
        HoldsAdministrators(groups) || HoldsAdministrators(linkedGroups);

    /// <summary>
    /// If a path an agent names may be used: a full path, shorter than the longest path Win32
    /// takes and without a NUL in it. Longer would truncate in the Win32 call and somebody else’s
    /// file could take the place of the one asked after.
    /// </summary>
    internal static bool IsAbsolutePath(string? path) =>
        path is not (null or "") and { Length: < 32_767 } && Path.IsPathFullyQualified(path)
            && path.IndexOf('\0') < 0;

    /// <summary>
    /// A null list counts as not holding, because == true turns the null from ?. into false.
    /// Attributes 0x14 or 0x04 match; 0x01 alone does not.
    /// </summary>
    private static bool HoldsAdministrators(IEnumerable<(string Sid, uint Attributes)>? list) =>
        list?.Any(g => g.Sid == AgentProtocol.AdministratorsSid
            && (g.Attributes & (GroupEnabled | GroupDenyOnly)) != 0) == true;
}
