/*
 * Runs the built program as its own process to check a host's lifetime. A set-password run
 * prepares a fresh settings folder, and the host then lets a viewer sign in. A second copy on the
 * same ports exits with code 1, and SIGTERM makes the host exit with 0. The other test signs a
 * viewer in to a host in this process and reads the notice that answers a lock request.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using QuaraTra.Linux;
using Xunit;

namespace QuaraTra.Tests;

public class HostRunTests
{
    /// The built program, run with its settings folder, ports and display from the environment.
    static Process Run(string dir, int port, int discovery, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            Environment =
            {
                ["QUARATRA_CONFIG_DIR"] = dir,
                ["QUARATRA_PORT"] = port.ToString(),
                ["QUARATRA_DISCOVERY_PORT"] = discovery.ToString(),
                ["DISPLAY"] = XDisplay.Name,
            },
        };
        // The program runs under dotnet from the file of the assembly holding Settings, and args
        // follow it.
        start.ArgumentList.Add(typeof(Settings).Assembly.Location);
        foreach (var a in args) start.ArgumentList.Add(a);
        return Process.Start(start)!;
    }

    [Fact]
    public void TheProgramSignsInAViewerUntilSigtermAndASecondCopyOnItsPortExitsOne()
    {
        string dir = Path.Combine(Path.GetTempPath(), "qt-" + Guid.NewGuid().ToString("N"));
        var tcp = new TcpListener(IPAddress.Any, 0);
        tcp.Start();
        // Port 0 lets the system choose a free port; the listener is stopped at once so the host
        // can bind that port itself.
        int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        int discovery;
        // A free UDP port for discovery is found the same way and released when the client is
        // disposed.
        using (var udp = new UdpClient(0)) discovery = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        using (var setup = Run(dir, port, discovery, "--host-settings", "set-password"))
        {
            setup.StandardInput.WriteLine("pw");
            setup.StandardInput.Close();
            Assert.True(setup.WaitForExit(30000));
            Assert.Equal(0, setup.ExitCode);
        }
        using var host = Run(dir, port, discovery);
        try
        {
            Viewer? viewer = null;
            // The host takes time to start listening, so sign-in is retried every 100 ms, up to
            // 200 tries, for as long as the host keeps running.
            for (int i = 0; i < 200 && viewer == null && !host.HasExited; i++)
                try { viewer = Viewer.SignIn(port, "pw"); }
                catch (SocketException) { Thread.Sleep(100); }
            using (viewer)
            {
                Assert.Equal(AuthCode.Ok, viewer!.Code);
                using (var second = Run(dir, port, discovery))
                {
                    // This copy gets the same folder and ports as the running host, so it is
                    // expected to quit on its own.
                    Assert.True(second.WaitForExit(30000));
                    Assert.Equal(1, second.ExitCode);
                    Assert.Contains("another copy", second.StandardError.ReadToEnd());
                }
                // SIGTERM with a viewer still signed in: the host closes it and exits 0.
                Process.Start("kill", ["-TERM", host.Id.ToString()])!.WaitForExit();
                Assert.True(host.WaitForExit(30000));
                Assert.Equal(0, host.ExitCode);
            }
        }
        finally
        {
            // Kills the host only when a failed assertion left it running.
            if (!host.HasExited) host.Kill();
        }
    }

    [Fact]
    public void LockScreenTellsTheViewerThatThisComputerCannotBeLockedFromHere()
    {
        // Xvfb has no logind session and no screen saver to lock.
        using var server = SignInTests.Host("pw", platform: new LinuxPlatform(XDisplay.Name));
        using var viewer = Viewer.SignIn(server.Port, "pw");
        Assert.Equal(AuthCode.Ok, viewer.Code);
        viewer.Link.Send(Msg.LockScreen);
        string notice;
        // Other notices may come first, so reading goes on until one mentions lock.
        do notice = Encoding.UTF8.GetString(viewer.Wait(Msg.Notice)!);
        while (!notice.Contains("lock"));
        Assert.EndsWith(" could not be locked from here.", notice);
    }
}
