namespace Brarafen.Platform;

/// <summary>
/// Keeps Windows from sleeping (and, with displayOn, the screen from turning off) until disposed.
/// SetThreadExecutionState holds per thread, so each holder keeps a thread of its own for it.
/// </summary>
public sealed class KeepAwake : IDisposable
{
    readonly ManualResetEventSlim _released = new();

    public KeepAwake(bool displayOn)
    {
        uint state = Native.EsContinuous | Native.EsSystemRequired | (displayOn ? Native.EsDisplayRequired : 0);
        new Thread(() =>
        {
            Native.SetThreadExecutionState(state);
            _released.Wait();
            Native.SetThreadExecutionState(Native.EsContinuous);
        }) { IsBackground = true, Name = "keep-awake" }.Start();
    }

    /// <summary>Wakes the display now and resets the idle timers, once.</summary>
    public static void Nudge() => Native.SetThreadExecutionState(Native.EsSystemRequired | Native.EsDisplayRequired);

    public void Dispose() => _released.Set();
}
