/*
 * Turns receive and acknowledgement data into rate decisions. DatagramLossTracker counts arrived
 * and missing sequence numbers between reports. DeliveryCapacity keeps a history of cumulative
 * bytes sent and matches each peer delivery report against bytes sent over the same window,
 * shifted by the one-way delay. QueueDelayGuard watches for round-trip time that stays inflated.
 * Both rate helpers return null for no change, or a lower rate in the units of current, with a
 * floor of 128000.
 */
namespace Brarafen.Core;

/// <summary>Tracks received datagram sequence numbers and reports how many arrived and how many went missing.</summary>
internal sealed class DatagramLossTracker
{
    /// <summary>
    /// When more than this many sequences are pending, everything up to the highest one is treated
    /// as settled and its gaps are never reported.
    /// </summary>
    internal const int Capacity = 8192;
    private readonly HashSet<ulong> _received = new();
    private bool _initialized;
    /// <summary>
    /// Sequences at or below _finalized are settled; the next Report covers (_finalized, _cutoff].
    /// </summary>
    private ulong _highest, _finalized, _cutoff;

    public void Receive(ulong sequence)
    {
        // Zero is ignored, which also keeps sequence - 1 from wrapping.
        if (sequence == 0) return;
        // The window starts just below the first sequence seen, so earlier numbers never count as
        // lost.
        if (!_initialized) { _initialized = true; _finalized = sequence - 1; _cutoff = _finalized; }
        _highest = Math.Max(_highest, sequence);
        // Settled or duplicate arrivals add nothing; the HashSet also drops repeats.
        if (sequence <= _finalized) return;
        _received.Add(sequence);
        if (_received.Count <= Capacity) return;
        _received.Clear(); _finalized = _highest; _cutoff = _highest;
    }

    public (uint Lost, uint Recent) Report()
    {
        // Only sequences up to the previous report's highest are judged, so newer ones get one
        // more interval to arrive. For example, with finalized 10, cutoff 20 and 8 received, the
        // first element is 8 (received) and the second is 2 (missing). A first call returns zeros
        // and only sets the cutoff.
        var received = (ulong)_received.Count(sequence => sequence <= _cutoff);
        var missing = _cutoff - _finalized;
        _received.RemoveWhere(sequence => sequence <= _cutoff);
        _finalized = _cutoff; _cutoff = _highest;
        return ((uint)Math.Min(received, uint.MaxValue), (uint)Math.Min(missing - Math.Min(missing, received), uint.MaxValue));
    }
}

/// <summary>Converts sent and peer-acknowledged byte counts into path delivery evidence.</summary>
internal sealed class DeliveryCapacity
{
    /// <summary>
    /// Each point is a time in microseconds and a cumulative byte total.
    /// </summary>
    private readonly List<(ulong Time, ulong Total)> _sent = new();
    private readonly List<(double Sent, double Delivered, double Elapsed)> _reports = new();
    private ulong? _firstReport;
    private ulong _lastCut;
    public ulong LastReport { get; private set; }

    public void RecordSent(ulong total, ulong now)
    {
        // Short datagrams would otherwise create thousands of history points for a few dozen KB/s.
        if (_sent.Count > 0 && now < _sent[^1].Time + 4_000) { _sent[^1] = (_sent[^1].Time, total); return; }
        _sent.Add((now, total));
        // Over 1024 points, the oldest are trimmed to 768 (1025 becomes 768). A span over 4 s
        // trims at least one point per call.
        if (_sent.Count > 1024 || (now >= _sent[0].Time && now - _sent[0].Time > 4_000_000))
            _sent.RemoveRange(0, Math.Min(_sent.Count, Math.Max(1, _sent.Count - 768)));
    }

    /// <summary>Bytes sent between two times, interpolating linearly between recorded points.</summary>
    public double? SentBytes(ulong start, ulong end)
    {
        // Before the first point this returns the first total, and after the last point the last
        // total.
        double Total(ulong time)
        {
            var next = _sent.FindIndex(point => point.Time >= time);
            if (next < 0) return _sent[^1].Total;
            if (next == 0) return _sent[0].Total;
            var before = _sent[next - 1];
            var after = _sent[next];
            var fraction = after.Time > before.Time ? (double)(time - before.Time) / (after.Time - before.Time) : 1;
            return before.Total + ((double)after.Total - before.Total) * fraction;
        }

        // Returns null unless start falls inside the recorded history.
        if (end <= start || _sent.Count == 0 || _sent[0].Time > start || _sent[^1].Time < start) return null;
        return Math.Max(0, Total(Math.Min(end, _sent[^1].Time)) - Total(start));
    }

