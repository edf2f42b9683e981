namespace Brarafen.Core;

/// <summary>
/// After motion stops, the last picture is encoded once more so the viewer ends on a sharp frame.
/// Changed marks a refresh as pending; Take grants it once the screen has been still for
/// <see cref="SettleMicroseconds"/>. Times are microsecond timestamps.
/// </summary>
internal sealed class SettledFrameRefresh
{
    internal const ulong SettleMicroseconds = 250_000;
    ulong _lastChange;

    public bool Pending { get; private set; }

    public void Changed(ulong now) { _lastChange = now; Pending = true; }

    public bool Take(ulong now)
    {
        if (!Pending || now < _lastChange || now - _lastChange < SettleMicroseconds) return false;
        Pending = false;
        return true;
    }
}

/// <summary>
/// The media link's pacing rate, in bytes per second: the budget's own pacing rate scaled by what
/// the viewer's burst reports show the path takes. A burst well under the pacing rate slows
/// pacing down towards it (never under the budget); bursts that keep up let it recover.
/// </summary>
internal sealed class BurstPacing
{
    double _scale = 1;

    public void Reset() => _scale = 1;

    /// <param name="burst">The viewer's received burst rate, bit/s.</param>
    /// <param name="pacing">The pacing rate in force, bytes/s.</param>
    /// <param name="budget">The current bit rate.</param>
    public void Observe(double burst, double pacing, int budget)
    {
        if (!double.IsFinite(burst) || burst <= 0 || pacing <= 0) return;
        double baseRate = MediaSendBudget.PacingRate(budget);
        if (burst < pacing * 8 * 0.85)
            _scale = Math.Max(budget / 8.0 / baseRate, burst / 8 / baseRate);
        else
            _scale = Math.Min(1, _scale * 1.1);
    }

    public double Rate(int budget) => MediaSendBudget.PacingRate(budget) * _scale;
}

/// <summary>
/// The host's video rate, settled every window from the round trip, the queueing delay, loss and
/// what is still waiting to be sent: a cut when any of them shows the path is full, a gentle rise
/// towards the ceiling while the stream actually uses its rate and the path is clear.
/// </summary>
internal sealed class AdaptiveVideoBitrate
{
    internal const int Floor = 128_000;
    int _holdWindows;

    /// <summary>A cut measured elsewhere: no rise for the next two seconds of windows.</summary>
    public void MeasuredCut(int rate) => _holdWindows = 8;

    public int Next(int current, int ceiling, int framesEncoded, double rtt, double? queue, double lossRate,
                    int pendingBytes, double windowSeconds, long wireBytes)
    {
        int next = current;
        // What the window's rate would put on the wire in a quarter of a second.
        double quarterSecond = current / 8.0 * 0.25;
        bool delayed = queue is { } q && q > rtt * 1.5 + 0.03;
        if (lossRate >= 0.05) next = (int)(current * 0.8);
        else if (delayed || pendingBytes > quarterSecond) next = (int)(current * 0.85);
        else if (_holdWindows > 0) _holdWindows--;
        else if (framesEncoded > 0 && lossRate < 0.01 && wireBytes * 8 / windowSeconds >= current * 0.5)
            next = (int)Math.Min((long)ceiling, current + Math.Max(100_000L, current / 20));
        if (next < current) _holdWindows = 4;
        return Math.Max(Floor, Math.Min(ceiling, next));
    }
}

/// <summary>
/// A returning viewer on the same path starts with the stream settings it last asked for, kept
/// for as long as this program runs.
/// </summary>
internal static class ReturningSettings
{
    static readonly Dictionary<(string, string), StreamSettings> Settings = new();

    public static StreamSettings? Last(string client, string path)
    {
        lock (Settings) return Settings.TryGetValue((client, path), out var s) ? s : null;
    }

    public static void Remember(string client, string path, StreamSettings settings)
    {
        lock (Settings) Settings[(client, path)] = settings;
    }
}

/// <summary>
/// The rate a viewer's path held at the end of its last session, so a returning viewer starts
/// there instead of probing a limited path again from the top.
/// </summary>
internal static class ReturningBudget
{
    static readonly Dictionary<(string, string), int> Budgets = new();

    public static void Remember(string client, string path, int bitrate)
    {
        lock (Budgets) Budgets[(client, path)] = bitrate;
    }

    /// <summary>The lower of the remembered rate and <paramref name="startBitrate"/>; the start rate when nothing is remembered.</summary>
    public static int Start(string client, string path, int startBitrate)
    {
        lock (Budgets)
            return Budgets.TryGetValue((client, path), out var b) ? Math.Max(AdaptiveVideoBitrate.Floor, Math.Min(b, startBitrate)) : startBitrate;
    }
}
