/*
 * Validates, parses and formats six-byte hardware addresses and sends a magic packet to them over
 * UDP broadcast. Send parses the host's stored address, builds the packet with MagicPacket, orders
 * the IPv4 destinations with Targets and sends to each of them three times, 300 ms apart, on a
 * background task. TryParse and Normalize both go through IsUsable, so an address that parses but
 * could not belong to a network card is refused by both.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace QuaraTra;

/// <summary>Wakes a sleeping computer by sending the standard magic packet.</summary>
internal static class WakeOnLan
{
    /// <summary>
    /// UDP destination port for every packet Send puts out.
    /// </summary>
    public const int Port = 9;

    /// <summary>How long a wake-up is waited for before giving up.</summary>
    public static readonly TimeSpan GiveUpAfter = TimeSpan.FromMinutes(2);

    /// <summary>Whether the hardware address can belong to a network card: six bytes, not all zeros or all ones, not multicast.</summary>
    public static bool IsUsable(ReadOnlySpan<byte> mac)
    {
        if (mac.Length != 6) return false;
        // IndexOfAnyExcept returning -1 means every byte equals the given value.
        if (mac.IndexOfAnyExcept((byte)0) < 0) return false; // all zeros
        if (mac.IndexOfAnyExcept((byte)0xff) < 0) return false; // all ones
        // The lowest bit of the first byte is the group bit.
        if ((mac[0] & 1) != 0) return false; // multicast, not a card
        // 02 followed by zeros is a placeholder, not a card's address.
        if (mac[0] == 0x02 && mac[1..].IndexOfAnyExcept((byte)0) < 0) return false;
        return true;
    }

    /// <summary>
    /// Lowercase two-digit hex joined by colons, so bytes 0A 1B 2C 3D 4E 5F become
    /// 0a:1b:2c:3d:4e:5f.
    /// </summary>
    public static string Format(ReadOnlySpan<byte> mac) =>
        string.Join(":", mac.ToArray().Select(b => b.ToString("x2")));

    public static bool TryParse(string? text, out byte[] mac)
    {
        mac = [];
        // Exactly 17 characters: six hex pairs and five separators.
        if (text is null || text.Length != 17) return false;
        var parsed = new byte[6];
        for (var i = 0; i < 6; i++)
        {
            // Separators sit at offsets 2, 5, 8, 11 and 14; dashes and colons may be mixed in one
            // address.
            if (i > 0 && text[i * 3 - 1] is not ('-' or ':')) return false;
            if (!byte.TryParse(text.AsSpan(i * 3, 2), NumberStyles.AllowHexSpecifier, null, out parsed[i])) return false;
        }
        if (!IsUsable(parsed)) return false;
        mac = parsed;
        return true;
    }

    /// <summary>The canonical spelling, or null for anything that is not a usable address.</summary>
    public static string? Normalize(string? text) =>
        TryParse(text, out var mac) ? Format(mac) : null;

    public static byte[] MagicPacket(ReadOnlySpan<byte> mac)
    {
        if (mac.Length != 6) throw new ArgumentException("A hardware address has 6 bytes", nameof(mac));
        // 102 bytes: six 0xFF bytes followed by the address sixteen times.
        var packet = new byte[6 + 16 * 6];
        packet.AsSpan(0, 6).Fill(0xff);
        for (var i = 0; i < 16; i++) mac.CopyTo(packet.AsSpan(6 + i * 6));
        return packet;
    }

    /// <summary>Where the packet goes: the broadcast address of the computer's network first, then the general broadcast, then every local directed broadcast, then the last address seen. Only IPv4, no loopback or Tailscale addresses, and no duplicates.</summary>
    public static List<IPAddress> Targets(IPAddress? lastAddress, IPAddress? broadcast, IEnumerable<IPAddress> localBroadcasts)
    {
        var targets = new List<IPAddress>();
        void Add(IPAddress? ip)
        {
            if (ip is null) return;
            // Mapped addresses are turned back into IPv4 first, so they pass the family check and
            // compare equal to their plain form in the duplicate check.
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            if (ip.AddressFamily != AddressFamily.InterNetwork) return;
            if (NetUtil.IsTailscaleRange(ip) || IPAddress.IsLoopback(ip)) return;
            // Contains compares by value, so a repeated address keeps the place of its first
            // occurrence.
            if (!targets.Contains(ip)) targets.Add(ip);
        }
        Add(broadcast);
        Add(IPAddress.Broadcast);
        foreach (var ip in localBroadcasts) Add(ip);
        Add(lastAddress);
        return targets;
    }

    public static Task Send(KnownHost host) => Task.Run(async () =>
    {
        // Any failure other than a per-destination socket error ends the task with a log line
        // instead of a faulted Task.
        try
        {
            // Without a usable hardware address nothing is sent and nothing is logged.
            if (!TryParse(host.Hw, out var mac)) return;
            var packet = MagicPacket(mac);
            // A missing or unparsable address leaves null, which Add skips.
            IPAddress.TryParse(host.Address, out var last);
            IPAddress.TryParse(host.Broadcast, out var preferred);
            var targets = Targets(last, preferred, NetUtil.BroadcastAddresses());

            using var udp = new UdpClient(AddressFamily.InterNetwork);
            udp.EnableBroadcast = true;
            for (var round = 0; round < 3; round++)
            {
                if (round > 0) await Task.Delay(300).ConfigureAwait(false);
                foreach (var target in targets)
                {
                    // One failing destination does not stop the others or the later rounds.
                    try { udp.Send(packet, packet.Length, new IPEndPoint(target, Port)); }
                    catch (SocketException) { } // no network on that address right now
                }
            }
            Log.Write($"Wake-on-LAN packet for {host.Hw} sent to {string.Join(", ", targets)}");
        }
        catch (Exception ex) { Log.Write($"Sending the Wake-on-LAN packet failed: {ex.Message}"); }
    });
}
