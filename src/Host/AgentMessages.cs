/*
 * the message records exchanged over the tray wire, serialized as JSON through the abstract
 * AgentMessage base. System.Text.Json writes the "T" tag only when a value is serialized as
 * AgentMessage, and on reading it uses that tag to pick the record, so both ends must use the same
 * tag names. A type not listed among the derived types throws when serialized as AgentMessage. An
 * ask carries a request id that a later withdraw uses to take that ask back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaraTra.Host;

/// <summary>the messages both directions of the tray wire speak, tagged by "T" in JSON.</summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "T")]
[JsonDerivedType(typeof(AgentHello), "Hello")]
[JsonDerivedType(typeof(AgentStatus), "Status")]
[JsonDerivedType(typeof(AgentAsk), "Ask")]
[JsonDerivedType(typeof(AgentWithdraw), "Withdraw")]
[JsonDerivedType(typeof(AgentConnected), "Connected")]
[JsonDerivedType(typeof(AgentDisconnected), "Disconnected")]
[JsonDerivedType(typeof(AgentFilesNotice), "FilesNotice")]
[JsonDerivedType(typeof(AgentPickFiles), "PickFiles")]
[JsonDerivedType(typeof(AgentClipboardSet), "ClipboardSet")]
[JsonDerivedType(typeof(AgentAnswer), "Answer")]
[JsonDerivedType(typeof(AgentDisconnect), "Disconnect")]
[JsonDerivedType(typeof(AgentPickedFiles), "PickedFiles")]
[JsonDerivedType(typeof(AgentClipboardChanged), "ClipboardChanged")]
[JsonDerivedType(typeof(AgentSettingsChanged), "SettingsChanged")]
internal abstract record AgentMessage;

/// <summary>
/// a Hello without ClipboardFiles reads as false, since System.Text.Json uses the constructor's
/// default; for example {"T":"Hello","Version":1,"AppVersion":"a"} gives ClipboardFiles false.
/// AgentStatus's trailing defaults work the same way.
/// </summary>
internal sealed record AgentHello(int Version, string AppVersion, bool ClipboardFiles = false) : AgentMessage;

/// <summary>one trusted id, name, and when it was added.</summary>
internal sealed record AgentTrusted(string Id, string Name, DateTime Added);

/// <summary>the host's settings, with the trusted list and the fingerprint.</summary>
internal sealed record AgentStatus(
    bool PasswordSet,
    bool AllowIncoming,
    bool Ask,
    bool AsksNow,
    bool AllowFiles,
    string Name,
    string User,
    List<AgentTrusted> Trusted,
    string Fingerprint,
    bool KeepsAlways = true,
    bool AllowSound = true,
    List<string>? Lan = null,
    string? SetAsideAs = null) : AgentMessage;

/// <summary>one connection wants to come in. Address is what the gui shows the host.</summary>
internal sealed record AgentAsk(int RequestId, string ViewerName, string ViewerUser, string Address, string ViewerId) : AgentMessage;

/// <summary>take back the ask with that request id.</summary>
internal sealed record AgentWithdraw(int RequestId) : AgentMessage;

/*
 * Declares sealed positional records, each deriving from AgentMessage, so each gets value equality
 * and read-only properties from its constructor parameters.
 */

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
