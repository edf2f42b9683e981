// Stand-in for Vortice.MediaFoundation: attributes, media types, samples and memory buffers in
// managed memory, and the transform interface whose work is done by the stand-in codec in
// Codec.cs. Transform enumeration finds the one software H.264 encoder this stand-in provides;
// Windows' H.264 decoder, created by its CLSID through COM, is the stand-in decoder.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
}

public static class VideoFormatGuids
{
    public static readonly Guid NV12 = new("3231564e-0000-0010-8000-00aa00389b71");
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");
}

public static class TransformCategoryGuids
{
    public static readonly Guid VideoDecoder = new("d6c02d4b-6833-45b4-971a-05a4b04bab91");
    public static readonly Guid VideoEncoder = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
}

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid Mpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    public static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
}

public static class TransformAttributeKeys
{
    public static readonly Guid MftFriendlyNameAttribute = new("314ffbae-5b41-4c95-9c19-4e7d586face3");
    public static readonly Guid TransformAsync = new("f81a699a-649a-497d-8c73-29f8fed6ad7a");
    public static readonly Guid TransformAsyncUnlock = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");
}

public static class SampleAttributeKeys
{
    public static readonly Guid CleanPoint = new("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");
}

public static class ResultCode
{
    public static readonly Result TransformTypeNotSet = new(unchecked((int)0xC00D6D60));
    public static readonly Result TransformStreamChange = new(unchecked((int)0xC00D6D61));
    public static readonly Result TransformNeedMoreInput = new(unchecked((int)0xC00D6D72));
    internal static readonly Result AttributeNotFound = new(unchecked((int)0xC00D36E6));
    internal static readonly Result NoMoreTypes = new(unchecked((int)0xC00D36B9));
}

public enum VideoInterlaceMode { Unknown = 0, Progressive = 2 }
public enum TMessageType { CommandFlush = 0, CommandDrain = 1, NotifyBeginStreaming = 0x10000000, NotifyEndStreaming = 0x10000001, NotifyEndOfStream = 0x10000002, NotifyStartOfStream = 0x10000003 }
[Flags] public enum ProcessOutputFlags { None = 0 }
[Flags] public enum ProcessOutputStatus { None = 0 }
/// <summary>The bits of <see cref="OutputStreamInfo.Flags"/>, a plain DWORD as in the real struct.</summary>
public static class OutputStreamInfoFlags { public const int ProvidesSamples = 0x100, CanProvideSamples = 0x200; }
public enum MediaEventTypes { TransformNeedInput = 601, TransformHaveOutput = 602 }

public struct RegisterTypeInfo { public Guid GuidMajorType, GuidSubtype; }
public struct OutputStreamInfo { public int Flags; public int Size, Alignment; }

public struct OutputDataBuffer
{
    public int StreamID;
    public IMFSample? Sample;
    public int Status;
    public IMFCollection? Events;
}

public sealed class IMFCollection : ComObject { }

public class IMFAttributes : ComObject
{
    readonly Dictionary<Guid, object> _values = new();

    protected IMFAttributes() { }
    protected IMFAttributes(IntPtr pointer) : base(pointer) { }

    void Put(Guid key, object value) { lock (_values) _values[key] = value; }

    T Get<T>(Guid key)
    {
        // A missing key and a value stored under another type both throw with AttributeNotFound
        // here, whereas Media Foundation reports a type mismatch as MF_E_INVALIDTYPE.
        lock (_values)
            return _values.TryGetValue(key, out var v) && v is T t ? t : throw new SharpGenException(ResultCode.AttributeNotFound);
    }

    public void Set(Guid key, Guid value) => Put(key, value);
    public void Set(Guid key, uint value) => Put(key, value);
    public void Set(Guid key, ulong value) => Put(key, value);
    public void Set(Guid key, string value) => Put(key, value);
    public void Set(Guid key, byte[] value) => Put(key, value);
    public uint GetUInt32(Guid key) => Get<uint>(key);
    public ulong GetUInt64(Guid key) => Get<ulong>(key);
    public Guid GetGUID(Guid key) => Get<Guid>(key);
    public string GetString(Guid key) => Get<string>(key);
    public byte[] GetBlob(Guid key) => Get<byte[]>(key);

    internal void CopyTo(IMFAttributes other) { lock (_values) foreach (var v in _values) other.Put(v.Key, v.Value); }
}

public sealed class IMFMediaType : IMFAttributes
{
    internal IMFMediaType() { }
}

public class IMF2DBuffer : ComObject
{
    /// <summary>
    /// Locking always throws here, unlike Media Foundation's 2D buffers, which give their first
    /// scan line and pitch.
    /// </summary>
    public void Lock2D(out IntPtr scanline0, out int pitch) => throw new NotSupportedException();
    public void Unlock2D() { }
}

