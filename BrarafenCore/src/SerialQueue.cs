namespace Brarafen.Core;

/// <summary>
/// One dedicated thread running posted work strictly in order. Async always enqueues, even when
/// called from the queue itself, so a handler never re-enters. Timers post their action to the
/// same queue, so everything a session does happens one step at a time.
/// </summary>
public sealed class SerialQueue : IDisposable
{
    readonly object _lock = new();
    readonly Queue<Action> _work = new();
    /// <summary>Timed work by due time (Stopwatch ticks), then by order of posting.</summary>
    readonly SortedDictionary<(long Due, long Order), Action> _timers = new();
    long _order;
    bool _disposed;
    readonly Thread _thread;

    public string Label { get; }

    public SerialQueue(string label, ThreadPriority priority = ThreadPriority.Normal)
    {
        Label = label;
        _thread = new Thread(Run) { IsBackground = true, Name = label, Priority = priority };
        _thread.Start();
    }

    public void Async(Action action)
    {
        lock (_lock)
        {
            if (_disposed) return;
            _work.Enqueue(action);
            Monitor.Pulse(_lock);
        }
    }

    /// <summary>Runs <paramref name="action"/> on the queue after <paramref name="seconds"/> (fractions of a millisecond included).</summary>
    public void After(double seconds, Action action) => Schedule(seconds, action);

    /// <summary>Runs <paramref name="action"/> after <paramref name="first"/> and then every <paramref name="interval"/> until disposed.</summary>
    public IDisposable Every(TimeSpan first, TimeSpan interval, Action action)
    {
        var timer = new RepeatingTimer();
        void Tick()
        {
            if (timer.Stopped) return;
            action();
            if (!timer.Stopped) Schedule(interval.TotalSeconds, Tick);
        }
        Schedule(first.TotalSeconds, Tick);
        return timer;
    }

    sealed class RepeatingTimer : IDisposable
    {
        volatile bool _stopped;
        public bool Stopped => _stopped;
        public void Dispose() => _stopped = true;
    }

    void Schedule(double seconds, Action action)
    {
        long due = System.Diagnostics.Stopwatch.GetTimestamp()
            + (long)(Math.Max(0, seconds) * System.Diagnostics.Stopwatch.Frequency);
        lock (_lock)
        {
            if (_disposed) return;
            _timers.Add((due, _order++), action);
            Monitor.Pulse(_lock);
        }
    }

    /// <summary>Stops the queue; work already posted is dropped, and so is anything posted later. Safe from inside an item.</summary>
    public void Dispose()
    {
        lock (_lock)
        {
            _disposed = true;
            _work.Clear();
            _timers.Clear();
            Monitor.Pulse(_lock);
        }
    }

    void Run()
    {
        while (true)
        {
            Action? next = null;
            lock (_lock)
            {
                while (next == null)
                {
                    if (_disposed) return;
                    long now = System.Diagnostics.Stopwatch.GetTimestamp();
                    // Timers that are due join the work queue in due order, behind what is already there.
                    while (_timers.Count > 0 && _timers.Keys.First().Due <= now)
                    {
                        var key = _timers.Keys.First();
                        _work.Enqueue(_timers[key]);
                        _timers.Remove(key);
                    }
                    if (_work.Count > 0) { next = _work.Dequeue(); break; }
                    if (_timers.Count == 0) { Monitor.Wait(_lock); continue; }
                    long wait = _timers.Keys.First().Due - now;
                    double ms = wait * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                    // Under a millisecond the thread yields instead of sleeping, so short delays
                    // are kept as closely as the platform allows.
                    if (ms >= 1) Monitor.Wait(_lock, TimeSpan.FromMilliseconds(ms));
                    else { Monitor.Exit(_lock); try { Thread.Yield(); } finally { Monitor.Enter(_lock); } }
                }
            }
            try { next(); }
            catch (Exception e) { Log.Error($"{Label}: {e}"); }
        }
    }
}