    /// <summary>Delivered bits per second over the recent reports; null while they cover under half a second.</summary>
    public double? RecentDeliveredRate
    {
        get
        {
            var elapsed = _reports.Sum(report => report.Elapsed);
            if (elapsed < .5) return null;
            return _reports.Sum(report => report.Delivered) * 8 / elapsed;
        }
    }

    /// <summary>Returns a reduced rate when the peer reports delivering well under what was sent.</summary>
    public int? Observe(uint deliveredBytes, uint microseconds, ulong now, double oneWay, double rtt, int current)
    {
        if (microseconds < 100_000) return null;
        _firstReport ??= now;
        // The peer's window is moved back by the one-way delay, clamped to 0–1 s. For example, now
        // 10_000_000, 0.05 s and 200_000 µs give start 9_750_000 and end 9_950_000.
        var arrival = (ulong)(Math.Clamp(oneWay, 0, 1) * 1_000_000);
        // This also keeps the subtraction below from underflowing.
        if (now <= arrival + microseconds) return null;
        var end = now - arrival;
        var start = end - microseconds;
        if (SentBytes(start, end) is not { } sent) return null;
        _reports.Add((sent, deliveredBytes, microseconds / 1_000_000.0)); LastReport = now;
        if (_reports.Count > 4) _reports.RemoveRange(0, _reports.Count - 4);
        // A cut needs at least 1 s since the first report and 0.75 s of report coverage.
        if (now - (_firstReport ?? now) < 1_000_000 || _reports.Sum(report => report.Elapsed) < .75) return null;
        var sentRate = _reports.Sum(report => report.Sent) * 8 / _reports.Sum(report => report.Elapsed);
        var deliveredRate = _reports.Sum(report => report.Delivered) * 8 / _reports.Sum(report => report.Elapsed);
        // Only cuts when sending at least 400 kbit/s and delivering under 85%.
        if (sentRate < 400_000 || deliveredRate >= sentRate * .85) return null;
        // Cuts are spaced at least 0.75 s or three RTTs apart.
        var holdoff = (ulong)(Math.Max(.75, rtt * 3) * 1_000_000);
        if (now - _lastCut < holdoff) return null;
        _lastCut = now; _reports.Clear();
        // For example, current 2_000_000 and delivered 800_000 give max(128000, 1_000_000,
        // 720_000) = 1_000_000.
        return Math.Max(128_000, Math.Max(current / 2, (int)(deliveredRate * .9)));
    }
}

/// <summary>Reduces best-effort rate when ACK RTT stays far above the idle path's RTT.</summary>
internal sealed class QueueDelayGuard
{
    private double _inflatedSeconds;

    public int? Next(int current, double baseRTT, double? currentRTT, double? delivered,
                     bool active, double elapsed, double? sent = null)
    {
        // Being inactive or having no RTT sample resets the accumulated time.
        if (!(active && currentRTT is { } rtt)) { _inflatedSeconds = 0; return null; }
        // For example, a base of 0.04 s counts RTT above 0.09 s as inflated.
        var inflated = rtt > baseRTT * 1.5 + .03;
        _inflatedSeconds = inflated ? _inflatedSeconds + elapsed : 0;
        // A cut needs 0.5 s of continuous inflation, and the counter restarts after each decision.
        if (_inflatedSeconds < .5) return null;
        _inflatedSeconds = 0;
        if (sent is { } actualSent && actualSent < current * .5) return null;
        // When emitted rate is under 70% of current, the target is 85% of current; otherwise it is
        // the lower of 90% of current and 92% of delivered.
        var target = sent is { } emitted && emitted < current * .7
            ? current * .85
            : delivered is { } deliveredRate ? Math.Min(current * .9, deliveredRate * .92) : current * .85;
        return Math.Max(Math.Max(128_000, current / 2), (int)target);
    }
}
