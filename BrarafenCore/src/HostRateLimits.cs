namespace Brarafen.Core;

// The host's media governor has two cooperating limits. The quality ceiling is the product policy: the host asks only as
// fast as the user's selected quality can become visible, at the stream's rendering size — on a 4K display the automatic
// quality renders 1440p, so requesting and transferring twice the pixels and dropping the surplus would burn bandwidth and
// encoder time on pixels no one can see. Path capacity is the transport's evidence: it can only lower the target below
// that ceiling. Ported exactly from the macOS HostCoordinator
// (320f08941ddd02fdc0527e9c8bbeb9ee411d27fe).
internal static class HostRateLimits
{
    /// <summary>
    /// Example: 2560×1440 at 60 fps is 221,184,000 pixels per second, times 0.15 gives 33,177,600
    /// bits per second, which is under the 60,000,000 cap and is then raised to the quality's own
    /// maximum if that is higher.
    /// </summary>
    public static int Ceiling(StreamQuality quality, double pixelRate)
    {
        // Low bandwidth, or a pixel rate that is zero, negative or unknown, keeps the quality's
        // fixed maximum.
        if (quality == StreamQuality.LowBandwidth || pixelRate <= 0)
        {
            return StreamQualities.MaxBitrate(quality);
        }
        var appleStreamCeiling = quality == StreamQuality.Best ? 150_000_000 : 60_000_000;
        // The cast is applied after the cap, so the value always fits in an int.
        return Math.Max(StreamQualities.MaxBitrate(quality), (int)Math.Min(appleStreamCeiling, pixelRate * 0.15));
    }

    // The forward-error-correction deficiency floor, judged by path round-trip time: a fast path repairs a lost packet
    // before the frame's deadline, so it can carry a thin floor and spend more on image; a slow path cannot, so it holds
    // the generous floor loss needs.
    public static double ParityFloor(double pathRTT) => pathRTT >= 0.15 ? 0.15 : pathRTT >= 0.06 ? 0.10 : 0.06;
}
