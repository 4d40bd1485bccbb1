/*
 * Judges program paths and firewall rules without calling into the firewall. A path must start
 * with a drive letter, a colon and a backslash, end in .exe and be at least eight characters, like
 * "C:\a.exe". It must have no colon after the drive's and no quote, wildcard, angle bracket, pipe
 * or control character. PublicPart keeps only the Public bit of a profile mask, so 7 gives 4 and 3
 * gives null.
 */
using System;
using System.Linq;

namespace QuaraTra;

/// <summary>
/// The checks behind allowing inbound traffic through the Windows firewall, kept apart from the
/// calls into it.
/// </summary>
static class FirewallScript {
    public const string AppRule = "QuaraTra";

    /// <summary>
    /// Only protocol numbers 6, 17 and 256 can pass PromptMade. In that check, every port, address
    /// and service field must read as any, meaning empty or "*", and the interface field may also
    /// read "All".
    /// </summary>
    const int Tcp = 6, Udp = 17, AnyProtocol = 256;
    // NET_FW_PROFILE2_PUBLIC.
    const int Public = 4;

    /// <summary>
    /// Whether a path is a plain absolute one to a program on a drive, with nothing in it that a
    /// command line could take for more than a path.
    /// </summary>
    public static bool IsExePath(string path)
        => path.Length > 7 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] == '\\'
        && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && path.IndexOf(':', 2) < 0
        && !path.Any(c => char.IsControl(c) || c is '"' or '*' or '<' or '>' or '?' or '|');

    /// <summary>Whether a rule is of the kind the firewall's own prompt makes: one protocol, on every port of it, from every address, on every interface, with no group and no service.</summary>
    public static bool PromptMade(int protocol, string localPorts, string remotePorts,
        string localAddresses, string remoteAddresses, string interfaceTypes, string grouping, string service)
        => (protocol is Tcp or Udp or AnyProtocol)
        && Any(localPorts) && Any(remotePorts) && Any(localAddresses) && Any(remoteAddresses)
        && (Any(interfaceTypes) || string.Equals(interfaceTypes, "All", StringComparison.OrdinalIgnoreCase))
        && string.IsNullOrEmpty(grouping) && Any(service);

    // "Any" as the command spells it, which the enumeration spells as the empty field.
    static bool Any(string value) => string.IsNullOrEmpty(value) || value == "*";

    /// <summary>The part of a profile bitmask that is the Public profile, null for none.</summary>
    public static int? PublicPart(int profiles)
        => (profiles & Public) != 0 ? Public : null;
}