/// <summary>Unmanaged memory shared by every reference to the buffer; freed with the last one.</summary>
public sealed class IMFMediaBuffer : ComObject
{
    sealed class Memory(int size)
    {
        public readonly IntPtr Pointer = Marshal.AllocHGlobal(Math.Max(1, size));
        public readonly int Size = size;
        public int Current, References = 1;
    }

    readonly Memory _memory;
    bool _released;

    internal IMFMediaBuffer(int size) => _memory = new Memory(size);
    IMFMediaBuffer(Memory memory) { _memory = memory; lock (memory) memory.References++; }

    /// <summary>Another reference to the same memory.</summary>
    internal IMFMediaBuffer AddReference() => new(_memory);

    public int MaxLength => _memory.Size;
    public int CurrentLength
    {
        get => _memory.Current;
        set => _memory.Current = value >= 0 && value <= _memory.Size ? value : throw new ArgumentOutOfRangeException(nameof(value));
    }

    public void Lock(out IntPtr data, out int maxLength, out int currentLength)
    {
        // No lock count is kept here, and Unlock does nothing; the pointer stays valid until the
        // last reference is disposed.
        data = _memory.Pointer; maxLength = _memory.Size; currentLength = _memory.Current;
    }

    public void Unlock() { }

    public override void Dispose()
    {
        if (_released) return;
        _released = true;
        lock (_memory) if (--_memory.References > 0) return;
        Marshal.FreeHGlobal(_memory.Pointer);
    }
}

public sealed class IMFSample : IMFAttributes
{
    readonly List<IMFMediaBuffer> _buffers = new();

    internal IMFSample() { }

    public long SampleTime { get; set; }
    public long SampleDuration { get; set; }
    public int BufferCount => _buffers.Count;

    public void AddBuffer(IMFMediaBuffer buffer) => _buffers.Add(buffer.AddReference());

    public IMFMediaBuffer GetBufferByIndex(int index) => _buffers[index].AddReference();

    public IMFMediaBuffer ConvertToContiguousBuffer()
    {
        if (_buffers.Count == 1) return _buffers[0].AddReference();
        var joined = new IMFMediaBuffer(_buffers.Sum(b => b.CurrentLength));
        int at = 0;
        foreach (var b in _buffers)
        {
            b.Lock(out var source, out _, out var length);
            joined.Lock(out var target, out _, out _);
            var bytes = new byte[length];
            Marshal.Copy(source, bytes, 0, length);
            Marshal.Copy(bytes, 0, target + at, length);
            at += length;
        }
        joined.CurrentLength = at;
        return joined;
    }

    public override void Dispose()
    {
        foreach (var b in _buffers) b.Dispose();
        _buffers.Clear();
    }
}

public sealed class IMFMediaEvent : ComObject
{
    public MediaEventTypes EventType { get; internal set; }
}

public sealed class IMFMediaEventGenerator : ComObject
{
    /// <summary>
    /// This always throws, because no transform here is asynchronous and none queues events.
    /// </summary>
    public IMFMediaEvent GetEvent(int flags) => throw new NotSupportedException("The stand-in transforms are synchronous.");
}

public sealed class IMFShutdown : ComObject
{
    public void Shutdown() { }
}

/// <summary>A transform wrapper; what it does is the stand-in codec behind it.</summary>
[Guid("bf94c121-5b05-4e6f-8000-ba598961414d")]
public sealed class IMFTransform : IMFAttributes
{
    internal readonly TransformCore Core;
    readonly IntPtr _native;

    internal IMFTransform(TransformCore core) => Core = core;

    /// <summary>
    /// A pointer from this stand-in is the same transform again; a native one is the COM object
    /// that ole32's stand-in made, whose CLSID (at offset 16) names the transform it stands for.
    /// </summary>
    public IMFTransform(IntPtr pointer) : base(pointer)
    {
        if (Find(pointer) is IMFTransform known) { Core = known.Core; return; }
        var clsid = new byte[16];
        Marshal.Copy(pointer + 16, clsid, 0, 16);
        Core = TransformCore.ForClass(new Guid(clsid));
        _native = pointer;
    }

    /// <summary>An encoder answers for ICodecAPI: its SetValue calls come back here.</summary>
    protected override void Created(IntPtr unknown)
    {
        if (Core is H264EncoderCore) StandInSetCodecApi(unknown, CodecSetValue);
    }

    delegate int SetValueCallback(IntPtr unknown, ref Guid api, IntPtr variant);
    static readonly SetValueCallback CodecSetValue = (IntPtr unknown, ref Guid api, IntPtr variant) =>
    {
        if (Find(unknown) is not IMFTransform { Core: H264EncoderCore encoder }) return unchecked((int)0x80004005);
        // The VARIANT's type, then its value 8 bytes in: the numbers and booleans ICodecAPI takes.
        ulong? value = Marshal.ReadInt16(variant) switch
        {
            3 or 19 => (uint)Marshal.ReadInt32(variant + 8),        // VT_I4, VT_UI4
            11 => Marshal.ReadInt16(variant + 8) != 0 ? 1u : 0u,     // VT_BOOL
            20 or 21 => (ulong)Marshal.ReadInt64(variant + 8),       // VT_I8, VT_UI8
            _ => null,
        };
        return value is { } v ? encoder.SetCodecValue(api, v) : unchecked((int)0x80070057); // E_INVALIDARG
    };

