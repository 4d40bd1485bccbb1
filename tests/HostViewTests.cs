using System.Text.Json;
using Xunit;

namespace QuaraTra.Tests;

public class HostViewTests
{
    [Fact]
    public void SlowConnectionIsSavedAsSpeedWithItsFlagAndReadBack()
    {
        // The viewer keeps a HostView per computer in its settings file through System.Text.Json.
        var json = JsonSerializer.Serialize(new HostView { Display = 1, Quality = QualityPresets.SlowConnection });
        using (var doc = JsonDocument.Parse(json))
        {
            Assert.Equal(QualityPresets.Speed, doc.RootElement.GetProperty("Quality").GetInt32());
            Assert.True(doc.RootElement.GetProperty("SlowConnection").GetBoolean());
            Assert.False(doc.RootElement.TryGetProperty("QualitySaved", out _));
        }
        var back = JsonSerializer.Deserialize<HostView>(json)!;
        Assert.Equal((1, QualityPresets.SlowConnection, true), (back.Display, back.Quality, back.Fit));
        // The flag counts only beside Speed, and a stored number past the presets is clamped.
        Assert.Equal(QualityPresets.Best, JsonSerializer.Deserialize<HostView>("""{"Quality":2,"SlowConnection":true}""")!.Quality);
        Assert.Equal(QualityPresets.SlowConnection, JsonSerializer.Deserialize<HostView>("""{"Quality":9}""")!.Quality);
        Assert.Equal(QualityPresets.Balanced, JsonSerializer.Deserialize<HostView>("{}")!.Quality);
    }

    [Fact]
    public void PresetPayloadsAndMenuOrder()
    {
        // Slow connection is sent as Speed followed by its own number, for readers of one byte.
        Assert.Equal(new byte[] { 0, 3 }, QualityPresets.Payload(QualityPresets.SlowConnection));
        Assert.Equal(new byte[] { 2 }, QualityPresets.Payload(QualityPresets.Best));
        Assert.Equal(QualityPresets.SlowConnection, QualityPresets.FromPayload(QualityPresets.Payload(3)));
        Assert.Equal(QualityPresets.Speed, QualityPresets.FromPayload([0, 9]));
        Assert.Equal(QualityPresets.SlowConnection, QualityPresets.FromPayload([7]));
        Assert.Equal(0, QualityPresets.MenuIndex(QualityPresets.SlowConnection));
        Assert.Equal(3, QualityPresets.MenuIndex(QualityPresets.Best));
        Assert.Equal("Balanced", QualityPresets.Name(-4));
    }
}
