using System.Reflection;

namespace System.Runtime.CompilerServices;

/// <summary>
/// net48 lacks <c>GetSubArray</c>, which the compiler calls for <c>array[a..b]</c>. This source class
/// shadows the real RuntimeHelpers in this assembly, so it also offers what the compiler asks of the
/// real one (<c>OffsetToStringData</c>, for <c>fixed</c> over a string), read from it by reflection.
/// </summary>
internal static class RuntimeHelpers
{
    public static T[] GetSubArray<T>(T[] array, Range range)
    {
        var (offset, length) = range.GetOffsetAndLength(array.Length);
        var result = new T[length];
        Array.Copy(array, offset, result, 0, length);
        return result;
    }

    public static int OffsetToStringData { get; } = (int)typeof(object).Assembly
        .GetType("System.Runtime.CompilerServices.RuntimeHelpers")!
        .GetProperty(nameof(OffsetToStringData), BindingFlags.Public | BindingFlags.Static)!.GetValue(null)!;
}
