namespace Brarafen.Core;

// The host's pointer mailbox: newest move wins, never two reach the platform at once, and a release can never overtake
// the press it ends. MouseMoveDeliverer from the macOS tree (09b3a2e2f1d8ff9567070e4641fd9c7050d3491a), single consumer.
public sealed class HoverInputMailbox
{
    // Hops onto the injection queue; the box never touches the OS itself. The queue's FIFO is what orders a move wave
    // against a press and a release, so the box gates admission and the queue keeps the order.
    readonly Action<Action> _schedule;
    readonly Action<InputEvent> _deliver;
    readonly object _lock = new();
    readonly HashSet<MouseButton> _buttons = new();
    InputEvent? _pending;
    // A drain is already scheduled. Without this, every move inside the drain's hop window scheduled another drain and
    // re-POSTED the same kept move - on a saturated GCD pool the backlog grew faster than it drained, and a hover stream
    // pinned the pool (84df2a7ce4814dba1edf6d33903f39500c1246c7).
    bool _scheduled;
    // Bumps when a release retools the box; a drain that hops after the generation moved finds its ticket gone and goes
    // quiet, so it can never write a move over the release that overtook it.
    ulong _generation;

    public HoverInputMailbox(Action<Action> schedule, Action<InputEvent> deliver)
    {
        _schedule = schedule;
        _deliver = deliver;
    }

    public void Offer(InputEvent e)
    {
        lock (_lock)
        {
            // Only buttonless moves coalesce. While any button is held, each move takes the
            // ordered path below and none is dropped.
            if (e.Kind == InputKind.MouseMove && _buttons.Count == 0)
            {
                _pending = e;                       // overwrite: newest position wins
                // The drain that is already queued reads _pending when it runs, so it delivers
                // this newer position.
                if (_scheduled)
                {
                    return;
                }
                _scheduled = true;
                // The ticket pins this drain to the current generation. Any ordered event that
                // arrives later invalidates it.
                var ticket = _generation;
                _schedule(() => Drain(ticket));
                return;
            }
            // Absolute moves still ride this ordering lane while a button is down: dragging onto the macOS menu bar arms
            // its spring-loaded top edge from the POSITION, and that attention has no delta form. The release cannot pass
            // it - both hop the same serial queue in arrival order.
            var pending = _pending;
            // The kept move is taken here and delivered just ahead of e. Bumping the generation
            // disarms the queued drain so the move is not sent twice, and clearing _scheduled lets
            // the next move schedule a fresh drain.
            _pending = null;
            _scheduled = false;
            _generation++;
            if (e.Kind == InputKind.MouseDown)
            {
                // A repeated press of the same button is recorded once, and an up for a button
                // that is not held changes nothing.
                _buttons.Add(e.Button);
            }
            else if (e.Kind == InputKind.MouseUp)
            {
                _buttons.Remove(e.Button);
            }
            else if (e.Kind == InputKind.ReleaseAll)
            {
                _buttons.Clear();                   // the lane retired every held button under this same lock
            }
            // Scheduling happens under the lock, so ordered actions enter the queue in the same
            // order their generations were bumped.
            _schedule(() =>
            {
                if (pending is { } p)
                {
                    _deliver(p);
                }
                _deliver(e);                        // the release follows the move it supersedes
            });
        }
    }

    void Drain(ulong ticket)
    {
        InputEvent? e;
        lock (_lock)
        {
            if (_generation != ticket)
            {
                return;                             // a release retooled the box; whatever is kept belongs to it
            }
            e = _pending;
            _pending = null;
            _scheduled = false;                     // a move landing after this offers again and schedules a fresh drain
        }
        // Delivery runs outside the lock, so a slow injection never blocks Offer.
        if (e is { } move)
        {
            _deliver(move);
        }
    }
}
