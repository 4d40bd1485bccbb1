/*
 * Frames agent pipe messages as a four-byte little-endian length followed by a UTF-8 JSON body,
 * and names the pipe for each session. Encode builds a frame from an AgentMessage with the shared
 * Json options. Read takes one frame back off a stream, turning a clean close into null and an
 * oversized, truncated or unparsable frame into an exception. ServerRefusal and Compare only judge
 * what the other end reports: who owns the pipe, which session serves it, and how its version
 * relates to ours.
 */
using System.Buffers.Binary;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace QuaraTra.Host;

/// <summary>
/// Framing and naming of the named pipe between one user’s notification agent and the service.
/// Four-byte little-endian length then one UTF-8 JSON message — the same framing as the guest
/// file protocol, so the tests exercise framing once.
/// </summary>
internal static class AgentProtocol
{
    /// <summary>
    /// Tells the other side what we can do, so one can warn the user about an agent that's too
    /// old: a prompt nobody understands, or a clipboard copied onto a machine that'll paste it
    /// back.
    /// </summary>
    public const int Version = 1;

    /// <summary>
    /// Shared by Encode and Read so both directions serialize alike; the two Respect options make
    /// deserializing throw on a null in a non-nullable member or a missing required constructor
    /// parameter, which Read reports as InvalidDataException.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    };

    /// <summary>
    /// Cap on one agent pipe message: a name, an address, a tooltip, a clipboard's text.
    /// Comfortably under the guest file protocol's 16 MiB, because this one never carries file bytes.
    /// </summary>
    public const int MaxMessage = 6065536;

    /// <summary>
    /// The service's own account, and the service's administrators group.
    /// </summary>
    public const string LocalSystemSid = "S-1-5-18";
    public const string AdministratorsSid = "S-1-5-32-544";

    /// <summary>
    /// <paramref name="sessionId"/> is the session an agent connecting is asking for.
    /// </summary>
    public static string PipeName(int sessionId) => $"QuaraTra.Agent.{sessionId}";

    public static byte[] Encode(AgentMessage message)
    {
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        // The prefix counts body bytes only: a 10-byte body yields a 14-byte frame whose first
        // four bytes are 0A 00 00 00.
        byte[] frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        return frame;
    }

    /// <summary>
    /// Next message, or null when the pipe closed between messages. Throws on a message
    /// that's too big or a truncated one: either way the other side isn’t speaking this protocol.
    /// </summary>
    public static AgentMessage? Read(Stream stream)
    {
        byte[] head = new byte[4];
        // Reading without throwing keeps the cases apart: 0 bytes is a close between messages,
        // while 1 to 3 bytes is a frame cut short.
        int read = stream.ReadAtLeast(head, 4, throwOnEndOfStream: false);
        if (read == 0)
        {
            return null;
        }
        if (read < 4)
        {
            throw new EndOfStreamException();
        }

        int length = BinaryPrimitives.ReadInt32LittleEndian(head);
        // Zero and negative lengths are refused as well, so a prefix read as a negative Int32
        // never reaches the allocation below.
        if (length is <= 0 or > MaxMessage)
        {
            throw new InvalidDataException($"Agent message of {length} bytes");
        }

        byte[] body = new byte[length];
        stream.ReadExactly(body);
        try
        {
            return JsonSerializer.Deserialize<AgentMessage>(body, Json)
                ?? throw new InvalidDataException("Empty agent message");
        }
        catch (Exception e) when (e is JsonException or NotSupportedException)
        {
            // JsonException and NotSupportedException both become InvalidDataException, so callers
            // catch one type for any malformed message.
            throw new InvalidDataException($"Not an agent message: {e.Message}");
        }
    }

    /// <summary>
    /// What we'll take an agent's word for, or why we won't: the session we asked for has to be
    /// the one the pipe is served from, whoever the pipe says owns it.
    /// </summary>
    public static string? ServerRefusal(string pipeOwner, int? serverSession, int ourSession)
    {
        // Only these two owners let the session comparison decide; any other owner is refused
        // whatever session it reports, and a null serverSession never equals ourSession.
        bool trusted = pipeOwner is LocalSystemSid or AdministratorsSid;
        if (trusted)
        {
            return serverSession == ourSession ? null : $"it is served from session {serverSession?.ToString() ?? "unknown"}";
        }

        return $"its owner is {pipeOwner ?? "unknown"}";
    }

    /// <summary>
    /// A missing hello is its own result, kept apart from a version mismatch.
    /// </summary>
    public static AgentVersion Compare(AgentHello? theirs) => theirs is null
        ? AgentVersion.NoHello
        : theirs.Version == Version
            ? AgentVersion.Same
            : theirs.Version > Version ? AgentVersion.TheyAreNewer : AgentVersion.TheyAreOlder;
}
