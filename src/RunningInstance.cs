/*
 * Lets one running copy publish its version in a small named shared-memory block and wait on a
 * named auto-reset event. Other processes read that version, or set the event to ask the copy to
 * quit. Both names end in the scope, so copies with different scopes don't see each other. The
 * constructor writes the version and registers the wait; Dispose unregisters the wait before
 * closing the handles.
 */
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.Versioning;
using System.Threading;

namespace QuaraTra;

/// <summary>
/// The running copy of QuaraTra says what it is, and listens for one that wants it gone — through a named shared-memory
/// file and a named wait handle, both of which live as long as anything holds them and die with the last holder.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class RunningInstance : IDisposable
{
    static string VersionName(string scope) => @"Local\QuaraTra.Version" + scope;
    static string QuitName(string scope) => @"Local\QuaraTra.Quit" + scope;

    readonly MemoryMappedFile _version;
    readonly EventWaitHandle _quit;
    readonly RegisteredWaitHandle _waiting;

    public RunningInstance(string scope, string version, Action quit)
    {
        _version = MemoryMappedFile.CreateOrOpen(VersionName(scope), 64);
        // BinaryWriter writes a length prefix before the characters, which Version reads back with
        // ReadString.
        using (var stream = _version.CreateViewStream())
            using (var writer = new BinaryWriter(stream))
                writer.Write(version.Length <= 40 ? version : version[..40]); // at most 40 characters

        // Auto-reset: each Set releases one wait, and with executeOnlyOnce false the callback runs
        // again on a pool thread for every later request.
        _quit = new EventWaitHandle(false, EventResetMode.AutoReset, QuitName(scope));
        _waiting = ThreadPool.RegisterWaitForSingleObject(_quit, (_, _) => quit(), null,
            Timeout.Infinite, executeOnlyOnce: false);
    }

    /// <summary>The version of the instance named by <paramref name="scope"/>, or null when there is no such instance or the
    /// answer cannot be read.</summary>
    public static string? Version(string scope)
    {
        try
        {
            using var file = MemoryMappedFile.OpenExisting(VersionName(scope), MemoryMappedFileRights.Read);
            using var stream = file.CreateViewStream(0, 0, MemoryMappedFileAccess.Read);
            using var reader = new BinaryReader(stream);
            var version = reader.ReadString();
            // A zero-length version is treated the same as no instance.
            return version.Length == 0 ? null : version;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException) { return null; }
    }

    /// <summary>Ask the instance named by <paramref name="scope"/> to quit; false when there is no such instance or the
    /// request could not be sent.</summary>
    public static bool AskToQuit(string scope)
    {
        try
        {
            using var quit = EventWaitHandle.OpenExisting(QuitName(scope));
            // Set reports whether the event was signalled; whether the other copy then quits is up
            // to its callback.
            return quit.Set();
        }
        catch (Exception ex) when (ex is WaitHandleCannotBeOpenedException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        // Unregistered before the event is disposed, so the registered wait no longer refers to
        // it.
        _waiting.Unregister(null);
        _quit.Dispose();
        _version.Dispose();
    }
}
