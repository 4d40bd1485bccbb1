/*
 * Address rules and adapter facts for discovery and the host: which senders are on a local
 * network, the adapters' broadcast and hardware addresses, and names cleaned for display.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace QuaraTra;

internal static class NetUtil
{
    /// <summary>Tailscale hands out addresses from the shared range 100.64.0.0/10.</summary>
    public static bool IsTailscaleRange(IPAddress ip)
    {
        byte[] b = Plain(ip).GetAddressBytes();
        return b.Length == 4 && b[0] == 100 && (b[1] & 0xC0) == 64;
    }

    /// <summary>
    /// Loopback, the private ranges, link-local and Tailscale's range: addresses a computer on
    /// this network or this tailnet can have, and nothing on the open internet.
    /// </summary>
    public static bool IsLan(IPAddress ip)
    {
        ip = Plain(ip);
        if (IPAddress.IsLoopback(ip)) return true;
        byte[] b = ip.GetAddressBytes();
        if (b.Length == 4)
            return b[0] == 10 || (b[0] == 172 && (b[1] & 0xF0) == 16) || (b[0] == 192 && b[1] == 168)
                || (b[0] == 169 && b[1] == 254) || IsTailscaleRange(ip);
        return (b[0] & 0xFE) == 0xFC || ip.IsIPv6LinkLocal; // unique local fc00::/7, link-local fe80::/10
    }

    /// <summary>A sender is allowed when it is on a local network or on the subnet of the address it reached.</summary>
    public static bool IsAllowedPeer(IPAddress from, IPAddress to) =>
        IsLan(from) || Adapters().Any(a => Plain(a.Address.Address).Equals(Plain(to)) && SameSubnet(a.Address, from));

    /// <summary>Without the address reached: on a local network or on the subnet of one of ours.</summary>
    public static bool IsAllowedSource(IPAddress from) =>
        IsLan(from) || Adapters().Any(a => SameSubnet(a.Address, from));

    /// <summary>This computer's IPv4 addresses, loopback left out.</summary>
    public static List<IPAddress> LocalIPv4() => Adapters()
        .Where(a => a.Address.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address.Address))
        .Select(a => a.Address.Address).Distinct().ToList();

    /// <summary>The directed broadcast address of each IPv4 subnet this computer is on.</summary>
    public static List<IPAddress> BroadcastAddresses() => Adapters()
        .Where(a => a.Address.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address.Address))
        .Select(a => Broadcast(a.Address)).Where(b => b != null).Distinct().ToList()!;

    /// <summary>The broadcast address of the local subnet that holds ip, or null when none does.</summary>
    public static IPAddress? BroadcastFor(IPAddress ip) => Adapters()
        .Where(a => !IPAddress.IsLoopback(a.Address.Address) && SameSubnet(a.Address, ip))
        .Select(a => Broadcast(a.Address)).FirstOrDefault(b => b != null);

    /// <summary>
    /// The hardware address of the adapter that reaches ip: the one with the given interface
    /// index, else the one whose subnet holds ip. Null when that adapter has none.
    /// </summary>
    public static string? HardwareAddressFor(IPAddress ip, int interfaceIndex = -1)
    {
        var a = Adapters().Where(a => interfaceIndex > 0 && a.Index == interfaceIndex)
            .Concat(Adapters().Where(a => SameSubnet(a.Address, ip))).FirstOrDefault();
        byte[]? mac = a.Card?.GetPhysicalAddress().GetAddressBytes();
        return mac != null && WakeOnLan.IsUsable(mac) ? WakeOnLan.Format(mac) : null;
    }

    /// <summary>
    /// Control and format characters go, white space is trimmed, and the rest is cut to max
    /// characters without splitting a pair; an empty result gives the fallback.
    /// </summary>
    public static string CleanName(string name, int max, string fallback)
    {
        var sb = new StringBuilder(name.Length);
        foreach (char c in name)
            if (!char.IsControl(c) && char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.Format) sb.Append(c);
        string s = sb.ToString().Trim();
        if (s.Length > max) s = s[..(char.IsHighSurrogate(s[max - 1]) ? max - 1 : max)].TrimEnd();
        return s.Length == 0 ? fallback : s;
    }

    static IPAddress Plain(IPAddress ip) => ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;

    /// <summary>Every unicast address of every adapter that is up, with its adapter.</summary>
    static IEnumerable<(NetworkInterface Card, int Index, UnicastIPAddressInformation Address)> Adapters()
    {
        NetworkInterface[] cards;
        try { cards = NetworkInterface.GetAllNetworkInterfaces(); }
        catch (NetworkInformationException) { yield break; }
        foreach (var card in cards)
        {
            if (card.OperationalStatus != OperationalStatus.Up && card.NetworkInterfaceType != NetworkInterfaceType.Loopback) continue;
            IPInterfaceProperties props = card.GetIPProperties();
            int index = -1;
            try { index = props.GetIPv4Properties()?.Index ?? -1; } catch (NetworkInformationException) { }
            foreach (var u in props.UnicastAddresses) yield return (card, index, u);
        }
    }

    static bool SameSubnet(UnicastIPAddressInformation a, IPAddress ip)
    {
        ip = Plain(ip);
        if (a.Address.AddressFamily != ip.AddressFamily) return false;
        byte[] mine = a.Address.GetAddressBytes(), theirs = ip.GetAddressBytes();
        int bits = a.PrefixLength;
        for (int i = 0; i < mine.Length && bits > 0; i++, bits -= 8)
        {
            int mask = bits >= 8 ? 0xFF : (0xFF << (8 - bits)) & 0xFF;
            if ((mine[i] & mask) != (theirs[i] & mask)) return false;
        }
        return true;
    }

    static IPAddress? Broadcast(UnicastIPAddressInformation a)
    {
        if (a.Address.AddressFamily != AddressFamily.InterNetwork || a.PrefixLength is <= 0 or >= 31) return null;
        byte[] b = a.Address.GetAddressBytes();
        uint host = uint.MaxValue >> a.PrefixLength;
        for (int i = 0; i < 4; i++) b[i] |= (byte)(host >> (24 - 8 * i));
        return new IPAddress(b);
    }
}
