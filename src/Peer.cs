/*
 * What discovery hears: a computer's announcement of itself, and the peer listed from it.
 */
using System.Net;

namespace QuaraTra;

/// <summary>What a computer says about itself in a discovery packet.</summary>
internal sealed record Announcement(string Name, string User, bool AcceptsIncoming, bool HasPassword, bool AsksPermission);

/// <summary>
/// One computer heard by discovery, at the address it was heard at. AddressSeen is when it was
/// heard there, LastSeen when it was heard at all; the ticks are Environment.TickCount64 values.
/// </summary>
public sealed record Peer(string Id, string Name, string User, IPAddress Address, int Port,
    bool AcceptsIncoming, bool HasPassword, bool AsksPermission, DateTime AddressSeen, DateTime LastSeen)
{
    public long SeenTick { get; init; }
    public long AddressTick { get; init; }
    /// <summary>The hardware address in use for waking it, after HwSaid has been said long enough.</summary>
    public string? Hw { get; init; }
    /// <summary>The hardware address it last said at this address, and since when.</summary>
    public string? HwSaid { get; init; }
    public long HwSaidTick { get; init; }
}
