using System.Diagnostics;

namespace Brarafen.Core;

/// <summary>Codec timestamps: microseconds since this type was first used in the process, plus one
/// second. Monotonic (from Stopwatch) within a process.</summary>
public static class Timestamp
{
    /// <summary>
    /// Elapsed ticks are scaled to microseconds and offset by one second. For example, 2.5 ms after
    /// Origin gives 1,002,500, so values never start at zero.
    /// </summary>
    static readonly long Origin = Stopwatch.GetTimestamp();

    /// <summary>Now, as microseconds since the process origin plus one second (cannot go backwards
    /// within a process).</summary>
    public static ulong Now() =>
        (ulong)((Stopwatch.GetTimestamp() - Origin) * 1_000_000.0 / Stopwatch.Frequency) + 1_000_000UL;
}
