namespace Brarafen.Core;

/// <summary>Payload of the <see cref="FrameKind.Audio"/> datagram fast lane: an RTP-style sequence
/// number that restores packet order at the receiver, followed by compressed audio.</summary>
public sealed record AudioPacket(uint Sequence, byte[] Data)
{
    /// <summary>
    /// The 4-byte sequence number goes first. Decode reads it first and treats every remaining byte
    /// as audio.
    /// </summary>
    public byte[] Encode() => new ByteWriter(Data.Length + 4).U32(Sequence).Raw(Data).ToArray();

    public static AudioPacket Decode(byte[] d)
    {
        var r = new ByteReader(d);
        return new AudioPacket(r.U32(), r.Rest());
    }
}
