/*
 * The rules that choose when screen changes go as video rather than as tiles: how much of the
 * picture must change, which picture sizes an encoder is given, and the bitrate for a quality
 * preset. Also the exception an encoder's failure on a picture is reported with.
 */
namespace QuaraTra;

/// <summary>When screen changes go as video, and at what bitrate.</summary>
static class VideoRules
{
    /// <summary>A change is large when it covers at least a third of the picture's tiles.</summary>
    public static bool LargeChange(int changed, int tiles) => tiles > 0 && changed * 3L >= tiles;

    /// <summary>
    /// Even sides from 64 to 4096 pixels, the sizes H.264 encoders take in 4:2:0.
    /// </summary>
    public static bool SizeAllowed(int width, int height) =>
        width % 2 == 0 && height % 2 == 0 && width is >= 64 and <= 4096 && height is >= 64 and <= 4096;

    /// <summary>
    /// Bits per second for a preset (0 fast, 1 balanced, 2 sharp, 3 slow) at 30 pictures a second,
    /// between 0.5 and 40 Mbit/s. 1920 × 1080 on balanced gives about 5 Mbit/s.
    /// </summary>
    public static int Bitrate(int preset, int width, int height)
    {
        double perPixel = preset switch { 0 => 0.05, 2 => 0.12, 3 => 0.03, _ => 0.08 };
        return (int)Math.Clamp((double)width * height * 30 * perPixel, 500_000, 40_000_000);
    }
}

/// <summary>A video encoder or decoder failed on a picture.</summary>
sealed class VideoCoderException(string message) : Exception(message);
