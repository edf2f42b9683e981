namespace Brarafen.Core;

/// <summary>
/// Fragments waiting to be sent again. Each (frame, index) is queued at most once, and the queue is
/// bounded both by how many it holds and by how many bytes they add up to.
/// </summary>
internal sealed class VideoRepairQueue
{
    private readonly HashSet<(uint Frame, int Index)> _keys = new();
    private readonly Queue<((uint Frame, int Index) Key, byte[] Body)> _items = new();

    public int Bytes { get; private set; }

    public int Count => _items.Count;

    /// <summary>Queue a fragment, unless it is already queued or the queue is full.</summary>
    public bool Offer(uint frame, int index, byte[] body)
    {
        var key = (frame, index);
        // Limits are 4096 fragments and 2 MiB in total; the subtraction form avoids int overflow.
        // A duplicate key is refused, not replaced.
        if (_keys.Contains(key) || _keys.Count >= 4096 || body.Length > 2 * 1024 * 1024 - Bytes) return false;
        _keys.Add(key);
        _items.Enqueue((key, body));
        Bytes += body.Length;
        return true;
    }

    public byte[] Take()
    {
        // Queue.Dequeue throws when empty, so callers check Count first.
        var (key, body) = _items.Dequeue();
        // Removing the key lets the same fragment be queued again once it has been taken.
        _keys.Remove(key);
        Bytes -= body.Length;
        return body;
    }

    public void Clear()
    {
        _keys.Clear();
        _items.Clear();
        Bytes = 0;
    }
}
