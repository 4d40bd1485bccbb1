/*
 * Declares which clipboard kinds a side accepts, size limits and their message, the outcomes of a
 * clipboard write, what a transferred file is for, and the interface through which received
 * content is prepared, written and freed on this machine.
 */
using System.Buffers;
using System.Buffers.Binary;

namespace QuaraTra;

/// What kinds of clipboard content a side accepts.
[Flags]
enum ClipboardKinds : byte
{
    None = 0,
    Images = 1,
    Files = 2,
    /// <summary>
    /// All is Images | Files combined.
    /// </summary>
    All = 3,
}

static class ClipboardLimits
{
    /// <summary>
    /// 100 MiB, that is 104,857,600 bytes.
    /// </summary>
    public const long MaxBytes = 100L * 1024 * 1024;
    public const int MaxFiles = 10000;
    /// <summary>
    /// An 8000 × 5000 image is exactly at this limit.
    /// </summary>
    public const long MaxPixels = 40_000_000L;
    public const string TooLarge = "The copy is too large for the clipboard.";
}

enum ClipboardWrite
{
    Written,
    Skipped,
    Busy,
}

/// What a transferred file is for.
enum FilePurpose : byte
{
    Files,
    ClipboardFiles,
    ClipboardImage,
}

/// Puts received clipboard content on this machine's clipboard.
interface IClipboardWriter<T> where T : class
{
    void Post(Action work);
    bool Inline(ClipboardContent content);
    T Prepare(ClipboardContent content, Func<bool> stale);
    void Free(T prepared);
    ClipboardWrite Write(T prepared, ClipboardContent content, object origin);
    void RetryLater();
    uint Sequence { get; }
    bool Sharing { get; }
}
