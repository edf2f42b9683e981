namespace Brarafen.Core;

/// <summary>
/// The one way to decide which route to a computer to use: every candidate
/// tried together, preferring one on the local network.
///
/// A route that is not local wins only once the local candidates have all
/// failed or a short grace period has passed.
/// </summary>
public static class RouteRace
{
    public sealed record Winner(ReadyRoute Route, bool Local);

    /// <summary>The connected route - keep this one - and whether it is local.</summary>
    public static async Task<Winner?> RunAsync(
        IReadOnlyList<ConnectTarget> local, IReadOnlyList<ConnectTarget> others,
        CancellationToken cancel = default,
        double localTimeout = 0.7, double otherTimeout = 3, double grace = 0.35)
    {
        if (local.Count == 0 && others.Count == 0) return null;

        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        var localTasks = local.Select(t => RouteProbe.OpenAsync(t, localTimeout, stop.Token)).ToList();
        var all = localTasks.Concat(others.Select(t => RouteProbe.OpenAsync(t, otherTimeout, stop.Token))).ToList();

        ReadyRoute? winner = null;
        Winner? result = null;
        try
        {
            // With no local candidates there is nothing to wait for, so the grace period is over
            // from the start.
            var graceTask = local.Count > 0 ? Task.Delay(TimeSpan.FromSeconds(grace), stop.Token) : Task.CompletedTask;
            var pending = new List<Task>(all) { graceTask };
            ReadyRoute? held = null;
            int localLeft = local.Count;
            bool graceOver = local.Count == 0;

            while (pending.Count > 0)
            {
                var done = await Task.WhenAny(pending).ConfigureAwait(false);
                pending.Remove(done);
                // Only the caller's own token ends the race here. The linked source is cancelled
                // only on the way out.
                if (cancel.IsCancellationRequested) return null;

                if (ReferenceEquals(done, graceTask)) graceOver = true;
                else
                {
                    var r = ((Task<ReadyRoute?>)done).Result;
                    // Only membership in the local list decides locality. The first local route
                    // that connects wins at once, even over a route that is already held.
                    if (localTasks.IndexOf((Task<ReadyRoute?>)done) >= 0)
                    {
                        if (r is not null) { winner = r; return result = new(r, Local: true); }
                        localLeft--;
                    }
                    else if (r is not null && held is null) held = r;
                }
                // With the defaults, a non-local route that is ready at 0.2s is held until 0.35s,
                // unless a local one connects first. If every local candidate fails sooner, it
                // wins as soon as the last one does.
                if (held is not null && (graceOver || localLeft == 0))
                {
                    winner = held;
                    return result = new(held, Local: false);
                }
            }
            // Every candidate failed.
            return null;
        }
        catch (OperationCanceledException) { return null; }
        finally
        {
            // Cancelling stops the probes still running. Any route that connects anyway, other
            // than the winner, is discarded when it arrives.
            stop.Cancel();
            foreach (var t in all) t.ContinueWith(x =>
            {
                if (x.Status == TaskStatus.RanToCompletion && x.Result is { } r && !ReferenceEquals(result?.Route, r)) r.Discard();
            }, TaskScheduler.Default);
        }
    }
}
