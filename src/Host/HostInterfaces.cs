/*
 * Declares the host's outcome enums and the interfaces for screen capture, console state,
 * following the input desktop, running file work and JPEG encoding.
 */
using System.Drawing;

namespace QuaraTra.Host;

enum AgentVersion
{
    Same,
    TheyAreOlder,
    TheyAreNewer,
    NoHello,
}

enum InputBlocked
{
    Refused,
    Elevated,
}

enum SecureAttention
{
    Sent,
    NoService,
    Refused,
}

/// Grabs frames of the screen.
interface ICapturer : IDisposable
{
    int Width { get; }
    int Height { get; }
    string Method { get; }
    bool WaitsForChanges { get; }
    bool TryAcquire(int timeoutMs, out nint data, out int stride);
    IReadOnlyList<Rectangle> DirtyRegions { get; }
    void ReleaseFrame();
}

interface IConsoleState
{
    string User { get; }
    string InputDesktop { get; }
    bool Locked { get; }
    bool UserIsAdministrator { get; }
}

interface IDesktopFollower : IDisposable
{
    string Name { get; }
    IReadOnlyCollection<string> UnusableMethods { get; }
    bool Follow();
}

interface IFileRunner
{
    void Run(Action work);
}

interface IJpegEncoder
{
    /// <summary>
    /// TileCodec calls this with a pointer to a tile's top-left pixel and the frame's stride,
    /// writing into its per-thread scratch stream.
    /// </summary>
    unsafe void Encode(byte* pixels, int stride, int width, int height, int quality, Stream output);
}
