namespace Brarafen.Core;

/// <summary>
/// A decoder submission timestamp is an identity as well as a presentation time. Client capture time
/// can jump or move backward after a reconnection, and the decoder follows presentation time when it
/// chooses an output frame. Preserve measured 100 ns spacing, and where clock jitter reverses a pair,
/// turn the later frame into a decoder-only next tick rather than a presentation regression.
/// </summary>
public sealed class VideoSubmissionClock
{
    private ulong? _origin;
    private long _last = -1;

    public long Next(ulong nowMicroseconds)
    {
        // The first call fixes the origin, so the first timestamp is 0.
        _origin ??= nowMicroseconds;
        // Microseconds become 100 ns ticks, and the cap keeps the ×10 within a long. A time before
        // the origin counts as 0. For example, origin 1000 and now 1250 give 2500.
        var measured = (long)Math.Min(nowMicroseconds >= _origin.Value ? nowMicroseconds - _origin.Value : 0, 922337203685477580) * 10;
        // Output always rises by at least 1, even when the measured time repeats or goes back.
        _last = Math.Max(_last + 1, measured);
        return _last;
    }
}
