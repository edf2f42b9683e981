namespace Brarafen.Core;

/// <summary>
/// A connected transport handed over from a probe or a race together with the queue it runs on.
/// Exactly one of <see cref="Take"/> and <see cref="Discard"/> has effect: the session that takes
/// it owns the transport; a route nobody takes is closed, and its queue ends with it unless a
/// session adopted the queue.
/// </summary>
public sealed class ReadyRoute(ConnectTarget target, ITransport transport, SerialQueue queue)
{
    int _settled;
    volatile bool _queueAdopted;

    public ConnectTarget Target => target;
    public SerialQueue Queue => queue;

    /// <summary>The session keeps running on this queue, so discarding the route must not end it.</summary>
    public void AdoptQueue() => _queueAdopted = true;

    /// <summary>The transport, once; null when it was already taken or discarded.</summary>
    public ITransport? Take() => Interlocked.Exchange(ref _settled, 1) == 0 ? transport : null;

    /// <summary>Closes a route nobody took. Safe from any thread.</summary>
    public void Discard()
    {
        if (Interlocked.Exchange(ref _settled, 1) != 0) return;
        queue.Async(() =>
        {
            transport.OnReady = null;
            transport.OnClose = null;
            transport.Close();
            // Later than the transport's own short teardown, which still posts to the queue.
            if (!_queueAdopted) queue.After(15, queue.Dispose);
        });
    }
}
