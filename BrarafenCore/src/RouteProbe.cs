namespace Brarafen.Core;

/// <summary>
/// Whether one address for a computer actually answers.
///
/// Everything goes through the one queue. The attempt, its timeout and a
/// cancellation are each a separate step on that queue, which settles
/// the answer once and never again - so nothing is counted twice and nothing
/// is dropped because two things happened at the same moment.
///
/// The transport is created and driven by that queue: its handlers are set
/// there and run on it too.
/// </summary>
public static class RouteProbe
{
    /// <summary>
    /// Whether <paramref name="target"/> answers within
    /// <paramref name="timeout"/> seconds - and says nothing else, because
    /// the connection is thrown away. For reading it, <see cref="OpenAsync"/>
    /// keeps it on its queue instead.
    /// </summary>
    public static async Task<bool> AnswersAsync(ConnectTarget target, double timeout, CancellationToken cancel = default)
    {
        // The route is opened and then thrown away, so only whether it got ready is reported.
        var route = await OpenAsync(target, timeout, cancel).ConfigureAwait(false);
        if (route is null) return false;
        route.Discard();
        return true;
    }

    /// <summary>
    /// Opens <paramref name="target"/> and returns it once it is ready,
    /// or null when it does not answer within <paramref name="timeout"/>
    /// seconds or closes first. Cancelling it gives back null.
    /// </summary>
    /// <remarks>
    /// The connection is handed over together with its queue in a
    /// <see cref="ReadyRoute"/>.
    /// </remarks>
    public static Task<ReadyRoute?> OpenAsync(ConnectTarget target, double timeout, CancellationToken cancel = default)
    {
        // Continuations run asynchronously so that the awaiting code never runs inline on the
        // queue, inside a settle step.
        var answer = new TaskCompletionSource<ReadyRoute?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var queue = new SerialQueue("brarafen.viewer", ThreadPriority.AboveNormal);
        ITransport? t = null;
        bool settled = false;

        void settleAlreadyOnQueue(bool ok)
        {
            // The settled flag is only read and written on the queue. Whichever step comes first
            // decides the answer, and every later one returns here.
            if (settled) return;
            settled = true;
            if (t is null) { answer.TrySetResult(null); return; }
            // The handlers are cleared so that a later ready or close from this transport cannot
            // re-enter once it is handed over or closed.
            t.OnReady = null;
            t.OnClose = null;
            if (ok) { answer.TrySetResult(new ReadyRoute(target, t, queue)); return; }
            t.Close();
            // The queue is not disposed right away, because this step is itself running on it.
            queue.After(15, queue.Dispose);
            answer.TrySetResult(null);
        }

        queue.Async(() => // the attempt, timeout and cancellation never overlap
        {
            t = target switch
            {
                ConnectTarget.Nearby n => new TcpTransport(n.Host, n.Port, queue, "Local network"),
                ConnectTarget.Direct d => new TcpTransport(d.Host, d.Port, queue, "Direct"),
                ConnectTarget.PrivateNetwork p => new VpnTransport(p.Host, p.Port, p.Bridge, queue),
                _ => null,
            };
            // An unrecognised target kind settles as no answer and takes its queue down with it.
            if (t is null) { settleAlreadyOnQueue(false); queue.Dispose(); return; }
            t.OnReady = () => settleAlreadyOnQueue(true);
            t.OnClose = _ => settleAlreadyOnQueue(false);
            t.Start();
            // The timeout is counted from the start of the attempt, on the same queue, so it can
            // never overlap a ready or close.
            queue.After(timeout, () => settleAlreadyOnQueue(false));
        });
        // Cancellation is also turned into a step on the queue. The attempt was queued first, so
        // even a token that is already cancelled finds the transport created and closes it.
        cancel.Register(() => queue.Async(() => settleAlreadyOnQueue(false)));
        return answer.Task;
    }
}
