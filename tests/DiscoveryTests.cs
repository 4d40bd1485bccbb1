/*
 * Runs two Discovery instances on one machine, a normal one that can host and a quiet one that
 * also asks the loopback address. Checks that the quiet one lists the host with the name, user and
 * incoming flag it answered with.
 */
using System.Net;
using Xunit;

namespace QuaraTra.Tests;

public class DiscoveryTests
{
    /// A quiet instance asks the normal one on loopback, and lists it from its answer.
    [Fact]
    public async Task ListsAPeerThatAnsweredAQuestion()
    {
        var hostSettings = new Settings { DisplayName = "Den", Persist = false };
        var askerSettings = new Settings { Persist = false, FindTailscalePeers = false };
        using var host = new Discovery(hostSettings, user: () => "ann");
        using var asker = new Discovery(askerSettings, canHost: false,
            quietAs: () => new Announcement("Asker", "bob", false, false, false),
            alsoAsk: () => new[] { IPAddress.Loopback.ToString() });
        // Asks again every 100 ms, up to fifty times, because an early question may go out before
        // the host is listening.
        for (int i = 0; i < 50 && asker.Snapshot().Count == 0; i++)
        {
            asker.Refresh();
            await Task.Delay(100);
        }
        Peer peer = Assert.Single(asker.Snapshot());
        Assert.Equal((hostSettings.DeviceId, "Den", "ann"), (peer.Id, peer.Name, peer.User));
        Assert.True(peer.AcceptsIncoming);
    }
}
