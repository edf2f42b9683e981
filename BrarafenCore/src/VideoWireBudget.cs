namespace Brarafen.Core;

/// <summary>
/// The whole question this answers is: with a target in bits per second, what fits on the link?
/// The payload of a frame is not all that leaves the socket: fragment framing and parity add to
/// it, so the modelled cost is computed per frame, and what the datagrams add beyond that is
/// measured from the actual sends.
/// </summary>
internal sealed class VideoWireBudget
{
    private readonly Queue<(int Payload, int Wire, ulong At)> _samples = new();

    /// <summary>
    /// The bitrate to configure so that `payload` bytes per frame leave the socket at about
    /// available/fps per frame.
    /// </summary>
    public static int Bitrate(int available, double parity, int fps)
    {
        // Without a frame rate, there is nothing to split per frame, so the target passes through.
        if (fps <= 0) return available;
        // Per-frame payload is rounded up, plus 24 bytes. For example, 2,400,000 bps at 30 fps
        // gives 10,000 + 24 bytes.
        int Wire(int rate) => WireBytes((rate + 8 * fps - 1) / (8 * fps) + 24, parity);
        int lo = 0, hi = available;
        // This finds the largest rate whose wire bits per second stay within available. The
        // rounded-up midpoint guarantees the loop ends, and the long cast avoids overflow.
        while (lo < hi)
        {
            int mid = lo + (hi - lo + 1) / 2;
            if ((long)Wire(mid) * fps * 8 <= available) lo = mid; else hi = mid - 1;
        }
        return lo;
    }

    public static int WireBytes(int payload, double parity)
    {
        // Fragments hold 1100 bytes, and there is always at least one, even for an empty payload.
        // For example, 2500 bytes make 3 fragments.
        int total = Math.Max(1, (payload + 1100 - 1) / 1100);
        int parityPackets = FrameFragmenter.ParityCount(total, parity);
        // When every fragment gets parity, the parity bytes are counted as the payload size
        // instead of full fragments.
        int parityBytes = parityPackets == total ? payload : parityPackets * 1100;
        // Every datagram, data or parity, adds 92 bytes.
        return payload + parityBytes + (total + parityPackets) * 92;
    }

    /// <summary>
    /// The bits per second the datagrams add on top of the payload, measured from the recent dated
    /// samples. Undefined before there is enough data.
    /// </summary>
    public int? OverheadBitrate
    {
        get
        {
            // Samples with At 0 are ignored. There must be at least 12 dated samples spanning
            // 200,000; the 1,000,000 factor below treats At as microseconds.
            var dated = _samples.Where(s => s.At != 0).ToArray();
            if (dated.Length < 12
                || dated[^1].At < dated[0].At
                || dated[^1].At - dated[0].At < 200_000) return null;
            var gaps = dated.Select(s => (long)s.Wire - s.Payload + 24).ToArray();
            long median = gaps.OrderBy(e => e).ElementAt(gaps.Length / 2);
            // Gaps over four times the median, or over 1500 if that is larger, are dropped as
            // outliers.
            var kept = gaps.Where(e => e <= Math.Max(median * 4, 1500)).ToArray();
            double gap = kept.Length == 0 ? 0 : kept.Average();
            // n samples span n-1 intervals, so the span is scaled by n/(n-1).
            double period = (double)(dated[^1].At - dated[0].At) * dated.Length / (dated.Length - 1);
            // For example, a 100-byte gap over 30 samples spanning 966,667 µs gives a 1,000,000 µs
            // period and a reserve of 24,000 bps.
            int reserve = (int)Math.Min(int.MaxValue, Math.Ceiling(gap * dated.Length * 8 * 1_000_000 / period));
            return reserve;
        }
    }
    // Fallback expansion while nothing has been recorded yet.
    private const double UncoveredExpansion = 1.25;

    /// <summary>Forget what this session sent, for a new stream (display, encoder or resolution).</summary>
    public void Reset() => _samples.Clear();

    /// <summary>How much larger than their payload this session's frames were on the wire, or the fixed fallback.</summary>
    public double Expansion => _samples.Count == 0
        ? UncoveredExpansion
        : Math.Max(1, (double)_samples.Sum(s => (long)s.Wire) / _samples.Sum(s => (long)s.Payload));

    public void Record(int payload, int wire, ulong now = 0)
    {
        // A sample whose wire size is below its payload, or whose payload is not positive, is
        // dropped.
        if (payload <= 0 || wire < payload) return;
        _samples.Enqueue((payload, wire, now));
        // Only the latest 60 samples are kept.
        if (_samples.Count > 60) _samples.Dequeue();
    }
}
