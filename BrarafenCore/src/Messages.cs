namespace Brarafen.Core;

public sealed record ClientHello(
    ushort Version,
    byte[] EphemeralKey,
    byte[] Nonce,
    string ClientName)
{
    /// <summary>
    /// Key and nonce are written raw with no length. Decode reads exactly 32 bytes each, so other
    /// lengths misalign every later field.
    /// </summary>
    public byte[] Encode() =>
        new ByteWriter(64).U16(Version).Raw(EphemeralKey).Raw(Nonce).String(ClientName).ToArray();

    public static ClientHello Decode(byte[] d)
    {
        var r = new ByteReader(d);
        return new ClientHello(r.U16(), r.Raw(32), r.Raw(32), r.String(65536));
    }
}

public sealed class HostHello
{
    public ushort Version;
    public byte[] EphemeralKey = [];
    public byte[] Nonce = [];
    public byte[] IdentityKey = [];
    public byte[] Salt = [];
    public string HostName = "";
    public string HostID = "";
    public bool RequiresApproval;
    public bool RequiresCode;
    public bool TrustedDevices;
    public byte[] Signature = [];

    /// <summary>The signed bytes: the hello's fields in wire order, without signature and policy byte.</summary>
    public byte[] Core() => new ByteWriter(64)
        .U16(Version).Raw(EphemeralKey).Raw(Nonce).Raw(IdentityKey)
        .Raw(Salt).String(HostName).String(HostID).Bool(RequiresApproval)
        .ToArray();

    /// <summary>Appends the policy byte (bit 0 code, bit 3 trusted) only when a bit is set.</summary>
    public byte[] Encode()
    {
        // Encode reuses Core, so the signed bytes and the wire prefix cannot drift apart.
        var w = new ByteWriter(64).Raw(Core()).Raw(Signature);
        var policy = (RequiresCode ? 0x01 : 0) | (TrustedDevices ? 0x08 : 0);
        // Leaving the byte out when no bit is set keeps these hellos byte-identical to ones sent
        // without a policy byte.
        if (policy != 0) w.U8((byte)policy);
        return w.ToArray();
    }

    public static HostHello Decode(byte[] d)
    {
        var r = new ByteReader(d);
        // Fixed widths must match what the sender wrote: 32-byte keys and nonce, 16-byte salt and
        // a 64-byte signature.
        var h = new HostHello
        {
            Version = r.U16(),
            EphemeralKey = r.Raw(32),
            Nonce = r.Raw(32),
            IdentityKey = r.Raw(32),
            Salt = r.Raw(16),
            HostName = r.String(65536),
            HostID = r.String(65536),
            RequiresApproval = r.Bool(),
        };
        h.Signature = r.Raw(64);
        // The policy byte is optional; without it both flags stay off.
        if (r.Remaining > 0)
        {
            var policy = r.U8();
            // Only bits 0x01 and 0x08 are read; any other bits are ignored.
            h.RequiresCode = (policy & 0x01) != 0;
            h.TrustedDevices = (policy & 0x08) != 0;
        }
        return h;
    }
}

/// <summary>How the client wants the stream shaped.</summary>
public enum StreamQuality : byte
{
    /// <summary>
    /// Implicit values: Best 0, Balanced 1, LowBandwidth 2; reordering changes the byte each one
    /// is.
    /// </summary>
    Best,
    Balanced,
    LowBandwidth,
}

/// <summary>Where a file transfer is.</summary>
public enum TransferPhase
{
    Preparing,
    /// <summary>Bytes are moving.</summary>
    Running,
    /// <summary>The transfer finished.</summary>
    Done,
    /// <summary>The transfer failed.</summary>
    Failed,
}

/// <summary>
/// User-facing text for each authentication result, kept in one place
/// so the wording stays the same everywhere.
/// </summary>
public static class AuthCodes
{
    /// <summary>
    /// Any code without its own case, including a value cast from an unexpected byte, gets the
    /// generic refusal text.
    /// </summary>
    public static string Message(this AuthCode c) => c switch
    {
        AuthCode.Ok => "Connected.",
        AuthCode.BadPassword => "The password is incorrect.",
        AuthCode.Declined => "The person at the remote computer declined the connection.",
        AuthCode.Busy => "The remote computer is busy with another connection.",
        AuthCode.LockedOut => "Too many wrong passwords. Try again in a few minutes.",
        AuthCode.VersionMismatch => "The remote computer is running an incompatible version of Skylight.",
        AuthCode.SharingOff => "Remote access is turned off on that computer.",
        _ => "The remote computer refused the connection.",
    };
}

public sealed record DisplayInfo(
    uint Id,
    string Name,
    int WidthPoints,
    int HeightPoints,
    double Scale);
