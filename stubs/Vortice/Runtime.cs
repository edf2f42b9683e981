// Stand-in for SharpGen.Runtime (the COM plumbing under Vortice), for net48 under Mono.
// Objects of this stand-in are plain managed objects. When code asks for one's NativePointer it
// gets a real IUnknown (made by the ole32 stand-in, stubs/win32/ole32.c), so the pointer can be
// passed to Marshal.QueryInterface, and a wrapper rebuilt from it finds the same object again.
// A native pointer this stand-in did not hand out is a COM object the ole32 stand-in created by
// CLSID, which the wrapper's constructor turns into the managed object that CLSID stands for.
using System.Runtime.InteropServices;

namespace SharpGen.Runtime;

public readonly struct Result(int code) : IEquatable<Result>
{
    public int Code { get; } = code;
    public bool Success => Code >= 0;
    public bool Failure => Code < 0;
    public static readonly Result Ok = new(0);
    public static readonly Result Fail = new(unchecked((int)0x80004005));
    public void CheckError() { if (Failure) throw new SharpGenException(this); }
    public bool Equals(Result other) => Code == other.Code;
    public override bool Equals(object? obj) => obj is Result r && Equals(r);
    public override int GetHashCode() => Code;
    public static bool operator ==(Result a, Result b) => a.Code == b.Code;
    public static bool operator !=(Result a, Result b) => a.Code != b.Code;
    public static implicit operator Result(int code) => new(code);
    public override string ToString() => $"HRESULT 0x{Code:X8}";
}

public sealed class SharpGenException(Result result, string? message = null)
    : Exception(message ?? result.ToString())
{
    public Result ResultCode { get; } = result;
}

public class ComObject : IDisposable
{
    static readonly Dictionary<IntPtr, ComObject> Issued = new();

    /// <summary>The object a pointer handed out by <see cref="NativePointer"/> stands for.</summary>
    protected static ComObject? Find(IntPtr pointer)
    {
        lock (Issued) return Issued.TryGetValue(pointer, out var o) ? o : null;
    }

    IntPtr _pointer;

    protected ComObject() { }

    /// <summary>A wrapper around a native pointer; the wrappers that can be built from one say what it stands for.</summary>
    protected ComObject(IntPtr pointer) => _pointer = pointer;

    public IntPtr NativePointer
    {
        get
        {
            lock (Issued)
            {
                if (_pointer == IntPtr.Zero)
                {
                    var unknown = IUnknown;
                    var ours = ManagedClass;
                    Marshal.ThrowExceptionForHR(CoCreateInstance(ref ours, IntPtr.Zero, 1, ref unknown, out _pointer));
                    Issued[_pointer] = this;
                    Created(_pointer);
                }
                return _pointer;
            }
        }
    }

    static Guid IUnknown = new("00000000-0000-0000-c000-000000000046");
    static readonly Guid ManagedClass = new("5b4cd3a1-1f6e-4a37-9d1e-0c2f6a4b7e90");

    [DllImport("ole32.dll")]
    static extern int CoCreateInstance(ref Guid clsid, IntPtr outer, uint context, ref Guid iid, out IntPtr unknown);

    public T QueryInterface<T>() where T : ComObject => QueryInterfaceOrNull<T>() ?? throw new InvalidCastException($"No such interface: {typeof(T).Name}.");

    public T? QueryInterfaceOrNull<T>() where T : ComObject => Query(typeof(T)) as T;

    /// <summary>Called once the object has its native IUnknown.</summary>
    protected virtual void Created(IntPtr unknown) { }

    /// <summary>Another interface of the same object; by default the object itself when it is one.</summary>
    protected virtual ComObject? Query(Type type) => type.IsInstanceOfType(this) ? this : null;

    public virtual void Dispose() { }
}
