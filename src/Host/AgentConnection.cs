/*
 * Declares sealed positional records, each deriving from AgentMessage, so each gets value equality
 * and read-only properties from its constructor parameters.
 */

namespace QuaraTra.Host;

internal sealed record AgentConnected(string SessionKey, string ViewerName, string ViewerUser, string Address, DateTime Since) : AgentMessage;
internal sealed record AgentDisconnected(string SessionKey) : AgentMessage;
internal sealed record AgentFilesNotice(string Text, string Folder) : AgentMessage;
internal sealed record AgentPickFiles(int RequestId, string ViewerName) : AgentMessage;
/// <summary>
/// Files and Image default to null, so a caller can pass only Text, which may itself be null.
/// </summary>
internal sealed record AgentClipboardSet(string? Text, string[]? Files = null, string? Image = null) : AgentMessage;
internal sealed record AgentAnswer(int RequestId, bool Allow, bool Always) : AgentMessage;

internal sealed record AgentDisconnect(string SessionKey) : AgentMessage;
internal sealed record AgentPickedFiles(int RequestId, string[] Paths) : AgentMessage;
internal sealed record AgentClipboardChanged(string? Text, string[]? Files = null, string? Image = null) : AgentMessage;
/// <summary>
/// ShareClipboard is nullable with a null default, so the record can be created with no arguments
/// at all.
/// </summary>
internal sealed record AgentSettingsChanged(bool? ShareClipboard = null) : AgentMessage;
