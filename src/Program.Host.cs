/*
 * The host run: the server on the X display with the Linux platform, until Ctrl+C or SIGTERM.
 */
using System.Runtime.InteropServices;
using QuaraTra.Host;
using QuaraTra.Linux;

namespace QuaraTra;

internal static partial class Program
{
    /// <summary>
    /// The order matters: the clipboard backend is set before Start, and the terminal handlers are
    /// set only when running in a terminal. If Start fails, code keeps the caller's value.
    /// </summary>
    static partial void RunHost(ref int code)
    {
        Log.Echo = Terminal;
        Log.Init();
        var settings = Settings.Load();
        TileCodec.Jpeg = TurboJpeg.TryCreate();
        var server = new HostServer(settings, new LinuxPlatform(Environment.GetEnvironmentVariable("DISPLAY") ?? ":0"))
        {
            Sound = new PulseSoundSource(),
        };
        if (Terminal)
        {
            server.ApprovalHandler = Approve;
            server.PickFilesHandler = PickFiles;
        }
        // DISPLAY is read again here; unset, both readers fall back to ":0".
        ClipboardHub.Backend = new XClipboard(Environment.GetEnvironmentVariable("DISPLAY") ?? ":0");
        server.Start();
        if (server.StartError != null)
        {
            Console.Error.WriteLine(server.StartError + (server.PortInUse ? ": is another copy running?" : ""));
            return;
        }
        using var discovery = new Discovery(settings);
        // Discovery reloads the settings on its ticks; a change of AllowSound reaches the server here.
        bool sound = settings.AllowSound;
        // Checks every 2 seconds, after a first 2-second delay, and calls SoundSettingsChanged
        // only when AllowSound has flipped since the last check.
        using var watch = new Timer(_ =>
        {
            if (settings.AllowSound == sound) return;
            sound = settings.AllowSound;
            server.SoundSettingsChanged();
        }, null, 2000, 2000);
        var stop = new ManualResetEventSlim();
        // Cancel stops the default termination, so Wait returns and the server gets up to 1000 ms
        // to stop.
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
        stop.Wait();
        server.Stop(1000);
        code = 0;
    }

    /// <summary>
    /// Serializes terminal prompts, so an approval question and a file question never interleave.
    /// </summary>
    static readonly object Asking = new();

    /// <summary>Asks at the terminal; "always" is offered only where the result can remember it.</summary>
    static Task<ApprovalResult> Approve(ApprovalRequest r) => Task.Run(() =>
    {
        lock (Asking)
        {
            Console.Write($"{r.Name} ({r.User}) at {r.Address} asks to connect. Allow? y/n{(r.NoAlwaysAllow == null ? "/always" : "")}: ");
            string answer = Console.ReadLine()?.Trim().ToLowerInvariant() ?? "";
            // End of input or any other answer gives "" or a refusal; "always" allows, and is
            // remembered only when NoAlwaysAllow is null.
            return new ApprovalResult(answer is "y" or "yes" or "always", answer == "always" && r.NoAlwaysAllow == null);
        }
    });

    static Task<string[]> PickFiles(HostSession session) => Task.Run(() =>
    {
        lock (Asking)
        {
            Console.WriteLine($"{session.ClientName} asks for files: type their paths, one a line, then an empty line.");
            var paths = new List<string>();
            // Stops at a blank line or at end of input, since ReadLine then returns null.
            for (string? line; !string.IsNullOrWhiteSpace(line = Console.ReadLine());) paths.Add(line.Trim());
            return paths.ToArray();
        }
    });
}
