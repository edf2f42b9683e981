using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Brarafen;

/// <summary>Static members newer frameworks have and net48 lacks, one block per type.</summary>
internal static class NuintCompat
{
    extension(nuint)
    {
        public static nuint Zero => 0;
    }
}

internal static class MarshalCompat
{
    extension(Marshal)
    {
        /// <summary>QueryInterface with the IID passed by reference, as net48 takes it.</summary>
        public static int QueryInterface(IntPtr unknown, in Guid iid, out nint result)
        {
            var copy = iid;
            int hr = Marshal.QueryInterface(unknown, ref copy, out var p);
            result = p;
            return hr;
        }
    }
}

internal static class ArrayCompat
{
    extension(Array)
    {
        public static void Fill<T>(T[] array, T value, int startIndex, int count)
        {
            for (int i = startIndex; i < startIndex + count; i++) array[i] = value;
        }
    }
}

internal static class StopwatchCompat
{
    extension(Stopwatch)
    {
        public static TimeSpan GetElapsedTime(long startingTimestamp) =>
            TimeSpan.FromSeconds((Stopwatch.GetTimestamp() - startingTimestamp) / (double)Stopwatch.Frequency);
    }
}