    [DllImport("ole32.dll")]
    static extern void StandInSetCodecApi(IntPtr unknown, SetValueCallback callback);

    public IMFAttributes Attributes => Core.Attributes;
    public void SetInputType(int stream, IMFMediaType type, int flags) => Core.SetInputType(type);
    public void SetOutputType(int stream, IMFMediaType type, int flags) => Core.SetOutputType(type);
    public IMFMediaType GetOutputAvailableType(int stream, int index) => Core.OutputAvailableType(index) ?? throw new SharpGenException(ResultCode.NoMoreTypes);
    public IMFMediaType GetOutputCurrentType(int stream) => Core.OutputCurrentType() ?? throw new SharpGenException(ResultCode.TransformTypeNotSet);
    public OutputStreamInfo GetOutputStreamInfo(int stream) => Core.OutputStreamInfo();
    /// <summary>
    /// The message's parameter is dropped.
    /// </summary>
    public void ProcessMessage(TMessageType message, nuint parameter) => Core.ProcessMessage(message);
    public void ProcessInput(int stream, IMFSample sample, int flags) => Core.ProcessInput(sample);
    /// <summary>
    /// The flags and count are ignored, and the status is always None.
    /// </summary>
    public Result ProcessOutput(ProcessOutputFlags flags, int count, ref OutputDataBuffer buffer, out ProcessOutputStatus status)
    {
        status = ProcessOutputStatus.None;
        return Core.ProcessOutput(ref buffer);
    }

    public override void Dispose()
    {
        if (_native != IntPtr.Zero) Marshal.Release(_native);
    }
}

public sealed class IMFActivate : IMFAttributes
{
    readonly Func<TransformCore>? _create;

    internal IMFActivate(string name, Func<TransformCore> create)
    {
        _create = create;
        Set(TransformAttributeKeys.MftFriendlyNameAttribute, name);
    }

    /// <summary>One of the activation objects MFTEnumEx handed out, by its pointer.</summary>
    public IMFActivate(IntPtr pointer) : base(pointer)
    {
        var known = Find(pointer) as IMFActivate ?? throw new ArgumentException("Not an activation object of this stand-in.");
        _create = known._create;
        known.CopyTo(this);
    }

    public T ActivateObject<T>() where T : ComObject => (T)(object)new IMFTransform(_create!());
}

public static class MediaFactory
{
    /// <summary>
    /// Nothing is started and the call always succeeds.
    /// </summary>
    public static Result MFStartup(bool lite) => Result.Ok;

    /// <summary>
    /// The transforms of a category for a subtype pair, as a CoTaskMem block of pointers. This
    /// stand-in has one software (synchronous) NV12 to H.264 encoder, and no hardware transforms.
    /// </summary>
    public static Result MFTEnumEx(Guid category, uint flags, RegisterTypeInfo? input, RegisterTypeInfo? output, out IntPtr array, out int count)
    {
        var found = new List<IMFActivate>();
        bool software = (flags & 1) != 0 || (flags & 7) == 0;
        // Only this NV12 to H.264 encoder is ever found, and only when software transforms are
        // asked for; decoder and hardware-only queries return a count of 0, where Media Foundation
        // lists the installed transforms.
        if (software && category == TransformCategoryGuids.VideoEncoder
            && input?.GuidSubtype == VideoFormatGuids.NV12 && output?.GuidSubtype == VideoFormatGuids.H264)
            found.Add(new IMFActivate("Skylight stand-in H.264 encoder", () => new H264EncoderCore()));
        count = found.Count;
        array = found.Count == 0 ? IntPtr.Zero : Marshal.AllocCoTaskMem(IntPtr.Size * found.Count);
        for (int i = 0; i < found.Count; i++) Marshal.WriteIntPtr(array, i * IntPtr.Size, found[i].NativePointer);
        return Result.Ok;
    }

    public static IMFMediaType MFCreateMediaType() => new();
    public static IMFSample MFCreateSample() => new();
    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => new(maxLength);

    public static Result MFSetAttributeSize(IMFAttributes attributes, Guid key, uint width, uint height)
    {
        attributes.Set(key, (ulong)width << 32 | height);
        return Result.Ok;
    }

    public static Result MFSetAttributeRatio(IMFAttributes attributes, Guid key, uint numerator, uint denominator) =>
        MFSetAttributeSize(attributes, key, numerator, denominator);

    public static Result MFGetAttributeSize(IMFAttributes attributes, Guid key, out uint width, out uint height)
    {
        ulong v = attributes.GetUInt64(key);
        width = (uint)(v >> 32); height = (uint)v;
        return Result.Ok;
    }
}
