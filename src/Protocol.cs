/*
 * Holds what both ends of the link must agree on, and converts quality presets between numbers,
 * menu places, wire bytes and stored values. Slow connection travels as Speed plus an extra value,
 * on the wire and when stored, and FromPayload and FromFile rebuild it; other values are clamped
 * into Speed..SlowConnection.
 */
using System;
using System.Collections.Generic;

namespace QuaraTra;

/// <summary>What host and browser have to agree on: ports, and the few numbers on the wire.</summary>
internal static class Proto
{
    public const ushort Version = 2;

    public const int UdpPort = 47810;
    public const int TcpPort = 47811;

    /// <summary>A port from an environment variable, or the standard one when it is unset or out of range.</summary>
    private static int PortFromEnvironment(string name, int standard)
        => int.TryParse(Environment.GetEnvironmentVariable(name), out var port) && port is > 0 and < 0x10000 ? port : standard;

    /// <summary>
    /// Read once when the type is first used; a later change of the variable is not seen.
    /// </summary>
    public static int ListenPort { get; } = PortFromEnvironment("QUARATRA_PORT", TcpPort);

    /// <summary>The UDP port discovery uses.</summary>
    public static int DiscoveryPort { get; } = PortFromEnvironment("QUARATRA_DISCOVERY_PORT", UdpPort);

    public const int MaxHandshakeMessage = 8 * 1024;
    public const int MaxClientMessage = 4 * 1024 * 1024;                           // From the browser.
    public const int MaxHostMessage = 64 * 1024 * 1024;                            // From the host.

    // The largest picture that is accepted.
    public const int MaxSurfaceSide = 16384;
    /// <summary>
    /// 134,217,728 pixels, half of a 16384×16384 square, so a picture within the side limit can
    /// still be too large.
    /// </summary>
    public const long MaxSurfacePixels = MaxSurfaceSide * 8192;

    public const byte EncJpeg = 1, EncSolid = 2, EncLossless = 3, EncH264 = 4, EncFromVideo = 5;

    public const byte FlagHasPassword = 1, FlagAskAllowed = 2;
}

/// <summary>The quality presets: their names, hints, menu order, and how they are sent and stored.</summary>
internal static class QualityPresets
{
    public const int Speed = 0, Balanced = 1, Best = 2, SlowConnection = 3, Max = 3;

    /// <summary>
    /// Any number that is not a preset gets the Balanced name, and Hint does the same.
    /// </summary>
    public static string Name(int preset) => preset switch
    {
        SlowConnection => "Slow connection",
        Speed => "Speed",
        Best => "Best quality",
        _ => "Balanced",
    };

    public static string Hint(int preset) => preset switch
    {
        SlowConnection => "The least data, for a very slow connection. The picture is clearly less sharp.",
        Speed => "A quick picture, a little less sharp. Good for Wi-Fi or a network that is a bit slow.",
        Best => "The sharpest picture. It sends the most, so it suits a fast network.",
        _ => "A sharp picture that still moves quickly. Right for most networks.",
    };

    /// <summary>The place of a preset in the menu.</summary>
    public static int MenuIndex(int preset) => Array.IndexOf(Menu, Math.Clamp(preset, Speed, SlowConnection));

    /// <summary>The bytes that are sent for a preset: up to Best a single byte; slow connection as Speed followed by
    /// its own number.</summary>
    public static byte[] Payload(int preset)
    {
        preset = Math.Clamp(preset, Speed, SlowConnection);
        // A reader that looks only at the first byte sees Speed for slow connection.
        return preset <= Best ? [(byte)preset] : [Speed, (byte)preset];
    }

    /// <summary>
    /// Needs at least one byte. The second byte wins when it is a preset: [0, 3] gives
    /// SlowConnection, [0, 9] falls back to the first byte and gives Speed, and a lone [7] is
    /// clamped to SlowConnection.
    /// </summary>
    public static int FromPayload(ReadOnlySpan<byte> p)
        => Math.Clamp((int)(p.Length >= 2 && p[1] <= SlowConnection ? p[1] : p[0]), Speed, SlowConnection);

    /// <summary>How a preset is stored: slow connection is kept as Speed with a flag of its own.</summary>
    public static (int Quality, bool SlowConnection) ToFile(int preset)
    {
        preset = Math.Clamp(preset, Speed, SlowConnection);
        // FromFile turns (Speed, true) back into SlowConnection; for other qualities the flag is
        // ignored, and a stored quality of 9 is clamped to SlowConnection.
        return preset == SlowConnection ? (Speed, true) : (preset, false);
    }

    /// <summary>The preset from what is stored.</summary>
    public static int FromFile(int quality, bool slowConnection)
        => quality == Speed && slowConnection ? SlowConnection : Math.Clamp(quality, Speed, SlowConnection);

    /// <summary>The menu order: least data first.</summary>
    public static readonly int[] Menu = [SlowConnection, Speed, Balanced, Best];
}

internal sealed record MonitorDesc(string DeviceName, System.Drawing.Rectangle Bounds, bool Primary, bool NoMonitor = false);

internal sealed class ScreenInfo
{
    public int Selected { get; set; }
    public string Method { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>
    /// Created with the object and never replaced, only filled.
    /// </summary>
    public List<MonitorDesc> Monitors { get; } = [];
}
