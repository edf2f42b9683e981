// The stand-in "H.264" codec behind the encoder and decoder transforms. It is not H.264: each
// NV12 picture is deflated (a keyframe whole, any other frame as its difference from the last)
// and carried in Annex-B NAL units of H.264's types (SPS with the picture size, PPS, IDR or
// non-IDR slice), with emulation-prevention bytes, so the program's own H264 framing code
// splits, forwards and reassembles them as it would real H.264.
using System.IO.Compression;
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

internal abstract class TransformCore
{
    public static readonly Guid H264DecoderClass = new("62CE7E72-4C71-4d20-B15D-452831A87D9D");

    public static TransformCore ForClass(Guid clsid) => clsid == H264DecoderClass
        ? new H264DecoderCore()
        : throw new COMException("Class not registered", unchecked((int)0x80040154));

    public readonly IMFAttributes Attributes = MediaFactory.MFCreateMediaType();
    protected int Width, Height;
    protected readonly Queue<(byte[] Data, bool Key, long Time)> Ready = new();

    public virtual void SetInputType(IMFMediaType type) { }
    public virtual void SetOutputType(IMFMediaType type) { }
    public abstract IMFMediaType? OutputAvailableType(int index);
    public abstract IMFMediaType? OutputCurrentType();
    public abstract OutputStreamInfo OutputStreamInfo();
    public abstract void ProcessInput(IMFSample sample);

    public virtual void ProcessMessage(TMessageType message)
    {
        if (message == TMessageType.CommandFlush) Ready.Clear();
    }

    protected static bool Size(IMFMediaType type, out int width, out int height)
    {
        try
        {
            MediaFactory.MFGetAttributeSize(type, MediaTypeAttributeKeys.FrameSize, out var w, out var h);
            width = (int)w; height = (int)h;
            return true;
        }
        catch (SharpGenException) { width = height = 0; return false; }
    }

    protected static byte[] Bytes(IMFSample sample)
    {
        using var buffer = sample.ConvertToContiguousBuffer();
        buffer.Lock(out var data, out _, out var length);
        var bytes = new byte[length];
        Marshal.Copy(data, bytes, 0, length);
        return bytes;
    }

    /// <summary>The next ready output, written into the caller's sample; NeedMoreInput when there is none.</summary>
    public virtual Result ProcessOutput(ref OutputDataBuffer output)
    {
        if (Ready.Count == 0) return ResultCode.TransformNeedMoreInput;
        if (output.Sample is not { } sample) return Result.Fail;
        var (data, key, time) = Ready.Peek();
        using var buffer = sample.GetBufferByIndex(0);
        if (buffer.MaxLength < data.Length) return new Result(unchecked((int)0xC00D36B1)); // MF_E_BUFFERTOOSMALL
        Ready.Dequeue();
        buffer.Lock(out var target, out _, out _);
        Marshal.Copy(data, 0, target, data.Length);
        buffer.CurrentLength = data.Length;
        sample.SampleTime = time;
        sample.Set(SampleAttributeKeys.CleanPoint, key ? 1u : 0u);
        return Result.Ok;
    }

    protected static byte[] Deflate(byte[] data)
    {
        using var output = new MemoryStream();
        using (var z = new DeflateStream(output, CompressionLevel.Fastest, true)) z.Write(data, 0, data.Length);
        return output.ToArray();
    }

    protected static byte[] Inflate(byte[] data, int length)
    {
        var result = new byte[length];
        using var z = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress);
        int read = 0, n;
        while (read < length && (n = z.Read(result, read, length - read)) > 0) read += n;
        if (read != length) throw new InvalidDataException("A picture was cut short.");
        return result;
    }
}

/// <summary>
/// NV12 in, Annex-B out; synchronous, one output per input. Through ICodecAPI it takes a forced
/// keyframe, a keyframe interval and a mean bitrate: a picture whose deflated size exceeds its
/// share of the bitrate is sent with the low bits of its samples dropped, the fewest that fit.
/// </summary>
internal sealed class H264EncoderCore : TransformCore
{
    static readonly Guid ForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");
    static readonly Guid GopSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    static readonly Guid MeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");

    byte[]? _previous;
    IMFMediaType? _output, _input;
    bool _forceKey;
    uint _gop, _sinceKey, _bitrate, _fps = 30;

