/*
 * Checks waking a saved host: the exact packet sent to its last address, and the hardware
 * addresses the parser refuses. It also checks the order and filtering of the addresses a wake
 * goes to, and the list that tracks wakes in progress. The send test listens on this machine's
 * first local IPv4 address for what goes out.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace QuaraTra.Tests;

/// Waking a remembered host: the packet it is sent, the addresses refused, and the waiting list.
public class WakeOnLanTests
{
    [Fact]
    public async Task ARememberedHostIsSentTheMagicPacketAtItsLastAddress()
    {
        // The host's saved last address is this machine's own, where a socket on the code's port
        // catches what Send puts out; a second host with an all-zero address is dropped on load.
        IPAddress here = NetUtil.LocalIPv4().First();
        string file = Path.Combine(Path.GetTempPath(), "qt-" + Guid.NewGuid().ToString("N"), "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, $$"""
            {"KnownHosts":[
              {"Id":"{{Guid.NewGuid():N}}","Name":"Den","Address":"{{here}}","Hw":"0A-1B-2C-3D-4E-5F"},
              {"Id":"{{Guid.NewGuid():N}}","Name":"Nil","Address":"{{here}}","Hw":"00:00:00:00:00:00"}]}
            """);
        KnownHost host = Assert.Single(Settings.Load(file).KnownHostsSnapshot());
        Assert.Equal("0a:1b:2c:3d:4e:5f", host.Hw);

        using var catcher = new UdpClient(new IPEndPoint(here, WakeOnLan.Port));
        await WakeOnLan.Send(host);
        // The expected packet is six 0xff bytes, then the hardware address sixteen times (102
        // bytes), and it must arrive three times within five seconds.
        byte[] expected = [.. Enumerable.Repeat((byte)0xff, 6),
            .. Enumerable.Repeat<byte[]>([0x0a, 0x1b, 0x2c, 0x3d, 0x4e, 0x5f], 16).SelectMany(b => b)];
        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        for (int round = 0; round < 3; round++)
            Assert.Equal(expected, (await catcher.ReceiveAsync(wait.Token)).Buffer);
    }

    [Fact]
    public void OnlyUsableHardwareAddressesParse()
    {
        Assert.Equal("0a:1b:2c:3d:4e:5f", WakeOnLan.Normalize("0A-1b:2C-3d:4E-5f"));
        foreach (string? bad in new[] { null, "", "0a:1b:2c:3d:4e", "0a:1b:2c:3d:4e:5f:", "0a.1b.2c.3d.4e.5f",
            "0g:1b:2c:3d:4e:5f", "00:00:00:00:00:00", "ff:ff:ff:ff:ff:ff", "01:00:5e:00:00:01", "02:00:00:00:00:00" })
        {
            // A refused address also leaves an empty array rather than null.
            Assert.False(WakeOnLan.TryParse(bad, out byte[] mac), bad);
            Assert.Empty(mac);
            Assert.Null(WakeOnLan.Normalize(bad));
        }
    }

    [Fact]
    public void TargetsComeInOrderAsIPv4WithoutLoopbackTailscaleOrRepeats()
    {
        IPAddress Ip(string s) => IPAddress.Parse(s);
        var targets = WakeOnLan.Targets(Ip("::ffff:192.168.1.7"), Ip("192.168.1.255"),
            [Ip("10.0.0.255"), Ip("127.255.255.255"), Ip("100.64.0.1"), Ip("fe80::1"), Ip("192.168.1.7")]);
        Assert.Equal([Ip("192.168.1.255"), IPAddress.Broadcast, Ip("10.0.0.255"), Ip("192.168.1.7")], targets);
    }

    [Fact]
    public void AWakeUpStaysConnectingRestartsItsDeadlineAndEndsOnArrivalOrGivingUp()
    {
        var list = new WakeList();
        long giveUp = (long)WakeOnLan.GiveUpAfter.TotalMilliseconds;
        list.Start("a", connect: true, now: 1000);
        list.Start("a", connect: false, now: 2000);
        list.Start("b", connect: false, now: 2000);
        // Starting a known id again keeps it connecting but restarts its deadline at 2000. Giving
        // up needs a time past the deadline, and only connecting entries are reported, though b is
        // removed too.
        Assert.False(list.Check([], 2000 + giveUp, out _, out _));
        Assert.True(list.Check([], 2001 + giveUp, out _, out var gaveUp));
        Assert.Equal(["a"], gaveUp);
        Assert.Equal(0, list.Count);

        // Of two connecting arrivals one is reported a check; a plain one simply leaves.
        list.Start("c", true, 0);
        list.Start("d", true, 0);
        list.Start("e", false, 0);
        // Only one connecting arrival is reported per check and the other stays listed; e leaves
        // without being reported.
        Assert.False(list.Check(["c", "d", "e"], 1, out string? first, out _));
        Assert.Equal(1, list.Count);
        list.Check(["c", "d"], 2, out string? second, out _);
        Assert.Equal(new[] { "c", "d" }, new[] { first, second }.Order());
    }
}
