using System.Buffers.Binary;
using System.Text;

namespace Brarafen.Core;

/// <summary>
/// A malformed message: too short, a length past its maximum, or a value out of range. It is the
/// only exception the sessions catch while decoding, so every bad read throws this.
/// </summary>
public sealed class WireException(string message) : Exception(message);

/// <summary>
/// Writes the wire format: big-endian integers (U8 and Bool 1 byte, U16 2, U32 4, U64 and F64 8),
/// strings and byte strings behind a 4-byte length, and <see cref="Raw"/> bytes with no prefix.
/// </summary>
public sealed class ByteWriter(int capacity)
{
    byte[] _buffer = new byte[Math.Max(16, capacity)];
    int _length;

    Span<byte> Grow(int count)
    {
        if (_length + count > _buffer.Length)
            Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _length + count));
        var span = _buffer.AsSpan(_length, count);
        _length += count;
        return span;
    }

    public ByteWriter U8(byte v) { Grow(1)[0] = v; return this; }
    public ByteWriter Bool(bool v) => U8(v ? (byte)1 : (byte)0);
    public ByteWriter U16(ushort v) { BinaryPrimitives.WriteUInt16BigEndian(Grow(2), v); return this; }
    public ByteWriter U32(uint v) { BinaryPrimitives.WriteUInt32BigEndian(Grow(4), v); return this; }
    public ByteWriter U64(ulong v) { BinaryPrimitives.WriteUInt64BigEndian(Grow(8), v); return this; }
    public ByteWriter F64(double v) => U64((ulong)BitConverter.DoubleToInt64Bits(v));
    public ByteWriter Raw(ReadOnlySpan<byte> v) { v.CopyTo(Grow(v.Length)); return this; }
    public ByteWriter Bytes(ReadOnlySpan<byte> v) => U32((uint)v.Length).Raw(v);
    public ByteWriter String(string v) => Bytes(Encoding.UTF8.GetBytes(v));
    public byte[] ToArray() => _buffer.AsSpan(0, _length).ToArray();
}

/// <summary>Reads what <see cref="ByteWriter"/> writes; every read past the end throws <see cref="WireException"/>.</summary>
public sealed class ByteReader(byte[] data)
{
    int _position;

    public int Remaining => data.Length - _position;

    ReadOnlySpan<byte> Take(int count)
    {
        if (count < 0 || count > Remaining) throw new WireException("The message is shorter than its contents say.");
        var span = data.AsSpan(_position, count);
        _position += count;
        return span;
    }

    public byte U8() => Take(1)[0];
    public bool Bool() => U8() != 0;
    public ushort U16() => BinaryPrimitives.ReadUInt16BigEndian(Take(2));
    public uint U32() => BinaryPrimitives.ReadUInt32BigEndian(Take(4));
    public ulong U64() => BinaryPrimitives.ReadUInt64BigEndian(Take(8));
    public double F64() => BitConverter.Int64BitsToDouble((long)U64());
    public byte[] Raw(int count) => Take(count).ToArray();
    public byte[] Rest() => Take(Remaining).ToArray();

    /// <summary>A length-prefixed byte string; a length over <paramref name="max"/> is refused before anything is copied.</summary>
    public byte[] Bytes(int max)
    {
        uint length = U32();
        if (length > max) throw new WireException("A field is longer than allowed.");
        return Raw((int)length);
    }

    public string String(int max)
    {
        try { return new UTF8Encoding(false, true).GetString(Bytes(max)); }
        catch (DecoderFallbackException) { throw new WireException("A text field is not valid UTF-8."); }
    }
}
