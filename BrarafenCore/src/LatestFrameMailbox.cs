namespace Brarafen.Core;

// A monotonic one-slot handoff: the newest capture wins, and at most one worker hop is scheduled at a time. The bubble's
// CaptureOutputMailbox (60c59e120d21741dc275f4ad7c7f52f6e7312a5a), elevated: the presenter and the encoder each drain
// through their own box, and a full encoder queue must only ever lose frames.
public sealed class LatestFrameMailbox<T>
{
    readonly object _lock = new();
    T? _latest;
    bool _scheduled;

    // True exactly when the caller must schedule a drainer.
    public bool Offer(T value)
    {
        lock (_lock)
        {
            // An unconsumed earlier value is dropped here.
            _latest = value;
            if (_scheduled)
            {
                return false;
            }
            _scheduled = true;
            return true;
        }
    }

    // False when there was nothing; the scheduler retires the cycle.
    public bool TryTake(out T? value)
    {
        lock (_lock)
        {
            value = _latest;
            // This reports whether a cycle was armed. Clearing the flag makes the next Offer
            // return true and schedule a new drainer.
            var took = _scheduled;
            _latest = default;
            _scheduled = false;
            return took;
        }
    }
}
