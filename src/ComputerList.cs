/*
 * Turns the peers found by a scan, saved hosts and favourites into the rows and texts of the
 * Computers page. Build merges online peers and saved hosts into one row per id and sorts them.
 * Access turns a peer's flags, and whether it's remembered, into the Access column's text and
 * whether access can be asked for. The other members give the scan's status texts and answer
 * counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaraTra;

/// <summary>
/// One computer in QuaraTra's list.
/// </summary>
internal sealed record ListedComputer(
    string Id,          // the computer id
    string Name,        // what to show: the updated name, or the name it was under when it was added
    string OwnName,     // what it calls itself
    Peer? Peer,         // online at this moment, with whatever it was reached at
    KnownHost? Known,   // added at some point
    bool Favourite)
{
    /// <summary>
    /// Whether it isn't online at the moment.
    /// </summary>
    public bool Offline => Peer is null;
}

/// <summary>
/// What the Computers page shows, apart from the window itself.
/// Its own file since the tests are this, not the window.
/// </summary>
internal static class ComputerList
{
    /// <summary>What's shown for a computer that's off or asleep.</summary>
    public const string Off = "Off or asleep";
    /// <summary>What's said while one was asked to start and hasn't answered yet.</summary>
    public const string Waking = "Waking up…";
    /// <summary>What a computer that answered is doing, when nobody's on it.</summary>
    public const string NobodySignedIn = "Nobody signed in";
    /// <summary>What's shown while an approval window on this machine is asking and
    /// hasn't been given an answer.</summary>
    public const string WindowOpen = "Window open";
    /// <summary>The status while the scan is running.</summary>
    public const string Looking = "Looking…";
    /// <summary>How long the scan takes before it's reported.</summary>
    public const int LookingMs = 3000;
    /// <summary>How long the "Found …" line stays.</summary>
    public const int FoundMs = 4000;

    /// <summary>
    /// What a scan finishes with.
    /// </summary>
    public static string Found(int computers) => computers switch
    {
        0 => "No computers answered",
        1 => "Found 1 computer",
        _ => $"Found {computers} computers",
    };

    /// <summary>
    /// How many computers have answered since the scan started.
    /// </summary>
    public static int Answered(IEnumerable<Peer> peers, long clickTick) =>
        peers.Count(p => p.SeenTick >= clickTick);

    /// <summary>
    /// Who's on a computer: "Nobody signed in" for one that accepts incoming
    /// requests and has sent no user.
    /// </summary>
    public static string UserOf(Peer p) => p.User.Length == 0 && p.AcceptsIncoming
        ? NobodySignedIn
        : p.User;

    /// <summary>
    /// The Computers page's list: one line per computer, every one that's online
    /// from the last scan, then every added one that isn't, favourites first,
    /// then by name and id.
    /// </summary>
    public static List<ListedComputer> Build(IEnumerable<Peer> peers, IEnumerable<KnownHost> known,
        ICollection<string> favourites, Func<string, string?> nameOf)
    {
        var list = new List<ListedComputer>();
        // Ids already given a row, so each id appears once however often it's passed in.
        var shown = new HashSet<string>();
        // The first saved host of each id, so an online computer that was added carries it.
        var saved = new Dictionary<string, KnownHost>();
        foreach (var host in known) { saved.TryAdd(host.Id, host); }
        foreach (var peer in peers)
        {
            // A repeated peer id keeps its first row.
            if (!shown.Add(peer.Id)) { continue; }
            saved.TryGetValue(peer.Id, out var added);
            list.Add(new ListedComputer(peer.Id, nameOf(peer.Id) ?? added?.Name ?? peer.Name, peer.Name,
                peer, added, favourites.Contains(peer.Id)));
        }
        foreach (var host in known)
        {
            // An added computer that is also online already has its peer row, which carries the
            // saved host as Known and its saved name if nameOf has none.
            if (!shown.Add(host.Id)) { continue; }
            list.Add(new ListedComputer(host.Id, nameOf(host.Id) ?? host.Name, host.Name,
                null, host, favourites.Contains(host.Id)));
        }
        // False sorts before true, so favourites come first. Names are compared case-insensitively
        // in the current culture, and the ordinal id breaks ties so equal names keep a fixed
        // order.
        return list
            .OrderBy(c => !c.Favourite)
            .ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(c => c.Id, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// What the Computers page says in the Access column for one computer, and
    /// whether access can be asked for. A computer that isn't accepting incoming
    /// requests can't be reached, whatever it's added as.
    /// </summary>
    public static (string Text, bool Available) Access(Peer p, bool remembered)
    {
        // Being remembered counts only while the computer accepts incoming requests, so a
        // remembered one that doesn't accept incoming requests shows "Not accepting".
        remembered &= p.AcceptsIncoming;
        // | binds tighter than &&, so this reads as accepting and (password or approval, or
        // remembered).
        var can = p.AcceptsIncoming && (p.HasPassword || p.AsksPermission) | remembered;
        // Example: accepting, with no password, no approval and not remembered, gives "Remembered
        // computers only" with Available false. Adding a password gives "Password" with Available
        // true.
        var text = !p.AcceptsIncoming ? "Not accepting"
            : remembered ? "Remembered"
            : p.HasPassword && p.AsksPermission ? "Password or approval"
            : p.HasPassword ? "Password"
            : p.AsksPermission ? "Asks for approval"
            : "Remembered computers only";
        // The text and the flag come from the same three flags and the masked remembered value, so
        // every row shown as available has a text naming a way in.
        return (text, can);
    }
}