    public int SetCodecValue(Guid api, ulong value)
    {
        if (api == ForceKeyFrame) _forceKey = value != 0;
        else if (api == GopSize) _gop = (uint)value;
        else if (api == MeanBitRate) _bitrate = (uint)value;
        // Low latency, rate control mode, B-frames and quality/speed change nothing here.
        return 0;
    }

    public override void SetOutputType(IMFMediaType type)
    {
        if (!Size(type, out Width, out Height) || Width <= 0 || Height <= 0 || (Width | Height) % 2 != 0)
            throw new SharpGenException(new Result(unchecked((int)0xC00D36B4)), "Unsupported frame size."); // MF_E_INVALIDMEDIATYPE
        try { MediaFactory.MFGetAttributeSize(type, MediaTypeAttributeKeys.FrameRate, out var rate, out var per); _fps = Math.Max(1, rate / Math.Max(1, per)); }
        catch (SharpGenException) { }
        try { _bitrate = type.GetUInt32(MediaTypeAttributeKeys.AvgBitrate); }
        catch (SharpGenException) { }
        _output = type;
    }

    public override void SetInputType(IMFMediaType type)
    {
        if (_output == null) throw new SharpGenException(ResultCode.TransformTypeNotSet);
        if (type.GetGUID(MediaTypeAttributeKeys.Subtype) != VideoFormatGuids.NV12 || !Size(type, out var w, out var h) || w != Width || h != Height)
            throw new SharpGenException(new Result(unchecked((int)0xC00D36B4)), "The input must be NV12 at the output's size.");
        _input = type;
    }

    public override IMFMediaType? OutputAvailableType(int index) => index == 0 ? _output : null;
    public override IMFMediaType? OutputCurrentType() => _output;
    public override OutputStreamInfo OutputStreamInfo() => new() { Size = Width * Height * 3 / 2 + 4096 };

    public override void ProcessInput(IMFSample sample)
    {
        if (_input == null) throw new SharpGenException(ResultCode.TransformTypeNotSet);
        var frame = Bytes(sample);
        if (frame.Length != Width * Height * 3 / 2) throw new ArgumentException("The sample is not one NV12 picture of the set size.");
        bool key = _previous == null || _forceKey || (_gop > 0 && _sinceKey + 1 >= _gop);
        _forceKey = false;
        _sinceKey = key ? 0 : _sinceKey + 1;
        // A keyframe may take eight pictures' share of the bitrate; 0 is no limit.
        long budget = _bitrate == 0 ? long.MaxValue : _bitrate / 8 / _fps * (key ? 8 : 1);
        byte[] picture = frame, payload = [];
        for (int dropped = 0; dropped <= 6; dropped += 2)
        {
            picture = Reduce(frame, dropped);
            if (key) payload = Deflate(picture);
            else
            {
                var difference = new byte[picture.Length];
                for (int i = 0; i < picture.Length; i++) difference[i] = (byte)(picture[i] ^ _previous![i]);
                payload = Deflate(difference);
            }
            if (payload.Length <= budget) break;
        }
        var w = new MemoryStream();
        if (key)
        {
            Nal(w, 0x67, [(byte)(Width >> 8), (byte)Width, (byte)(Height >> 8), (byte)Height]);  // SPS
            Nal(w, 0x68, [0xCE]);                                                                // PPS
        }
        Nal(w, key ? (byte)0x65 : (byte)0x41, payload);                                          // IDR or non-IDR slice
        // The next difference is taken against what the decoder will hold.
        _previous = picture;
        Ready.Enqueue((w.ToArray(), key, sample.SampleTime));
    }

    static byte[] Reduce(byte[] frame, int bits)
    {
        if (bits == 0) return frame;
        int half = 1 << (bits - 1);
        var reduced = new byte[frame.Length];
        // Rounded to the nearest kept value (255 standing for 256), so chroma just under 128 stays
        // grey and white stays white.
        for (int i = 0; i < frame.Length; i++) reduced[i] = (byte)Math.Min((frame[i] + half) >> bits << bits, 255);
        return reduced;
    }

