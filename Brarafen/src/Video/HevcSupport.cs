/*
 * Checks once, lazily and thread-safely, whether an HEVC decoder exists and logs the result;
 * ProbeInBackground starts that check early on the thread pool, and Failed lets callers mark HEVC
 * unusable even when installed.
 */
using Brarafen.Core;

namespace Brarafen.Video;

/// <summary>
/// HEVC decode availability on this machine, probed once.
/// </summary>
internal static class HevcSupport
{
    public static volatile bool Failed;

    public static void ProbeInBackground()
    {
        _ = Task.Run(() => { _ = Probe.Value; });
    }

    public static bool Installed => Probe.Value;
    public static bool Usable => Installed && !Failed;

    private static readonly Lazy<bool> Probe = new(() =>
    {
        bool r = VideoDecoder.CanDecode(VideoCodec.Hevc);
        Log.Info(r ? "HEVC decoder found." : "No HEVC decoder found; using H.264.");
        return r;
    });
}
