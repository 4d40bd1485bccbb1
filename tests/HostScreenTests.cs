/*
 * Checks the screen path end to end on the test display. A signed-in viewer is expected to get
 * screen information and a first frame at 1024 by 768. The mouse and key messages it then sends
 * must arrive as events in a window that prints what reaches it. That window's output is gathered
 * on another thread into one shared StringBuilder.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using QuaraTra.Host;
using QuaraTra.Linux;
using Xunit;

namespace QuaraTra.Tests;

public class HostScreenTests
{
    [Fact]
    public void ViewerSeesTheDisplayAndItsClickAndKeyReachAnXClient()
    {
        using var server = SignInTests.Host("pw", platform: new LinuxPlatform(XDisplay.Name));
        // A window that prints what reaches it, under where the viewer clicks.
        using var xev = Process.Start(new ProcessStartInfo("stdbuf", "-oL xev -geometry 200x200+0+0") { RedirectStandardOutput = true })!;
        var seen = new System.Text.StringBuilder();
        // Lines arrive on another thread, so each append takes the builder's lock.
        xev.OutputDataReceived += (_, e) => { lock (seen) seen.AppendLine(e.Data); };
        xev.BeginOutputReadLine();
        using var viewer = Viewer.SignIn(server.Port, "pw");
        Assert.Equal(AuthCode.Ok, viewer.Code);
        var info = new BinaryReader(new MemoryStream(viewer.Wait(Msg.ScreenInfo)!));
        // The first int of the screen information is skipped; width and height follow it.
        info.ReadInt32();
        Assert.Equal((1024, 768), (info.ReadInt32(), info.ReadInt32()));
        var frame = viewer.Wait(Msg.Frame)!;
        // Frame width and height are little-endian 16-bit values at offsets 4 and 6.
        Assert.Equal((1024, 768), (BinaryPrimitives.ReadUInt16LittleEndian(frame.AsSpan(4)), BinaryPrimitives.ReadUInt16LittleEndian(frame.AsSpan(6))));
        // Input is sent only once the window is mapped, after waiting up to about five seconds.
        for (int i = 0; i < 50 && !seen.ToString().Contains("MapNotify"); i++) Thread.Sleep(100);
        viewer.Link.Send(Msg.MouseMove, [0x00, 0x0C, 0x00, 0x0C]);
        viewer.Link.Send(Msg.MouseButton, [0, 1, 0x00, 0x0C, 0x00, 0x0C]);
        viewer.Link.Send(Msg.MouseButton, [0, 0, 0x00, 0x0C, 0x00, 0x0C]);
        viewer.Link.Send(Msg.Key, [0x41, 0, 0x1E, 0, 1]);
        viewer.Link.Send(Msg.Key, [0x41, 0, 0x1E, 0, 0]);
        // The release is the last event expected, so waiting stops once it shows or after about
        // five seconds.
        for (int i = 0; i < 50 && !seen.ToString().Contains("KeyRelease"); i++) Thread.Sleep(100);
        xev.Kill();
        var text = seen.ToString();
        Assert.Contains("ButtonPress", text);
        Assert.Contains("keycode 38", text);
        Assert.True(text.IndexOf("KeyPress") < text.IndexOf("KeyRelease"), "the key goes down first");
    }
}
