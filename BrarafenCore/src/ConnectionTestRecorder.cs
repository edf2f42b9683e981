/*
 * Records the video frames and timing probes seen during a connection test and turns them into a
 * summary, a text report and a JSON document. Callers create the recorder with a start timestamp
 * and feed it frames through AddFrame and round trips through AddProbe, decoding pongs with
 * ParseProbePong. They fill the host and viewer dictionaries, for instance from ParseDiagnostics,
 * optionally set Finished, then call Report, Json or Save. Each of those outputs calls Summarize
 * afresh, so the statistics reflect the lists as they stand at that moment. Timestamps are treated
 * as microseconds: durations divide by 1e6 for seconds and by 1e3 for milliseconds.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Brarafen.Core;

public sealed class ConnectionTestRecorder
{
    /// <summary>
    /// One received video packet: the viewer's receipt time, the host's timestamp from the packet,
    /// its size in bytes, and its keyframe and recovery flags.
    /// </summary>
    public readonly record struct Frame(
        ulong Received, ulong HostTime, int Bytes, bool Keyframe, bool Recovery);

    /// <summary>
    /// One round trip: the viewer's send time, the host's receipt time when the pong carried one,
    /// and the viewer's receipt time.
    /// </summary>
    public readonly record struct Probe(ulong Sent, ulong? Host, ulong Received);

    private readonly List<Frame> _frames = new();
    private readonly List<Probe> _probes = new();

    public IReadOnlyList<Frame> Frames => _frames;
    public IReadOnlyList<Probe> Probes => _probes;
    public ulong Started;
    /// <summary>
    /// When null, Summarize ends the test at the last frame's receipt, or at Started if no frames
    /// arrived, which gives zero seconds and leaves the rates at 0.
    /// </summary>
    public ulong? Finished;
    public Dictionary<string, string> HostBefore = new();
    public Dictionary<string, string> HostAfter = new();
    public Dictionary<string, string> Viewer = new();
    /// <summary>
    /// These caps bound memory: once a cap is reached, AddFrame and AddProbe silently drop further
    /// samples, while the measured duration still runs to Finished.
    /// </summary>
    public const int MaxFrames = 20000;
    public const int MaxProbes = 2000;

    public ConnectionTestRecorder(ulong started)
    {
        Started = started;
    }

    public void AddFrame(VideoPacket p, int size, ulong now)
    {
        if (_frames.Count >= MaxFrames) return;
        _frames.Add(new(now, p.Timestamp, size, p.IsKeyframe, p.IsRecovery));
    }

    public void AddProbe(ulong sent, ulong? host, ulong received)
    {
        if (_probes.Count >= MaxProbes) return;
        _probes.Add(new(sent, host, received));
    }

    // Probe framing: 0xC2, then the viewer's local-clock time, then the host's local-clock
    // time. A 9-byte pong carries no host time, so the report gets no delivery-latency section.
    public const byte ProbeMarker = 0xC2;

    /// <summary>
    /// The ping is the marker followed by the viewer's send time, 9 bytes in all; the pong echoes
    /// it back, optionally followed by the host's time.
    /// </summary>
    public static byte[] ProbePing(ulong now) =>
        new ByteWriter(64).U8(ProbeMarker).U64(now).ToArray();

    public static (ulong Sent, ulong? Host)? ParseProbePong(byte[] d)
    {
        // Any other length or first byte yields null, so unrelated messages are ignored rather
        // than misread.
        if ((d.Length != 9 && d.Length != 17) || d[0] != ProbeMarker) return null;
        var r = new ByteReader(d);
        r.U8();
        var sent = r.U64();
        return (sent, d.Length == 17 ? r.U64() : null);
    }

    /// <summary>
    /// Accepts only a flat JSON object whose values are all strings; a non-object root, any
    /// non-string value or malformed JSON returns null rather than a partial map.
    /// </summary>
    public static Dictionary<string, string>? ParseDiagnostics(byte[] data)
    {
        try
        {
            using var doc = JsonDocument.Parse(data);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            var pairs = new Dictionary<string, string>();
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                if (p.Value.ValueKind != JsonValueKind.String) return null;
                // A repeated key keeps its last value.
                pairs[p.Name] = p.Value.GetString() ?? "";
            }
            return pairs;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Nearest-rank lookup on an ascending list, returning 0 when the list is empty. With 10 items,
    /// p=0.5 gives rank round(4.5)=5, and p=0.95 gives round(8.55)=9, the last element.
    /// </summary>
    internal static double Percentile(List<double> sorted, double p)
    {
        if (sorted.Count == 0) return 0;
        var rank = (int)Math.Round((sorted.Count - 1) * p, MidpointRounding.AwayFromZero);
        return sorted[Math.Min(sorted.Count - 1, rank)];
    }

    /// <summary>
    /// The last element is read as the maximum, so callers pass only non-empty sorted lists.
    /// </summary>
    private static Spread SpreadOf(List<double> sorted) => new(
        Percentile(sorted, 0.5), Percentile(sorted, 0.95), Percentile(sorted, 0.99), sorted[^1]);

    public Summary Summarize()
    {
        var s = new Summary();
        var end = Finished ?? (_frames.Count > 0 ? _frames[^1].Received : Started);
        s.Seconds = (end - Started) / 1e6;
        s.Frames = _frames.Count;
        s.Keyframes = _frames.Count(f => f.Keyframe);
        s.Recoveries = _frames.Count(f => f.Recovery);
        if (s.Seconds > 0)
        {
            s.AverageFps = _frames.Count / s.Seconds;
            // Bytes times 8 gives bits; dividing by the seconds and by 1e6 gives megabits per
            // second.
            s.Mbps = _frames.Sum(f => (double)f.Bytes) * 8.0 / s.Seconds / 1e6;
        }
        // Round trips in milliseconds, sorted so that Percentile can index them.
        var rtts = _probes.Select(p => (p.Received - p.Sent) / 1000.0).Order().ToList();
        if (rtts.Count > 0) s.RttMs = new(Percentile(rtts, 0.5), Percentile(rtts, 0.95));

        // Delivery latency, host encode → viewer receipt. The clocks share no epoch, so
        // estimate the offset from the lowest-RTT probe, whose host-receipt timestamp
        // splits that round trip in half.
        var pairs = _probes.Where(p => p.Host != null).ToList();
        if (pairs.Count > 0)
        {
            var best = pairs.MinBy(p => p.Received - p.Sent);
            // Example: Sent 1000, Received 3000 and Host 50000 give an offset of 50000 - 2000 =
            // 48000 and an uncertainty of 1 ms. A frame with HostTime 60000 received at 13500 then
            // shows (13500 - 12000) / 1e3 = 1.5 ms.
            var offset = (double)best.Host!.Value - ((double)best.Sent + (double)best.Received) / 2.0;
            s.ClockUncertaintyMs = (best.Received - best.Sent) / 2e3;
            // HostTime minus the double offset is a double, so this subtraction is done in
            // floating point rather than unsigned arithmetic.
            var latency = _frames.Select(f => (f.Received - (f.HostTime - offset)) / 1e3).Order().ToList();
            // With host-timed probes but no frames, ClockUncertaintyMs is set while LatencyMs
            // stays null, and Report then prints the unavailable line.
            if (latency.Count > 0) s.LatencyMs = SpreadOf(latency);
        }
        var gaps = new List<double>();
        for (var i = 1; i < _frames.Count; i++)
        {
            // Gaps between consecutive receipts, in milliseconds. A gap of a second or more counts
            // as idle and is left out of every gap statistic.
            var gap = (_frames[i].Received - _frames[i - 1].Received) / 1000.0;
            if (gap < 1000) gaps.Add(gap);  // discard idle spans between bursts
        }
        gaps.Sort();
        if (gaps.Count > 0)
        {
            s.GapsMs = SpreadOf(gaps);
            s.Stalls100 = gaps.Count(g => g > 100);
            s.Stalls250 = gaps.Count(g => g > 250);
            // Frames per second while moving: the kept gaps divided by their total span in
            // seconds. For example, 30 gaps summing to 600 ms give 50 fps.
            s.MotionFps = gaps.Count / (gaps.Sum() / 1000);
        }
        return s;
    }

    /// <summary>
    /// The invariant culture keeps a dot as the decimal separator whatever the machine's locale.
    /// </summary>
    private static string F(double v, int d = 1) =>
        v.ToString("F" + d, CultureInfo.InvariantCulture);

    /// <summary>
    /// This overload stamps the report with the current moment; the overload taking nowUtc fixes
    /// the timestamp, which gives repeatable output.
    /// </summary>
    public string Report(string title) => Report(title, DateTime.UtcNow);
    public string Report(string title, DateTime nowUtc)
    {
        var s = Summarize();
        var lines = new List<string>
        {
            "Skylight Connection Test — " + title,
            nowUtc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), "",
            "RESULT",
            $"  Duration {F(s.Seconds)} s, {s.Frames} frames, average {F(s.AverageFps)} fps, " +
                $"during motion {F(s.MotionFps)} fps, video {F(s.Mbps, 2)} Mbps",
        };
        if (s.RttMs is { } rtt)
            lines.Add($"  Round trip (TCP control) p50 {F(rtt.P50)} ms, p95 {F(rtt.P95)} ms");
        // Both values are needed for this line; otherwise the unavailable line is printed instead.
        if (s.LatencyMs is { } lat && s.ClockUncertaintyMs is { } unc)
            lines.Add($"  Frame delivery (host send → viewer receive) p50 {F(lat.P50)} ms, p95 {F(lat.P95)}, p99 {F(lat.P99)}, max {F(lat.Max)} (clock ±{F(unc)} ms)");
        else
            lines.Add("  Frame delivery latency: unavailable (host predates clock probes)");
        if (s.GapsMs is { } gp)
            lines.Add($"  Frame gaps in motion p50 {F(gp.P50)} ms, p95 {F(gp.P95)}, p99 {F(gp.P99)}, max {F(gp.Max)}; stalls >100 ms: {s.Stalls100}, >250 ms: {s.Stalls250}");
        lines.Add($"  Keyframes {s.Keyframes} (the test asks for one at the start), " +
                  $"loss recoveries without a keyframe {s.Recoveries}");
        lines.AddRange(new[] { "", "VIEWER" });
        // Ordinal sorting keeps the key order the same across cultures.
        lines.AddRange(Viewer.OrderBy(k => k.Key, StringComparer.Ordinal).Select(k => $"  {k.Key}: {k.Value}"));
        if (HostAfter.Count > 0)
        {
            lines.AddRange(new[] { "", "HOST (end of test)" });
            foreach (var (key, after) in HostAfter.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                HostBefore.TryGetValue(key, out var before);
                // For keys starting with "frames." whose before and after values both parse as
                // integers, the change over the test is also shown. A key absent from HostBefore
                // leaves before null, which fails to parse, so only the end value is printed.
                if (key.StartsWith("frames.", StringComparison.Ordinal) &&
                    int.TryParse(before, out var b) && int.TryParse(after, out var a))
                    lines.Add($"  {key}: {after} (+{a - b} during test)");
                else
                    lines.Add($"  {key}: {after}");
            }
        }
        else
            lines.AddRange(new[] { "", "HOST: no diagnostics (host predates Connection Test)" });
        lines.AddRange(new[] { "", "Notes: keep something moving on the remote screen during " +
            "the test (scroll, play a video); an idle desktop sends no frames. Latency excludes " +
            "capture/encode on the host and decode/display on the viewer." });
        return string.Join("\n", lines);
    }

    public byte[] Json()
    {
        var s = Summarize();
        // Sorted maps with ordinal keys make the JSON key order stable between runs.
        var obj = new SortedDictionary<string, object>(StringComparer.Ordinal)
        {
            ["seconds"] = s.Seconds, ["frames"] = s.Frames, ["averageFPS"] = s.AverageFps,
            ["motionFPS"] = s.MotionFps, ["mbps"] = s.Mbps, ["keyframes"] = s.Keyframes,
            ["recoveries"] = s.Recoveries, ["stalls100"] = s.Stalls100, ["stalls250"] = s.Stalls250,
            ["viewer"] = new SortedDictionary<string, string>(Viewer, StringComparer.Ordinal),
            ["hostBefore"] = new SortedDictionary<string, string>(HostBefore, StringComparer.Ordinal),
            ["hostAfter"] = new SortedDictionary<string, string>(HostAfter, StringComparer.Ordinal),
        };
        if (s.RttMs is { } rtt)
            obj["rttMs"] = new SortedDictionary<string, double> { ["p50"] = rtt.P50, ["p95"] = rtt.P95 };
        if (s.LatencyMs is { } lat)
            obj["latencyMs"] = new SortedDictionary<string, double>
            {
                ["p50"] = lat.P50, ["p95"] = lat.P95, ["p99"] = lat.P99, ["max"] = lat.Max,
                ["clockUncertainty"] = s.ClockUncertaintyMs ?? 0,
            };
        if (s.GapsMs is { } gp)
            obj["gapsMs"] = new SortedDictionary<string, double>
            {
                ["p50"] = gp.P50, ["p95"] = gp.P95, ["p99"] = gp.P99, ["max"] = gp.Max,
            };
        return JsonSerializer.SerializeToUtf8Bytes((object)obj, new JsonSerializerOptions { WriteIndented = true });
    }

    // Returns the text report's path (the shareable document).
    public string Save(string folder, string title) => Save(folder, title, DateTime.Now);
    /// <summary>
    /// Writes a JSON file and a text file that share a base name stamped to the second, so saving
    /// twice to the same folder within one second overwrites both. The stamp uses the given local
    /// time, while the report header uses the current UTC time.
    /// </summary>
    public string Save(string folder, string title, DateTime now)
    {
        Directory.CreateDirectory(folder);
        var stamp = now.ToString("yyyy-MM-dd HH.mm.ss", CultureInfo.InvariantCulture);
        var baseName = Path.Combine(folder, "Connection Test " + stamp);
        File.WriteAllBytes(baseName + ".json", Json());
        var txt = baseName + ".txt";
        // UTF8Encoding(false) writes no byte-order mark.
        File.WriteAllBytes(txt, new UTF8Encoding(false).GetBytes(Report(title)));
        return txt;
    }

    /// <summary>
    /// Fields whose data was absent keep 0 or null; Report and Json test the nullable ones to leave
    /// their sections out.
    /// </summary>
    public sealed class Summary
    {
        public double Seconds, AverageFps, MotionFps, Mbps;
        public int Frames;
        public Percentiles? RttMs;
        public Spread? LatencyMs;
        public double? ClockUncertaintyMs;
        public Spread? GapsMs;
        public int Stalls100, Stalls250, Keyframes, Recoveries;
    }

    public readonly record struct Percentiles(double P50, double P95);
    public readonly record struct Spread(double P50, double P95, double P99, double Max);
}
