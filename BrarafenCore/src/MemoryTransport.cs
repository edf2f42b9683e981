/*
 * Connects two in-process transports directly: each Send becomes an OnReceive on the peer, run on
 * the peer's own queue, and closing either end also closes the other with a reason.
 */
namespace Brarafen.Core;

public sealed class MemoryTransport : ITransport
{
    private MemoryTransport? _peer;
    private readonly SerialQueue _queue;
    private bool _closed;

    public string PathDescription { get; init; } = "Memory";
    public Action? OnReady { get; set; }
    public Action<byte[]>? OnReceive { get; set; }
    public Action<string?>? OnClose { get; set; }
    public int PendingBytes => 0;
    public string? RemoteAddress => null;

    private MemoryTransport(SerialQueue queue) { _queue = queue; }

    public static (MemoryTransport A, MemoryTransport B) Pair(SerialQueue a, SerialQueue b)
    {
        var ta = new MemoryTransport(a);
        var tb = new MemoryTransport(b);
        ta._peer = tb;
        tb._peer = ta;
        return (ta, tb);
    }

    public void Start() => _queue.Async(() => OnReady?.Invoke());

    public void Send(byte[] data)
    {
        var peer = _peer;
        if (_closed || peer is null) return;
        // The peer's closed flag is checked again when the queued delivery runs, so data still
        // queued when the peer closes is dropped.
        peer._queue.Async(() => { if (!peer._closed) peer.OnReceive?.Invoke(data); });
    }

    public void Close()
    {
        if (_closed) return;
        _closed = true;
        var callback = OnClose;
        OnClose = null;
        callback?.Invoke(null);
        var peer = _peer;
        // The peer is closed on its own queue with a message reason, while the local side above
        // got null.
        peer?._queue.Async(() =>
        {
            if (peer._closed) return;
            peer._closed = true;
            var cb = peer.OnClose;
            peer.OnClose = null;
            cb?.Invoke("The other side closed the connection.");
        });
    }
}
