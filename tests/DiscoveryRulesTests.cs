/*
 * Feeds hand-built packets straight into Heard, passing explicit tick times so the timing rules
 * can be checked without waiting, and reads what got listed through Snapshot. Each packet is built
 * with Discovery.Build from a throwaway Settings that has its own DeviceId.
 */
using System.Net;
using System.Text;
using Xunit;

namespace QuaraTra.Tests;

/// The rules a quiet instance applies to the packets it hears.
public class DiscoveryRulesTests
{
    /// <summary>
    /// Lan and OtherLan share a port and differ only in address.
    /// </summary>
    static readonly IPEndPoint Lan = new(IPAddress.Parse("192.168.1.20"), 47810);
    static readonly IPEndPoint OtherLan = new(IPAddress.Parse("192.168.1.21"), 47810);

    static Discovery Quiet() => new(new Settings { Persist = false, FindTailscalePeers = false },
        canHost: false, quietAs: () => new Announcement("Asker", "bob", false, false, false));

    /// <summary>
    /// Type "b" is used for a packet that lists the peer and "x" for its goodbye; the hardware
    /// address is optional.
    /// </summary>
    static byte[] Packet(Settings s, string type, string? hw = null) => Discovery.Build(s, true, type, hw, "ann");

    [Fact]
    public void AGoodbyeRemovesAPeerOnlyFromTheAddressItIsListedAt()
    {
        using var d = Quiet();
        var peer = new Settings { Persist = false, DisplayName = "Den" };
        string? gone = null;
        d.SaidGoodbye += id => gone = id;
        d.Heard(Packet(peer, "b"), Lan, -1, Environment.TickCount64);
        // A goodbye from OtherLan is ignored because the peer is listed at Lan.
        d.Heard(Packet(peer, "x"), OtherLan, -1, Environment.TickCount64);
        Assert.Single(d.Snapshot());
        d.Heard(Packet(peer, "x"), Lan, -1, Environment.TickCount64);
        Assert.Empty(d.Snapshot());
        Assert.Equal(peer.DeviceId, gone);
    }

    [Fact]
    public void PacketsOfOtherProgramsBadIdsAndOurOwnIdAreNotListed()
    {
        using var d = Quiet();
        var bad = new Settings { Persist = false, DeviceId = "not-an-id" };
        d.Heard(Packet(bad, "b"), Lan, -1, Environment.TickCount64);
        // A packet whose M field names another program is dropped even though its id is valid.
        d.Heard(Encoding.UTF8.GetBytes("{\"M\":\"Other\",\"Id\":\"" + new Settings().DeviceId + "\"}"), Lan, -1, Environment.TickCount64);
        // The instance's own packet carries its own id and is not listed.
        d.Heard(d.Build("b"), Lan, -1, Environment.TickCount64);
        Assert.Empty(d.Snapshot());
    }

    [Fact]
    public void AnAddressKeepsAtMostFourIdsDroppingTheLongestSilent()
    {
        using var d = Quiet();
        var peers = Enumerable.Range(0, 5).Select(_ => new Settings { Persist = false }).ToList();
        long now = Environment.TickCount64;
        // Each peer is heard 1 ms after the one before, so when the fifth arrives peers[0] has
        // been silent longest and is the one dropped.
        for (int i = 0; i < peers.Count; i++) d.Heard(Packet(peers[i], "b"), Lan, -1, now + i);
        var ids = d.Snapshot().Select(p => p.Id).ToHashSet();
        Assert.Equal(4, ids.Count);
        Assert.DoesNotContain(peers[0].DeviceId, ids);
    }

    [Fact]
    public void NamesAreCleanedAndABadPortFallsBack()
    {
        using var d = Quiet();
        string id = new Settings().DeviceId;
        // The name is only a control character and port 70000 is above 65535, so the name becomes
        // Unknown and the port falls back to 47811.
        d.Heard(Encoding.UTF8.GetBytes("{\"M\":\"QuaraTra\",\"T\":\"b\",\"Id\":\"" + id + "\",\"Name\":\"\\u0007\",\"Port\":70000}"),
            Lan, -1, Environment.TickCount64);
        Peer p = Assert.Single(d.Snapshot());
        Assert.Equal(("Unknown", 47811), (p.Name, p.Port));
    }

    [Fact]
    public void AListedPeerKeepsItsAddressForFiveSecondsThenMoves()
    {
        using var d = Quiet();
        var peer = new Settings { Persist = false };
        long now = Environment.TickCount64;
        d.Heard(Packet(peer, "b"), Lan, -1, now);
        // Heard from OtherLan after 1 s, inside the five seconds, the peer stays at Lan; at 6 s it
        // moves.
        d.Heard(Packet(peer, "b"), OtherLan, -1, now + 1000);
        Assert.Equal(Lan.Address, Assert.Single(d.Snapshot()).Address);
        d.Heard(Packet(peer, "b"), OtherLan, -1, now + 6000);
        Assert.Equal(OtherLan.Address, Assert.Single(d.Snapshot()).Address);
    }

    [Fact]
    public void AHardwareAddressIsTakenOverOnlyAfterItWasSaidForTenSeconds()
    {
        using var d = Quiet();
        var peer = new Settings { Persist = false };
        long now = Environment.TickCount64;
        d.Heard(Packet(peer, "b", "00:11:22:33:44:55"), Lan, -1, now);
        string first = Assert.Single(d.Snapshot()).Hw;
        // A new hardware address after 1 s is not taken; heard again at 11 s, more than ten
        // seconds after the first, it replaces the old one.
        d.Heard(Packet(peer, "b", "00:11:22:33:44:66"), Lan, -1, now + 1000);
        Assert.Equal(first, Assert.Single(d.Snapshot()).Hw);
        d.Heard(Packet(peer, "b", "00:11:22:33:44:66"), Lan, -1, now + 11000);
        Assert.NotEqual(first, Assert.Single(d.Snapshot()).Hw);
    }

    [Fact]
    public async Task ASilentPeerExpires()
    {
        using var d = Quiet();
        // Backdated one second past PeerExpiry, so the peer should be removed without waiting; the
        // loop waits up to four seconds for that.
        d.Heard(Packet(new Settings { Persist = false }, "b"), Lan, -1,
            Environment.TickCount64 - (long)d.PeerExpiry.TotalMilliseconds - 1000);
        for (int i = 0; i < 40 && d.Snapshot().Count > 0; i++) await Task.Delay(100);
        Assert.Empty(d.Snapshot());
    }
}
