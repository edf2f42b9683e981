namespace Brarafen.Core;

/// <summary>
/// What a viewer sends to show it may connect to a host that requires a licence: who holds the
/// licence and the licence service's signature over it. The host's verifier decides whether it
/// holds. Wire layout: String holder, Bytes signature (at most 1024 bytes).
/// </summary>
public sealed record LicenseProof(string Holder, byte[] Signature)
{
    public byte[] Encode() => new ByteWriter(64).String(Holder).Bytes(Signature).ToArray();

    public static LicenseProof Decode(byte[] data)
    {
        var r = new ByteReader(data);
        return new LicenseProof(r.String(1024), r.Bytes(1024));
    }
}
