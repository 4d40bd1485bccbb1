/*
 * Plain records for paired devices and for hosts found on the network, with settable properties
 * that System.Text.Json can read and write.
 */
using System.Text.Json;

namespace QuaraTra;

/// <summary>
/// One device allowed to control this machine, as stored in the saved settings.
/// </summary>
public sealed class TrustedDevice {
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Token { get; set; } = "";
    public DateTime Added { get; set; }
}

/// <summary>One host as last seen on the network: where it is reached and when it was
/// seen.</summary>
public sealed class KnownHost {
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Address { get; set; }
    public string Broadcast { get; set; }
    public DateTime LastSeen { get; set; }
    public string Hw { get; set; } = "";

    /// <summary>
    /// A shallow copy, which is enough because every property is a string or a DateTime.
    /// </summary>
    public KnownHost Clone() => (KnownHost)MemberwiseClone();
}
