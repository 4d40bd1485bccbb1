/*
 * The start. `--host-settings [--centre X,Y] WORD…` changes this computer's host settings and
 * exits with the command's code. Anything else (`--minimized` included) runs the host on the X
 * display until Ctrl+C or SIGTERM: the server with the Linux platform, sound and JPEG where their
 * libraries load, the clipboard, and discovery so that other copies find this computer.
 */

namespace QuaraTra;

internal static partial class Program
{
    static bool Terminal => !Console.IsInputRedirected && !Console.IsOutputRedirected;

    static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--host-settings")
        {
            Log.Init();
            var settings = Settings.Load();
            var words = HostSettingsCommand.TakeCentre(args[1..], out _);
            var result = HostSettingsCommand.Apply(settings, words, AskPassword, serviceInstalled: false);
            if (result.Message != null) Console.WriteLine(result.Message);
            if (result.SeeLog) Console.WriteLine("The log has more: " + Log.FilePath);
            return result.ExitCode;
        }
        int code = 1;
        RunHost(ref code);
        return code;
    }

    /// <summary>Runs the host until it is stopped; code is its exit code.</summary>
    static partial void RunHost(ref int code);

    /// <summary>Reads the new password twice without echo; a redirected input gives one line.</summary>
    static string? AskPassword()
    {
        if (Console.IsInputRedirected) return Console.ReadLine();
        string? first = ReadHidden("New password: ");
        return first != null && ReadHidden("Once more: ") == first ? first : null;
    }

    static string? ReadHidden(string prompt)
    {
        Console.Write(prompt);
        var text = new System.Text.StringBuilder();
        for (ConsoleKeyInfo k; (k = Console.ReadKey(true)).Key != ConsoleKey.Enter;)
        {
            if (k.Key == ConsoleKey.Backspace) { if (text.Length > 0) text.Length--; }
            else if (k.Key == ConsoleKey.Escape) { Console.WriteLine(); return null; }
            else if (!char.IsControl(k.KeyChar)) text.Append(k.KeyChar);
        }
        Console.WriteLine();
        return text.ToString();
    }
}
