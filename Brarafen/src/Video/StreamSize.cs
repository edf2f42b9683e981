namespace Brarafen.Video;

/// <summary>The size and frame rate a stream is encoded at.</summary>
public static class StreamSize
{
    /// <summary>
    /// The display's size, no longer on its longest side than <paramref name="maxSide"/>, and no
    /// larger than the viewer's window (when it is known) unless that would go below
    /// <paramref name="minScale"/> of the display; both sides even, at least 2.
    /// </summary>
    public static (int Width, int Height) Fit(double width, double height, int maxSide, int viewerWidth, int viewerHeight, double minScale)
    {
        double scale = Math.Min(1, maxSide / Math.Max(width, height));
        if (viewerWidth > 0 && viewerHeight > 0)
            scale = Math.Min(scale, Math.Max(minScale, Math.Min(viewerWidth / width, viewerHeight / height)));
        return (Math.Max(2, (int)(width * scale) & ~1), Math.Max(2, (int)(height * scale) & ~1));
    }

    /// <summary>The refresh rate, and no more than 60 frames a second above 2560×1600 pixels.</summary>
    public static int MaxFrameRate(int width, int height, int refreshRate) =>
        Math.Max(1, Math.Min(refreshRate > 0 ? refreshRate : 60, (long)width * height > 2560 * 1600 ? 60 : 120));
}
