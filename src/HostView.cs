/*
 * Keeps one host's last viewing choices in an immutable record saved through System.Text.Json.
 * Quality itself is not serialized. Its init splits the value through QualityPresets.ToFile into
 * the stored QualitySaved and SlowConnection, and its getter joins them back with FromFile.
 */
using System.Text.Json.Serialization;

namespace QuaraTra;

/// <summary>
/// What a saved host remembers about how its screen was being viewed last time.
/// </summary>
public sealed record HostView {
    public int Display { get; init; }
    [JsonIgnore]
    public int Quality {
        get => QualityPresets.FromFile(QualitySaved, SlowConnection);
        init {
            var (saved, slow) = QualityPresets.ToFile(value);
            QualitySaved = saved;
            SlowConnection = slow;
        }
    }
    // Stored under the key "Quality", together with SlowConnection; Quality is what both
    // stand for.
    [JsonPropertyName("Quality")]
    public int QualitySaved { get; init; } = 1;
    public bool SlowConnection { get; init; }
    public bool Fit { get; init; } = true;
    public bool Sound { get; init; }
}
