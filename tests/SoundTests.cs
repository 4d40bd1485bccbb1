/*
 * Drives the host's sound path end to end and checks the ticket rules on their own. A signed-in
 * viewer asks for sound on its main link and gets a state code and, when ready, a one-use ticket.
 * It then opens a second connection that presents the ticket and receives sound messages, which
 * the test decodes. Turning sound off from the command line reaches the running host, which tells
 * the viewer and drops the sound link. A capture that fails is reported unavailable until a retry
 * brings it back with a new ticket.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using QuaraTra.Host;
using QuaraTra.Linux;
using Xunit;

namespace QuaraTra.Tests;

public class SoundTests
{
    [Fact]
    public void ViewerHearsWhatPlaysAndSoundOffTurnsItOff()
    {
        // The recorded sound comes from a PulseAudio server, so one is started here and kept from
        // exiting while idle.
        Process.Start("pulseaudio", "--start --exit-idle-time=-1")!.WaitForExit();
        var path = Path.Combine(Path.GetTempPath(), "qt-" + Guid.NewGuid().ToString("N"), "settings.json");
        Assert.Equal(0, HostSettingsCommand.Apply(Settings.Load(path), ["set-password"], () => "pw", false).ExitCode);
        HostServer.TestListenAddress = IPAddress.Loopback;
        using var server = new HostServer(Settings.Load(path), new LinuxPlatform(XDisplay.Name), 0) { Sound = new PulseSoundSource() };
        server.Start(true);
        using var viewer = Viewer.SignIn(server.Port, "pw");
        var (code, ticket) = Ask(viewer);
        Assert.Equal(SoundCode.Ready, code);
        using var sound = Join(server.Port, ticket!);

        // Three seconds of a loud tone into the default sink, whose monitor the host records.
        var tone = Path.ChangeExtension(path, "raw");
        // 3 × 96000 floats are three seconds of interleaved stereo at 48 kHz. i / 2 gives both
        // floats of a pair the same index, so left and right carry the same 440 Hz tone at half
        // scale.
        File.WriteAllBytes(tone, MemoryMarshal.AsBytes(Enumerable.Range(0, 3 * 96000).Select(i => 0.5f * MathF.Sin(i / 2 * 440 * MathF.Tau / 48000)).ToArray().AsSpan()).ToArray());
        using var play = Process.Start("paplay", $"--raw --format=float32le --rate=48000 --channels=2 {tone}")!;
        using var decoder = new SoundDecoder();
        var frame = new float[1920];
        float loudest = 0;
        // Reads at most 100 messages and stops as soon as any decoded sample reaches 0.2, below
        // the tone's 0.5 peak, or once the link closes.
        for (int i = 0; i < 100 && loudest < 0.2f && sound.Read(out var type, out var buffer, out int length, 1 << 16); i++)
        {
            var packets = new List<byte[]>();
            Assert.True(type == Msg.Sound && SoundWire.TryReadPackets(buffer.AsSpan(0, length), out _, packets));
            Link.Return(buffer);
            foreach (var packet in packets)
            {
                decoder.Decode(packet, frame);
                loudest = Math.Max(loudest, frame.Max(MathF.Abs));
            }
        }
        Assert.True(loudest >= 0.2f, $"the tone decodes ({loudest})");

        // `sound off` from the command line reaches the running host: the viewer is told and the sound link ends.
        Assert.Equal(0, HostSettingsCommand.Apply(Settings.Load(path), ["sound", "off"], () => "", false).ExitCode);
        Assert.Equal((byte)SoundCode.TurnedOff, viewer.Wait(Msg.SoundState)![0]);
        Assert.True(Closes(sound));
        Assert.Equal(SoundCode.TurnedOff, Ask(viewer).Item1);
    }

    // The source fails its first start and works from then on.
    sealed class FailsOnce : ISoundSource
    {
        int _starts;
        /// <summary>
        /// Returns false on the first call only; the failed callback is never used.
        /// </summary>
        public bool Start(Action<float[]> block, Action failed) => ++_starts > 1;
        public void Stop() { }
    }

    [Fact]
    public void ACaptureThatFailsIsUnavailableUntilARetryBringsItBackAndATicketServesOnce()
    {
        using var server = SignInTests.Host("pw", platform: new LinuxPlatform(XDisplay.Name));
        server.Sound = new FailsOnce();
        // A 200 ms retry keeps the wait for the source's second start short.
        server.SoundHub.RetryMs = 200;
        using var viewer = Viewer.SignIn(server.Port, "pw");
        var (code, first) = Ask(viewer);
        Assert.Equal(SoundCode.Ready, code);
        // The first start fails, so this link closes. The viewer then hears Unavailable, followed
        // by Ready with a different ticket once the retry succeeds.
        using (var sound = Join(server.Port, first!)) Assert.True(Closes(sound));
        Assert.True(SoundWire.TryReadState(viewer.Wait(Msg.SoundState), out code, out _));
        Assert.Equal(SoundCode.Unavailable, code);
        Assert.True(SoundWire.TryReadState(viewer.Wait(Msg.SoundState), out code, out var second));
        Assert.Equal(SoundCode.Ready, code);
        Assert.NotEqual(first, second);
        using (var used = Join(server.Port, first!)) Assert.True(Closes(used));
        using var again = Join(server.Port, second!);
        Assert.True(again.Read(out var type, out var buffer, out _, 1 << 16), "the sound link stays and sends its keepalive");
        Link.Return(buffer);
        Assert.Equal(Msg.Sound, type);
    }

    [Fact]
    public void TicketsServeOnceInTheirLife()
    {
        var tickets = new SoundTickets<object>();
        object a = new(), b = new();
        var ta = tickets.Issue(a, 0);
        var tb = tickets.Issue(b, 0);
        // A ticket lives 120000 ms from issue. Redeeming at exactly 120000 works, a second redeem
        // of the same ticket fails, and 120001 is past its life.
        Assert.Same(a, tickets.Redeem(ta, 120_000));
        Assert.Null(tickets.Redeem(ta, 120_000));
        Assert.Null(tickets.Redeem(tb, 120_001));
        // Issuing again for the same owner voids that owner's earlier ticket, and Forget voids its
        // current one.
        var old = tickets.Issue(a, 0);
        var fresh = tickets.Issue(a, 0);
        Assert.Null(tickets.Redeem(old, 1));
        tickets.Forget(a);
        Assert.Null(tickets.Redeem(fresh, 1));
    }

    static (SoundCode, byte[]?) Ask(Viewer viewer)
    {
        viewer.Link.Send(Msg.SetSound, SoundWire.SetSound(true));
        // The code as the host sent it: the viewer's parser reads TurnedOff as Busy.
        var state = viewer.Wait(Msg.SoundState)!;
        SoundWire.TryReadState(state, out _, out var ticket);
        return ((SoundCode)state[0], ticket);
    }

    /// <summary>The viewer's second connection: hello and keys as a sign-in, then only the ticket.</summary>
    static Link Join(int port, byte[] ticket)
    {
        var link = new Link(new TcpClient("127.0.0.1", port), 20000);
        Viewer.Hello(link);
        link.Send(Msg.JoinSound, ticket);
        return link;
    }

    /// <summary>Whether the link closes, skipping what was already on its way.</summary>
    static bool Closes(Link link)
    {
        // Up to 500 messages already queued are read and returned to the pool; a link still open
        // after that counts as not closed.
        for (int i = 0; i < 500; i++)
        {
            if (!link.Read(out _, out var buffer, out _, 1 << 16)) return true;
            Link.Return(buffer);
        }
        return false;
    }
}
