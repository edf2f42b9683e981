/*
 * Checks the byte writer and reader against each other, and checks that decoders refuse input that
 * is cut short, longer than the allowed limit, or unreadable.
 */
using Brarafen.Core;
using Xunit;

namespace Brarafen.Tests;

public class WireTests
{
    [Fact]
    public void RoundTripsEveryFieldBigEndian()
    {
        // U8, Bool and U16 take 1 + 1 + 2 = 4 bytes, so Skip(4) lands on the U32.
        var bytes = new ByteWriter(4).U8(7).Bool(true).U16(0x0102).U32(1).U64(ulong.MaxValue).F64(-2.5)
            .String("héllo").Bytes(new byte[] { 9, 8 }).Raw(new byte[] { 5 }).ToArray();
        // U32(1) is the Annex-B start code only when written big-endian.
        Assert.Equal(new byte[] { 0, 0, 0, 1 }, bytes.Skip(4).Take(4));
        var r = new ByteReader(bytes);
        Assert.Equal(7, r.U8());
        Assert.True(r.Bool());
        Assert.Equal(0x0102, r.U16());
        Assert.Equal(1u, r.U32());
        Assert.Equal(ulong.MaxValue, r.U64());
        Assert.Equal(-2.5, r.F64());
        Assert.Equal("héllo", r.String(100));
        Assert.Equal(new byte[] { 9, 8 }, r.Bytes(2));
        Assert.Equal(new byte[] { 5 }, r.Rest());
        Assert.Equal(0, r.Remaining);
    }

    [Fact]
    public void RefusesTruncatedAndOverlongInput()
    {
        var message = new SessionInfo([new DisplayInfo(1, "Main", 1920, 1080, 1)], 1, true, true, true, true, "Windows").Encode();
        // Every prefix, from empty up to two bytes short of the full message, must throw.
        for (int cut = 0; cut < message.Length - 1; cut++)
            Assert.Throws<WireException>(() => SessionInfo.Decode(message.Take(cut).ToArray()));
        Assert.Throws<WireException>(() => new ByteReader(new ByteWriter(8).String("too long").ToArray()).String(3));
        // The string ends in 0xFF, a byte that never appears in valid UTF-8.
        Assert.Throws<WireException>(() => new ByteReader(new byte[] { 0, 0, 0, 1, 0xFF }).String(10));
        // A NAL unit length just under 2^31 overruns the frame: the split stops there.
        Assert.Empty(H264.SplitAvcc(new byte[] { 0x7F, 0xFF, 0xFF, 0xFE, 1, 2, 3 }));
    }
}
