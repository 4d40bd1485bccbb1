/*
 * Declares an interface for turning secret bytes into a stored string and back, and the byte-sized
 * codes the protocol uses: message kinds, authentication and sound outcomes, sample formats,
 * transfer states and video codec flags.
 */
using System.Buffers;
using System.Buffers.Binary;

namespace QuaraTra;

/// How a secret gets stored on this machine.
interface ISecretProvider
{
    string Prefix { get; }

    /// Produces the string written to disk.
    string Protect(byte[] data);

    /// Reverses Protect.
    byte[] Unprotect(string payload);
}

/// The first byte of every message.
enum Msg : byte
{
    /// <summary>
    /// These numbers are the message's first byte on the wire, so both sides must agree on them;
    /// the sequence has gaps at 13–18 and 36–39.
    /// </summary>
    Challenge = 1,
    AuthResult = 2,
    ScreenInfo = 3,
    Frame = 4,
    CursorShape = 5,
    Clipboard = 6,
    Pong = 7,
    Notice = 8,
    Goodbye = 9,
    CursorPosition = 10,
    SoundState = 11,
    Sound = 12,
    AuthRequest = 19,
    Hello = 20,
    MouseMove = 21,
    MouseButton = 22,
    MouseWheel = 23,
    Key = 24,
    FrameAck = 25,
    SelectMonitor = 26,
    SetQuality = 27,
    RequestKeyframe = 28,
    Ping = 29,
    ReleaseAll = 30,
    LockState = 31,
    LockScreen = 32,
    SetSound = 33,
    JoinSound = 34,
    VideoAccepts = 35,
    FileStart = 40,
    FileAccept = 41,
    FileData = 42,
    FileEnd = 43,
    FileDone = 44,
    FileCancel = 45,
    FileRequest = 46,
    ClipboardAccepts = 47,
}

enum AuthCode : byte
{
    /// <summary>
    /// Values count from 0 in declaration order, so inserting a member changes the code of every
    /// member after it.
    /// </summary>
    Ok,
    Denied,
    WrongPassword,
    PasswordRequired,
    Disabled,
    Incompatible,
    Busy,
}

enum SoundCode : byte
{
    Ready,
    TurnedOff,
    Unavailable,
    TooSlow,
    NeedsRestart,
    Busy,
}

enum SampleKind
{
    Float32,
    Int16,
    Int24,
    Int32,
}

enum TransferState
{
    Progress,
    Done,
    Failed,
}

[Flags]
enum VideoCodecs : byte
{
    /// <summary>
    /// Values are combinable flags, so each further codec needs a bit of its own.
    /// </summary>
    None = 0,
    H264 = 1,
}
