using System.Buffers.Binary;

namespace Brarafen.Core;

/// <summary>
/// NAL-unit (de)framing. Keyframe = IDR (5) + parameter sets (7/8); inter-frame = everything that isn't.
///
/// The Annex-B output of an encoder also contains AUD, SEI and filler units; those are dropped. Parameter sets are kept
/// apart and the remaining units are carried in AVCC format.
/// </summary>
public static class H264
{
    public const int Sps = 7, Pps = 8, Idr = 5, Sei = 6, Aud = 9;

    /// <summary>NAL type from the header byte (H.264 5-bit type, H.265 6-bit type).</summary>
    public static int NalType(ReadOnlySpan<byte> nal, VideoCodec codec = VideoCodec.H264)
    {
        if (nal.IsEmpty) return -1;
        // Every codec other than H.264 is parsed as H.265, whose type sits in bits 1-6 of the
        // first byte.
        return codec != VideoCodec.H264 ? (nal[0] >> 1) & 0x3F : nal[0] & 0x1F;
    }

    /// <summary>Split an Annex-B buffer into raw NAL units (no start codes).</summary>
    public static List<byte[]> SplitAnnexB(ReadOnlySpan<byte> s)
    {
        var units = new List<byte[]>();
        int i = 0, start = -1;
        while (i + 2 < s.Length)
        {
            if (s[i] == 0 && s[i + 1] == 0 && s[i + 2] == 1)
            {
                if (start >= 0) // strip the preceding 0000/00 of the 4-byte start code
                {
                    // Walking back over all zeros drops the extra leading zero of a 4-byte start
                    // code, and also any trailing zero bytes of the unit itself.
                    var e = i; while (e > start && s[e - 1] == 0) e--;
                    if (e > start) units.Add(s[start..e].ToArray());
                }
                i += 3; start = i;
            }
            else i++;
        }
        if (start >= 0 && start < s.Length) units.Add(s[start..].ToArray());
        else if (start < 0 && !s.IsEmpty) units.Add(s.ToArray()); // no start codes at all
        return units;
    }

    /// <summary>Split an AVCC (4-byte length prefixed) buffer into NAL units.</summary>
    public static List<byte[]> SplitAvcc(ReadOnlySpan<byte> s)
    {
        var units = new List<byte[]>();
        var i = 0;
        while (i + 4 <= s.Length)
        {
            // Lengths of 2^31 or more become negative here and end parsing at the check below.
            var len = (int)BinaryPrimitives.ReadUInt32BigEndian(s[i..]);
            i += 4;
            // A zero or overrunning length stops parsing, and units already read are still
            // returned. The length is compared with what is left, so a large one cannot overflow.
            if (len <= 0 || len > s.Length - i) break;
            units.Add(s.Slice(i, len).ToArray());
            i += len;
        }
        return units;
    }

    public static byte[] ToAvcc(IEnumerable<byte[]> units)
    {
        var w = new ByteWriter(64);
        foreach (var u in units) { w.U32((uint)u.Length); w.Raw(u); }
        return w.ToArray();
    }

    public static byte[] ToAnnexB(IEnumerable<byte[]> units)
    {
        var w = new ByteWriter(64);
        // For this to be the 00 00 00 01 start code, U32 must write big-endian, the same order
        // SplitAvcc reads lengths in.
        foreach (var u in units) { w.U32(1); w.Raw(u); }
        return w.ToArray();
    }

    /// <summary>
    /// Turn an encoder's Annex-B output into (isKeyframe, parameterSets, avccData).
    /// The parameter sets are kept SEPARATE (not baked into the data) so a receiver can detect a dimension change and
    /// rebuild its decoder.
    /// </summary>
    public static (bool IsKeyframe, List<byte[]> ParameterSets, byte[] Data) FromEncoder(ReadOnlySpan<byte> annexB, VideoCodec codec = VideoCodec.H264)
    {
        var ps = new List<byte[]>(); var vcl = new List<byte[]>(); var key = false;
        foreach (var u in SplitAnnexB(annexB))
        {
            var t = NalType(u, codec);
            if (codec != VideoCodec.H264)
            {
                if (t is >= 32 and <= 34) { ps.Add(u); continue; }    // VPS/SPS/PPS
                if (t == 35 || t is >= 38 and <= 40) continue;        // AUD / filler / SEI prefix & suffix
                // An IRAP unit marks the frame as a keyframe but is still carried with the other
                // units.
                if (t is >= 16 and <= 21) key = true;                 // BLA/IDR/CRA = keyframe
            }
            else
            {
                if (t == Sps || t == Pps) { ps.Add(u); continue; }
                if (t == Aud || t == Sei || t == 12) continue;        // 12 = filler data
                if (t == Idr) key = true;
            }
            vcl.Add(u);
        }
        return (key, ps, ToAvcc(vcl));
    }

    /// <summary>Build an Annex-B stream (all the parameter sets first, then the AVCC frame) for decoding.</summary>
    public static byte[] ForDecoder(VideoPacket p)
    {
        var units = new List<byte[]>();
        // Parameter sets go first so the decoder is configured before it sees the slices.
        if (p.ParameterSets.Count > 0) units.AddRange(p.ParameterSets);
        units.AddRange(SplitAvcc(p.Data));
        return ToAnnexB(units);
    }
}
