namespace Brarafen.Core;

/// <summary>
/// Decode order is strict, so bounded queues make the failure visible. A cancellation token that
/// waited forever behind a hung device is not a guarantee; it is a promise neither the datagram loop
/// nor the input thread can keep. The mailbox holds a caller's non-blocking path completely.
/// </summary>
public sealed class VideoDecodeMailbox(int maxFrames = 30, int maxBytes = 16 << 20)
{
    private readonly object _lock = new();
    private readonly Queue<VideoPacket> _frames = new();
    private int _bytes;
    private int _generation;
    private bool _waiting = true;
    private bool _requested;

    /// <summary>
    /// The generation can be read without the lock. Comparing it with Take's out value shows
    /// whether a Reset happened in between.
    /// </summary>
    public int Generation => Volatile.Read(in _generation);

    /// <summary>
    /// Parameter sets count toward the byte limit along with the frame data.
    /// </summary>
    private static int Size(VideoPacket p) => p.Data.Length + p.ParameterSets.Sum(s => s.Length);

    /// <summary>
    /// Accept a complete frame, or say whether a keyframe should be made for a recently resumed stream.
    /// Overflow always clears everything and waits for a keyframe; a frame is never shortened at the
    /// front, which would silently remove the keyframe while pretending the frame remained intact.
    /// </summary>
    public (bool Accepted, bool KeyframeRequested) Offer(VideoPacket p)
    {
        lock (_lock)
        {
            var bytes = Size(p);
            // Comparing against maxBytes - _bytes avoids overflowing the sum. Any limit hit drops
            // the whole queue, never just part of it.
            if (bytes > maxBytes || _frames.Count >= maxFrames || bytes > maxBytes - _bytes)
            {
                _frames.Clear();
                _bytes = 0;
                _waiting = true;
            }
            // A frame larger than maxBytes is never accepted. After a clear, only a keyframe
            // reopens the queue.
            if (bytes > maxBytes || (_waiting && !p.IsKeyframe))
            {
                // A keyframe request is reported once per wait, until a keyframe is accepted or
                // Reset runs.
                var request = !_requested;
                _requested = true;
                return (false, request);
            }
            if (p.IsKeyframe) { _waiting = false; _requested = false; }
            _frames.Enqueue(p);
            _bytes += bytes;
            return (true, false);
        }
    }

    public VideoPacket? Take() => Take(out _);

    public VideoPacket? Take(out int generation)
    {
        lock (_lock)
        {
            generation = _generation;
            // An empty mailbox returns null rather than blocking.
            if (!_frames.TryDequeue(out var p)) return null;
            _bytes -= Size(p);
            return p;
        }
    }

    public void Reset()
    {
        lock (_lock)
        {
            _frames.Clear();
            _bytes = 0;
            _waiting = true;
            _requested = false;
            // The generation bump tells a consumer holding an older value that its frame predates
            // the reset.
            _generation++;
        }
    }
}
