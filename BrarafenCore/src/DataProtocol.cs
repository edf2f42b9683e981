/*
 * Wraps media payloads in packets whose 13-byte header (kind, link id, big-endian sequence) is
 * sent in clear but passed to the AEAD as associated data, with the sequence also forming the
 * nonce. MediaCipher derives one key per direction from a shared master, so each side seals with
 * the key the other opens with. On receipt, Peek filters by length, link and kind, ReplayWindow
 * rejects repeats, and a sequence is marked only after authentication succeeds. FrameFragmenter
 * splits an encoded frame into fixed-size video fragments plus XOR parity fragments over
 * round-robin groups.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Brarafen.Core;

/// <summary>Media envelope constants.</summary>
public static class MediaWire
{
    /// <summary>Kind(1)+LinkID(4)+Sequence(8).</summary>
    public const int HeaderSize = 13;

    /// <summary>Fits 1280-byte sessions with crypto and IP/UDP overhead.</summary>
    public const int FragmentSize = 1100;

    /// <summary>Frame header: Frame(4)+Size(4)+Index(2)+DataCount(2)+ParityCount(2)+Flags(1).</summary>
    public const int FragmentHeader = 15;

    public const int MaxAudio = 1100;

    /// <summary>Kind and LinkID without payload processing.</summary>
    public static (byte Kind, uint LinkID)? Peek(ReadOnlySpan<byte> d) =>
        d.Length < 29
            ? null
            : (d[0], BinaryPrimitives.ReadUInt32BigEndian(d.Slice(1, 4)));
}

/// <summary>Media encryption/replay with a dedicated master.</summary>
public sealed class MediaCipher
{
    private readonly Aead _send, _receive;
    private ulong _sendSequence;
    private readonly ReplayWindow _window = new();
    public uint LinkID { get; }

    public MediaCipher(byte[] master, uint linkID, bool isHost)
    {
        // Both keys come from the same master and salt and differ only by label; the constructor
        // swaps them by role so one side's send key is the other's receive key.
        var host = Directional("host-to-viewer"); var viewer = Directional("viewer-to-host");
        LinkID = linkID; _send = new Aead(isHost ? host : viewer); _receive = new Aead(isHost ? viewer : host);

        byte[] Directional(string label) => HKDF.DeriveKey(
            HashAlgorithmName.SHA256, master, 32, Encoding.UTF8.GetBytes("skylight-media-v1"), Encoding.UTF8.GetBytes(label));
    }

    static byte[] Nonce(ulong sequence)
    {
        // Twelve bytes: four zero bytes, then the sequence big-endian, so nonces stay distinct
        // only while the send sequence never repeats under one key.
        var n = new byte[12];
        BinaryPrimitives.WriteUInt64BigEndian(n.AsSpan(4), sequence);
        return n;
    }

    public byte[] Seal(MediaKind kind, ReadOnlySpan<byte> payload)
    {
        // Incremented before use, so the first packet carries sequence 1 and zero, which
        // ReplayWindow rejects, is never sent.
        _sendSequence++;
        var header = new byte[MediaWire.HeaderSize]; header[0] = (byte)kind;
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(1), LinkID);
        BinaryPrimitives.WriteUInt64BigEndian(header.AsSpan(5), _sendSequence);
        // The header is authenticated as associated data, so changing kind, link id or sequence
        // makes Open fail.
        var body = _send.Seal(Nonce(_sendSequence), payload, header);
        var packet = new byte[header.Length + body.Length];
        header.CopyTo(packet, 0); body.CopyTo(packet, header.Length);
        return packet;
    }

    public (MediaKind Kind, ulong Sequence, byte[] Payload)? Open(ReadOnlySpan<byte> d)
    {
        var key = MediaWire.Peek(d);
        if (key is not { } h || h.LinkID != LinkID || h.Kind is < (byte)MediaKind.Hello or > (byte)MediaKind.Keepalive) { return null; }

        var sequence = BinaryPrimitives.ReadUInt64BigEndian(d.Slice(5, 8));
        // The replay check runs before decryption, so repeated packets are dropped without an AEAD
        // attempt.
        if (!_window.IsNew(sequence)) { return null; }

        var payload = _receive.Open(Nonce(sequence), d[MediaWire.HeaderSize..], d[..MediaWire.HeaderSize]);
        if (payload is null) { return null; }

        // Marking only after authentication keeps forged packets from advancing or filling the
        // window.
        _window.Mark(sequence);
        return ((MediaKind)h.Kind, sequence, payload);
    }
}

/// <summary>1024-bit anti-replay window; position 0 is invalid.</summary>
public sealed class ReplayWindow
{
    private readonly ulong[] _bits = new ulong[16];
    private ulong _highest;

    /// <summary>
    /// A sequence is new if above the highest seen, or less than 1024 below it with its bit unset.
    /// Example: highest 2000, s 1500 is 500 below, so bit 1500 % 1024 = 476 is tested, word 7, bit
    /// 28; s 900 is 1100 below and rejected.
    /// </summary>
    public bool IsNew(ulong s) => s != 0 && (s > _highest || (_highest - s < 1024 && (_bits[(s % 1024) / 64] & (1UL << (int)(s % 64))) == 0));

    public void Mark(ulong s)
    {
        if (s > _highest)
        {
            // Slots are reused modulo 1024, so positions skipped by a forward jump are cleared; a
            // jump of 1024 or more clears them all.
            if (s - _highest >= 1024) { Array.Clear(_bits); }
            else for (var position = _highest + 1; position <= s; position++) { _bits[(position % 1024) / 64] &= ~(1UL << (int)(position % 64)); }

            _highest = s;
        }
        _bits[(s % 1024) / 64] |= 1UL << (int)(s % 64);
    }
}

/// <summary>
/// The whole-frame encoding seam. XOR-parity per frame.
/// </summary>
public static class FrameFragmenter
{
    /// <summary>ceil(n · ratio) bounded to n, zero for zero or negative ratios.</summary>
    public static int ParityCount(int n, double ratio) => n <= 0 || ratio <= 0 ? 0 : Math.Min(n, Math.Max(1, (int)Math.Ceiling(n * ratio)));

    /// <summary>Whole encoded frame bytes → every fragment, recovery flag stamped.</summary>
    public static List<Fragment> Fragments(uint frame, bool keyframe, byte[] payload, double parityRatio, bool recovery = false)
    {
        const int Data = MediaWire.FragmentSize, Header = MediaWire.FragmentHeader;
        // Ceiling division, at least one, so an empty payload still yields one header-only
        // fragment. Example: 2500 bytes gives 3 fragments of 1100, 1100 and 300.
        var n = Math.Max(1, (payload.Length + Data - 1) / Data);
        var p = Math.Clamp(ParityCount(n, parityRatio), 0, n);   // one parity fragment for any 0 < ratio <= 1/n
        var result = new List<Fragment>(n + p);
        var sums = new byte[p][]; var sizes = new int[p];
        for (var i = 0; i < p; i++) { sums[i] = new byte[Data]; }

        for (var i = 0; i < n; i++)
        {
            var offset = i * Data; var count = Math.Min(Data, payload.Length - offset);
            var body = new byte[Header + Math.Max(0, count)];
            WriteHeader(body, frame, payload.Length, i, n, p, keyframe, recovery);
            if (count > 0) { Buffer.BlockCopy(payload, offset, body, Header, count); }
            result.Add(new Fragment(MediaKind.Video, body));
            if (p > 0)
            {
                // Fragment i joins parity group i % p; the group's parity is the XOR of its
                // members, sized to the longest. Example: n=3, p=2 puts fragments 0 and 2 in group
                // 0.
                var group = i % p; sizes[group] = Math.Max(sizes[group], count);
                var parity = sums[group];
                for (var b = 0; b < count; b++) { parity[b] ^= payload[offset + b]; }
            }
        }
        for (var group = 0; group < p; group++)
        {
            var body = new byte[Header + sizes[group]];
            // Parity fragments store the group number in the index field and are distinguished by
            // their Parity kind.
            WriteHeader(body, frame, payload.Length, group, n, p, keyframe, recovery);
            Buffer.BlockCopy(sums[group], 0, body, Header, sizes[group]);
            result.Add(new Fragment(MediaKind.Parity, body));
        }
        return result;
    }

    private static void WriteHeader(byte[] b, uint frame, int frameSize, int index, int dataCount, int parityCount, bool keyframe, bool recovery)
    {
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(0), frame);
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(4), (uint)frameSize);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(8), (ushort)index);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(10), (ushort)dataCount);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(12), (ushort)parityCount);
        // Keyframe takes precedence, so a frame flagged both keyframe and recovery is stamped 1.
        b[14] = keyframe ? (byte)1 : recovery ? (byte)2 : (byte)0;
    }

    /// <summary>One media packet payload headed for a session (kind=Video or Parity).</summary>
    public readonly record struct Fragment(MediaKind Kind, byte[] Body);
}
