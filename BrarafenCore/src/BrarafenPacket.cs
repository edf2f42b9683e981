/*
 * Defines the binary wire formats for session details, stream settings and video frames, plus the
 * quality presets that set bitrate, frame rate and resolution caps. Each type writes its fields
 * with ByteWriter and reads them back with ByteReader in the same order, so a change on one side
 * must be mirrored on the other. SessionInfo and StreamSettings decode shorter payloads by
 * checking Remaining before trailing fields, so new fields can only be appended.
 */
namespace Brarafen.Core;

public static class StreamQualities {
    public static string Title(this StreamQuality q) => q switch { StreamQuality.Best => "Best (sharpest, up to 120 fps)", StreamQuality.LowBandwidth => "Low bandwidth", _ => "Balanced" };
    public static int MaxBitrate(this StreamQuality q) => q switch { StreamQuality.Best => 60_000_000, StreamQuality.LowBandwidth => 3_000_000, _ => 16_000_000 };
    public static int StartBitrate(this StreamQuality q) => q switch { StreamQuality.Best => 20_000_000, StreamQuality.LowBandwidth => 1_500_000, _ => 8_000_000 };
    public static int Fps(this StreamQuality q) => q == StreamQuality.LowBandwidth ? 30 : 60;
    /// <summary>
    /// The rate reaches 120 only for a quality other than LowBandwidth on a "Direct" or "Local
    /// network" path; Balanced on any other path gives 60, and LowBandwidth always gives 30.
    /// </summary>
    public static int FrameRate(this StreamQuality q, string path) => q == StreamQuality.LowBandwidth || (path is not ("Direct" or "Local network")) ? Fps(q) : 120;
    public static bool Retina(this StreamQuality q) => q != StreamQuality.LowBandwidth;
    public static int MaxPixels(this StreamQuality q) => q switch { StreamQuality.Best => 4096, StreamQuality.LowBandwidth => 1600, _ => 3008 };
}

public sealed record SessionInfo(IReadOnlyList<DisplayInfo> Displays, uint ActiveDisplay, bool AudioAllowed, bool ClipboardAllowed, bool FilesAllowed, bool ControlAllowed, string HostOS, bool ScreenPrivacySupported = false) {
    public byte[] Encode() {
        var w = new ByteWriter(64);
        w.U16((ushort)Displays.Count);
        foreach (var d in Displays) w.U32(d.Id).String(d.Name).U32((uint)d.WidthPoints).U32((uint)d.HeightPoints).F64(d.Scale);
        w.U32(ActiveDisplay).Bool(AudioAllowed).Bool(ClipboardAllowed).Bool(FilesAllowed).Bool(ControlAllowed).String(HostOS).Bool(ScreenPrivacySupported);
        return w.ToArray();
    }

    public static SessionInfo Decode(byte[] data) {
        var r = new ByteReader(data);
        var count = r.U16();
        var displays = new List<DisplayInfo>();
        // C# evaluates constructor arguments left to right, which matches the write order of id,
        // name, width, height and scale.
        for (var i = 0; i < count; i++) displays.Add(new DisplayInfo(r.U32(), r.String(65536), (int)r.U32(), (int)r.U32(), r.F64()));
        // ScreenPrivacySupported is read only when bytes remain, so a payload that ends after
        // HostOS decodes it as false.
        return new SessionInfo(displays, r.U32(), r.Bool(), r.Bool(), r.Bool(), r.Bool(), r.String(65536), r.Remaining > 0 && r.Bool());
    }

    public bool HostIsWindows => HostOS.StartsWith("Windows", StringComparison.OrdinalIgnoreCase);
}

public sealed record StreamSettings(uint DisplayID, StreamQuality Quality, bool Audio, int ViewerWidth = 0, int ViewerHeight = 0, bool Hevc = false, int MaxFrameRate = 0, int FitWidth = 0, int FitHeight = 0, int FitScale = 0, bool RollingCanvas = false, bool LtrRecovery = false) {
    /// <summary>
    /// Each value is clamped to the width of its wire field, so an out-of-range setting is
    /// saturated rather than wrapped. The second-to-last byte packs LtrRecovery as bit 0 and
    /// RollingCanvas as bit 1.
    /// </summary>
    public byte[] Encode() => new ByteWriter(64).U32(DisplayID).U8((byte)Quality).Bool(Audio)
        .U16((ushort)Math.Clamp(ViewerWidth, 0, 65535)).U16((ushort)Math.Clamp(ViewerHeight, 0, 65535)).U8((byte)(Hevc ? 1 : 0))
        .U8((byte)Math.Clamp(MaxFrameRate, 0, 120)).U16((ushort)Math.Clamp(FitWidth, 0, 65535)).U16((ushort)Math.Clamp(FitHeight, 0, 65535))
        .U8((byte)((LtrRecovery ? 1 : 0) | (RollingCanvas ? 2 : 0))).U8((byte)Math.Clamp(FitScale, 0, 2)).ToArray();

