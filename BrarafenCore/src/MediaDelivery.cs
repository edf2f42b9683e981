namespace Brarafen.Core;

/// <summary>
/// One confident delivered-rate observation: interval-bulk bytes over the whole interval,
/// trusted only for long, well-filled intervals — never an intersplit rate.
/// </summary>
internal sealed class MediaDeliveryMeter
{
    /// <summary>
    /// Capped at 64 MiB so the uint report cannot overflow; negative counts add nothing.
    /// </summary>
    private ulong? _start;
    private int _bytes;

    /// <summary>Adds legitimate claimed payload.</summary>
    public void Receive(int count, ulong now) { _start ??= now; _bytes = Math.Min(67_108_864, _bytes + Math.Max(0, count)); }

    /// <summary>One report per interval of at least 250 ms; intervals over 2 s or under 4000 bytes yield none.</summary>
    public (uint Bytes, uint Microseconds)? Report(ulong now)
    {
        // With a backwards clock or under 250 ms, bytes keep accumulating and nothing resets.
        if (_start is null || now < _start.Value || now - _start.Value < 250_000) { return null; }

        var elapsed = now - _start.Value;
        var bytes = _bytes;
        // The interval restarts even when the report is discarded, so bytes never carry over.
        _start = now;
        _bytes = 0;
        return elapsed > 2_000_000 || bytes < 4000 ? null : ((uint, uint))(bytes, (uint)elapsed);
    }
}

/// <summary>Latest valid sent report, expired after 1 s.</summary>
internal sealed class MediaDeliveryEstimate
{
    private (ulong At, int Rate)? _sample;

    /// <summary>Accepts bounded interval-bulk reports from 250 ms to 2 s.</summary>
    public void Receive(uint bytes, uint microseconds, ulong now)
    {
        if (bytes < 4000 || microseconds < 250_000 || microseconds > 2_000_000) { return; }

        // Bits per second: 125,000 bytes over 1,000,000 µs gives 1,000,000. Rates over 1 Gbit/s
        // keep the old sample.
        var rate = (ulong)bytes * 8_000_000 / microseconds;
        if (rate <= 1_000_000_000) { _sample = (now, (int)rate); }
    }

    /// <summary>The fresh valid sent rate.</summary>
    public int? Rate(ulong now) => _sample is { } s && now >= s.At && now - s.At <= 1_000_000 ? s.Rate : null;
}

/// <summary>One media offer.</summary>
public sealed record MediaOffer(uint LinkID, byte[] Key, ushort Port)
{
    public byte[] Encode() =>
        new ByteWriter(64).U8(1).U32(LinkID).Raw(Key).U16(Port).ToArray();

    public static MediaOffer Decode(byte[] d)
    {
        var r = new ByteReader(d);
        // Exactly 32 key bytes are read, so only 32-byte keys round-trip.
        return r.U8() != 1 ? throw new WireException("Unknown media offer.") : new MediaOffer(r.U32(), r.Raw(32), r.U16());
    }
}
