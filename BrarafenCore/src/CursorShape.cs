namespace Brarafen.Core;

/// <summary>The remote cursor image, pushed on shape change rather than sent per frame.</summary>
/// <param name="HotX">Hotspot X in points from the image's top-left corner.</param>
/// <param name="WidthPoints">Image width in points (pixel width / backing scale).</param>
public sealed record CursorShape(uint Id, double HotX, double HotY, double WidthPoints,
                                 double HeightPoints, byte[] Png)
{
    /// <summary>
    /// The fixed header is 36 bytes: a 4-byte Id plus four 8-byte doubles. The PNG follows without
    /// a length prefix, so it must stay last.
    /// </summary>
    public byte[] Encode() => new ByteWriter(Png.Length + 40).U32(Id).F64(HotX).F64(HotY)
        .F64(WidthPoints).F64(HeightPoints).Raw(Png).ToArray();

    public static CursorShape Decode(byte[] d)
    {
        var r = new ByteReader(d);
        return new CursorShape(r.U32(), r.F64(), r.F64(), r.F64(), r.F64(), r.Rest());
    }
}

/// <summary>Cursor position ride on every video frame; datagrams may drop and the next frame corrects.</summary>
public sealed record CursorPosition(double X, double Y, bool Visible)
{
    /// <summary>
    /// Writes 17 bytes: two doubles and one bool.
    /// </summary>
    public byte[] Encode() => new ByteWriter(64).F64(X).F64(Y).Bool(Visible).ToArray();

    public static CursorPosition Decode(byte[] d)
    {
        var r = new ByteReader(d);
        return new CursorPosition(r.F64(), r.F64(), r.Bool());
    }
}