    public static StreamSettings Decode(byte[] d) {
        var r = new ByteReader(d);
        var id = r.U32();
        var rawQuality = r.U8();
        // Any raw quality above 2 is read as raw value 1 instead of producing an undefined enum
        // value.
        var quality = (StreamQuality)(rawQuality > 2 ? 1 : rawQuality);
        var s = new StreamSettings(id, quality, r.Bool());
        // Each optional group is read only when its full width remains, so a shorter payload keeps
        // the constructor defaults for the missing groups.
        if (r.Remaining >= 4) s = s with { ViewerWidth = r.U16(), ViewerHeight = r.U16() };
        if (r.Remaining >= 1) s = s with { Hevc = (r.U8() & 1) != 0 };
        if (r.Remaining >= 1) s = s with { MaxFrameRate = Math.Min(120, (int)r.U8()) };
        if (r.Remaining >= 4) s = s with { FitWidth = r.U16(), FitHeight = r.U16() };
        // The flags byte and FitScale are read together and need two bytes.
        if (r.Remaining >= 2) { var flags = r.U8(); s = s with { LtrRecovery = (flags & 1) != 0, RollingCanvas = (flags & 2) != 0, FitScale = r.U8() }; }
        return s;
    }

    /// <summary>
    /// A MaxFrameRate of 0 means no cap. For example, Best quality on "Direct" gives 120, and a
    /// MaxFrameRate of 60 lowers this to 60.
    /// </summary>
    public int FrameRate(string path) => MaxFrameRate > 0 ? Math.Min(StreamQualities.FrameRate(Quality, path), MaxFrameRate) : StreamQualities.FrameRate(Quality, path);
}

public sealed class VideoPacket {
    public uint FrameNumber;
    public bool IsKeyframe;
    public bool IsRecovery;
    public ulong Timestamp;
    public ushort Width, Height;
    public List<CanvasRegion> Canvas = new();
    public List<byte[]> ParameterSets = new();
    public VideoCodec Codec;
    public byte[] Data = Array.Empty<byte>();

    public byte[] Encode() {
        var w = new ByteWriter(Data.Length + 64);
        // The region count is written as one byte, so any regions past the first 255 are dropped.
        var canvas = Canvas.Count > 255 ? Canvas.GetRange(0, 255) : Canvas;
        // In the flags byte, 1 marks a keyframe, 2 marks recovery only when the frame is not a
        // keyframe, and 4 means a canvas list follows.
        w.U32(FrameNumber).U8((byte)((IsKeyframe ? 1 : IsRecovery ? 2 : 0) | (canvas.Count == 0 ? 0 : 4))).U64(Timestamp).U16(Width).U16(Height);
        if (canvas.Count > 0) {
            w.U8((byte)canvas.Count);
            foreach (var r in canvas) w.U16(r.X).U16(r.Y).U16(r.Width).U16(r.Height).U16(r.Offset);
        }
        // The count shares its byte with the HEVC flag 0x80, so only the low seven bits hold it.
        w.U8((byte)(ParameterSets.Count | (Codec == VideoCodec.Hevc ? 0x80 : 0)));
        foreach (var p in ParameterSets) w.Bytes(p);
        w.Raw(Data);
        return w.ToArray();
    }

    public static VideoPacket Decode(byte[] d) {
        var r = new ByteReader(d);
        var p = new VideoPacket { FrameNumber = r.U32() };
        var flags = r.U8();
        p.IsKeyframe = (flags & 1) != 0;
        p.IsRecovery = !p.IsKeyframe && (flags & 2) != 0;
        p.Timestamp = r.U64();
        p.Width = r.U16();
        p.Height = r.U16();
        if ((flags & 4) != 0) {
            var count = r.U8();
            for (var i = 0; i < count; i++) {
                var c = new CanvasRegion(r.U16(), r.U16(), r.U16(), r.U16(), r.U16());
                // Any region that falls outside the frame rejects the whole packet. For example,
                // X=100 with Width=50 fails on a 120-wide frame.
                if (!c.IsValid(p.Width, p.Height)) throw new WireException("Invalid canvas region.");
                p.Canvas.Add(c);
            }
        }
        var countAndCodec = r.U8();
        for (var i = 0; i < (countAndCodec & 0x7F); i++) p.ParameterSets.Add(r.Bytes(67108864));
        p.Codec = (countAndCodec & 0x80) != 0 ? VideoCodec.Hevc : VideoCodec.H264;
        // The payload has no length prefix and takes every remaining byte, so it must be the last
        // field encoded.
        p.Data = r.Rest();
        return p;
    }
}

public readonly record struct CanvasRegion(ushort X, ushort Y, ushort Width, ushort Height, ushort Offset) {
    public bool IsValid(int frameWidth, int frameHeight) => Width > 0 && Height > 0 && Offset < Height && X + Width <= frameWidth && Y + Height <= frameHeight;
}