    /// <summary>A start code, the header byte, the payload with emulation prevention, and the stop bit.</summary>
    static void Nal(MemoryStream w, byte header, byte[] payload)
    {
        w.Write([0, 0, 0, 1, header], 0, 5);
        int zeros = 0;
        foreach (var b in payload)
        {
            if (zeros >= 2 && b <= 3) { w.WriteByte(3); zeros = 0; }
            w.WriteByte(b);
            zeros = b == 0 ? zeros + 1 : 0;
        }
        w.WriteByte(0x80);
    }
}

/// <summary>Annex-B in, NV12 out at the size the SPS gives; a size change is announced as a stream change.</summary>
internal sealed class H264DecoderCore : TransformCore
{
    byte[]? _previous;
    bool _typeSet, _streamChange;

    public override IMFMediaType? OutputAvailableType(int index) => index == 0 ? Nv12Type() : null;
    public override IMFMediaType? OutputCurrentType() => _typeSet ? Nv12Type() : null;
    public override void SetOutputType(IMFMediaType type) => _typeSet = true;
    public override OutputStreamInfo OutputStreamInfo() => new() { Size = Width * Height * 3 / 2 };

    IMFMediaType Nv12Type()
    {
        var type = MediaFactory.MFCreateMediaType();
        type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        type.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.NV12);
        MediaFactory.MFSetAttributeSize(type, MediaTypeAttributeKeys.FrameSize, (uint)Width, (uint)Height);
        type.Set(MediaTypeAttributeKeys.DefaultStride, (uint)Width);
        return type;
    }

    public override void ProcessMessage(TMessageType message)
    {
        base.ProcessMessage(message);
        if (message == TMessageType.CommandFlush) _previous = null;
    }

    public override void ProcessInput(IMFSample sample)
    {
        foreach (var unit in Units(Bytes(sample)))
        {
            var payload = Unescape(unit);
            switch (unit[0] & 0x1F)
            {
                case 7:
                    int w = payload[0] << 8 | payload[1], h = payload[2] << 8 | payload[3];
                    if (w != Width || h != Height) { Width = w; Height = h; _previous = null; _streamChange = true; }
                    break;
                case 5:
                    _previous = Inflate(payload, Width * Height * 3 / 2);
                    Ready.Enqueue(((byte[])_previous.Clone(), true, sample.SampleTime));
                    break;
                case 1:
                    // A difference with nothing to apply it to is dropped until the next keyframe.
                    if (_previous == null) break;
                    var difference = Inflate(payload, _previous.Length);
                    for (int i = 0; i < difference.Length; i++) _previous[i] ^= difference[i];
                    Ready.Enqueue(((byte[])_previous.Clone(), false, sample.SampleTime));
                    break;
            }
        }
    }

    public override Result ProcessOutput(ref OutputDataBuffer output)
    {
        if (_streamChange || (!_typeSet && Ready.Count > 0))
        {
            _streamChange = false;
            _typeSet = false;
            return ResultCode.TransformStreamChange;
        }
        return base.ProcessOutput(ref output);
    }

    /// <summary>The NAL units of an Annex-B stream, without start codes.</summary>
    static List<byte[]> Units(byte[] s)
    {
        var units = new List<byte[]>();
        int start = -1;
        for (int i = 0; i + 2 < s.Length; i++)
        {
            if (s[i] != 0 || s[i + 1] != 0 || s[i + 2] != 1) continue;
            if (start >= 0) units.Add(s.AsSpan(start, TrimZeros(s, start, i) - start).ToArray());
            start = i + 3;
            i += 2;
        }
        if (start >= 0 && start < s.Length) units.Add(s.AsSpan(start).ToArray());
        return units.Where(u => u.Length > 0).ToList();
    }

    static int TrimZeros(byte[] s, int start, int end)
    {
        while (end > start && s[end - 1] == 0) end--;
        return end;
    }

    /// <summary>The payload after the header byte, without emulation-prevention bytes and the stop bit.</summary>
    static byte[] Unescape(byte[] unit)
    {
        var payload = new List<byte>(unit.Length);
        int zeros = 0;
        int end = unit.Length > 1 && unit[^1] == 0x80 ? unit.Length - 1 : unit.Length;
        for (int i = 1; i < end; i++)
        {
            if (zeros >= 2 && unit[i] == 3) { zeros = 0; continue; }
            payload.Add(unit[i]);
            zeros = unit[i] == 0 ? zeros + 1 : 0;
        }
        return payload.ToArray();
    }
}
