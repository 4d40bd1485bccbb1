/*
 * Checks clipboard sharing between a signed-in viewer and the X clipboard of the test display,
 * with xclip acting as a program on the host. Text the viewer sends as Msg.Clipboard must appear
 * in the X clipboard, and text copied with xclip must come back to the viewer.
 */
using System.Diagnostics;
using System.Text;
using QuaraTra.Linux;
using Xunit;

namespace QuaraTra.Tests;

public class ClipboardTests
{
    /// <summary>Runs xclip on the test display's clipboard; what it printed.</summary>
    static string Xclip(string args, string? input = null)
    {
        // With input given, only stdin is used and the text is written to it; with none, stdout is
        // redirected and read until xclip exits.
        using var p = Process.Start(new ProcessStartInfo("xclip", $"-display {XDisplay.Name} -selection clipboard {args}")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = input == null,
        })!;
        if (input != null) p.StandardInput.Write(input);
        p.StandardInput.Close();
        var output = input == null ? p.StandardOutput.ReadToEnd() : "";
        p.WaitForExit();
        return output;
    }

    [Fact]
    public void TextGoesBothWaysBetweenTheViewerAndTheXClipboard()
    {
        // The backend is set on the static hub before the host starts, so the host's clipboard is
        // the test display's.
        ClipboardHub.Backend = new XClipboard(XDisplay.Name);
        using var server = SignInTests.Host("pw", platform: new LinuxPlatform(XDisplay.Name));
        using var viewer = Viewer.SignIn(server.Port, "pw");
        Assert.Equal(AuthCode.Ok, viewer.Code);
        foreach (var text in new[] { "from the viewer", "and again, ünïcode" })
        {
            viewer.Link.Send(Msg.Clipboard, Encoding.UTF8.GetBytes(text));
            string seen = "";
            // Polls up to 50 times at 100 ms, about five seconds, until the X clipboard shows the
            // text.
            for (int i = 0; i < 50 && (seen = Xclip("-o")) != text; i++) Thread.Sleep(100);
            Assert.Equal(text, seen);
        }
        foreach (var text in new[] { "copied on the host", "copied once more" })
        {
            Xclip("-i", text);
            Assert.Equal(text, Encoding.UTF8.GetString(viewer.Wait(Msg.Clipboard)!));
        }
    }
}
