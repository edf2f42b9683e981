/*
 * Keeps up to 512 round-trip samples from the last 10 s (microsecond times) and derives estimates
 * from them: a floor (10 s minimum, at least 2 ms, 30 ms if empty), a 250 ms average, a 500 ms
 * minimum needing three samples, and an in-flight frame limit.
 */
namespace Brarafen.Core;

/// <summary>Recent per-frame round-trip samples (seconds) keyed by a microsecond timestamp.</summary>
internal sealed class FrameRTTWindow
{
    private readonly List<(ulong Time, double Rtt)> _samples = new();

    public void Receive(double rtt, ulong now)
    {
        if (!double.IsFinite(rtt) || rtt <= 0 || rtt > 4) return;
        // Samples stamped after now are dropped too, so a clock that steps backward clears them.
        _samples.RemoveAll(s => now < s.Time || now - s.Time > 10_000_000);
        _samples.Add((now, rtt)); if (_samples.Count > 512) _samples.RemoveRange(0, _samples.Count - 512);
    }

    public (double Floor, double? Average) Estimate(ulong now)
    {
        var recent = _samples.Where(s => now >= s.Time && now - s.Time <= 10_000_000).ToList();
        var values = recent.Where(s => now - s.Time <= 250_000).Select(s => s.Rtt).ToList();
        var floor = Math.Max(0.002, recent.Count == 0 ? 0.030 : recent.Min(s => s.Rtt));
        return (floor, values.Count == 0 ? default(double?) : values.Average());
    }

    public double? Standing(ulong now)
    {
        var values = _samples.Where(s => now >= s.Time && now - s.Time <= 500_000).Select(s => s.Rtt).ToList();
        return values.Count >= 3 ? values.Min() : null;
    }

    public int InFlightLimit(int fps, ulong now)
    {
        var values = _samples.Where(s => now >= s.Time && now - s.Time <= 1_000_000).Select(s => s.Rtt).Order().ToList();
        // Integer division picks the index, e.g. 10 samples give index 8.
        var p90 = values.Count == 0 ? Estimate(now).Floor : values[(values.Count - 1) * 9 / 10];
        // Example: p90 0.05 s at 60 fps gives ceil(4.5)+4 = 9, kept within 4..120.
        return Math.Min(120, Math.Max(4, (int)Math.Ceiling(p90 * Math.Max(1, fps) * 1.5) + 4));
    }
}
