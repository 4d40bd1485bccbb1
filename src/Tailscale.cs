/*
 * The computers on this computer's Tailscale network, as the tailscale command reports them, for
 * discovery to ask directly. Nothing is found when Tailscale isn't installed or isn't running.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;

namespace QuaraTra;

internal static class Tailscale
{
    internal sealed record Device(IPAddress Address);

    static readonly object Gate = new();
    static List<Device> _last = [];
    static long _askedAt = long.MinValue / 2;

    /// <summary>The online peers' IPv4 addresses, asked of `tailscale status --json` at most every 30 s.</summary>
    public static List<Device> Devices()
    {
        lock (Gate)
        {
            if (Environment.TickCount64 - _askedAt < 30_000) return _last;
            _askedAt = Environment.TickCount64;
            _last = [];
            if (SystemProgram.Find("tailscale") is not { } program) return _last;
            try
            {
                using var p = Process.Start(new ProcessStartInfo(program, "status --json")
                    { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false })!;
                string json = p.StandardOutput.ReadToEnd();
                p.WaitForExit(5000);
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("Peer", out var peers) || peers.ValueKind != JsonValueKind.Object) return _last;
                foreach (var peer in peers.EnumerateObject().Select(x => x.Value))
                {
                    if (peer.TryGetProperty("Online", out var online) && online.ValueKind == JsonValueKind.False) continue;
                    if (!peer.TryGetProperty("TailscaleIPs", out var ips) || ips.ValueKind != JsonValueKind.Array) continue;
                    foreach (var ip in ips.EnumerateArray())
                        if (IPAddress.TryParse(ip.GetString(), out var a) && NetUtil.IsTailscaleRange(a))
                            _last.Add(new Device(a));
                }
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException or System.ComponentModel.Win32Exception or IOException)
            {
                Log.Write("Tailscale: " + e.Message);
            }
            return _last;
        }
    }
}
