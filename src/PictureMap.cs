/*
 * Maps a browser mouse position, in the same units as the shown picture's rectangle, to a shared
 * pixel and then to absolute coordinates in 0..65535. Wheel and Press first check that the point
 * is on the picture, and held buttons live in a set the caller owns, so a release only counts for
 * a press that was recorded.
 */
using System;
using System.Collections.Generic;

namespace QuaraTra;

/// <summary>Where a mouse position on the screen is in the picture the browser shows. The picture can be smaller than
/// the screen, and a mouse message carries full-screen coordinates, so they are mapped across.</summary>
internal static class PictureMap
{
    /// <summary>Whether the point lies on the shown picture at all.</summary>
    public static bool OnPicture(double x, double y, double left, double top, double width, double height)
        => width > 0 && height > 0 && x >= left && x < left + width && y >= top && y < top + height;

    /// <summary>A point on the shown picture as 16-bit absolute coordinates of the pixel it hits among the
    /// <paramref name="sw"/>×<paramref name="sh"/> pixels.</summary>
    public static bool Map(double x, double y, double left, double top, double width, double height,
                           int sw, int sh, out int nx, out int ny)
    {
        nx = ny = 0;
        if (width <= 0 || height <= 0 || sw <= 0 || sh <= 0) return false;
        // Map does not check OnPicture itself; a point outside is clamped to the nearest edge
        // pixel.
        var px = (int)Math.Clamp(Math.Floor((x - left) * sw / width), 0, sw - 1);
        var py = (int)Math.Clamp(Math.Floor((y - top) * sh / height), 0, sh - 1);
        // Each pixel maps to its centre: with sw 1920, pixel 0 gives 17, pixel 960 gives 32785 and
        // pixel 1919 gives 65518.
        nx = (int)Math.Min(65535, (px * 65536L + 32768) / sw);
        ny = (int)Math.Min(65535, (py * 65536L + 32768) / sh);
        return true;
    }

    /// <summary>A wheel, mapped to the shared pixels, or <c>false</c> when it is not over the shown picture: a wheel the
    /// user turns away from the picture does not scroll the program.</summary>
    public static bool Wheel(double x, double y, double left, double top, double width, double height,
                             int sw, int sh, out int nx, out int ny)
    {
        nx = ny = 0;
        return OnPicture(x, y, left, top, width, height) && Map(x, y, left, top, width, height, sw, sh, out nx, out ny);
    }

    /// <summary>Keeps track of the buttons the remote side holds down. A press off the picture is ignored and not
    /// recorded, so only a press that happened on the picture has a release to match.</summary>
    public static bool Press(HashSet<int> held, int button, bool onPicture)
    {
        if (!onPicture) return false;
        held.Add(button);
        return true;
    }

    /// <summary>
    /// A release without a recorded press, or a second release, returns false.
    /// </summary>
    public static bool Release(HashSet<int> held, int button) => held.Remove(button);
}
