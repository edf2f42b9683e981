namespace Brarafen.Core;

// Text and images only in this version; files would require a data download path.
/// <summary>The data carried for one clipboard item — text or a PNG image, disambiguated by which
/// property is set.</summary>
public sealed class ClipboardContent
{
    public string? Text { get; private init; }
    public byte[]? Png { get; private init; }

    public static ClipboardContent FromText(string s) => new() { Text = s };
    public static ClipboardContent FromPng(byte[] d) => new() { Png = d };

    public byte[] Encode()
    {
        var w = new ByteWriter(64);
        // Tag 1 means UTF-8 text and tag 2 means a PNG. Text takes precedence, and an item with
        // neither encodes as an empty PNG.
        if (Text is not null) w.U8(1).Raw(System.Text.Encoding.UTF8.GetBytes(Text));
        else w.U8(2).Raw(Png ?? [ ]);
        return w.ToArray();
    }

    public static ClipboardContent Decode(byte[] d)
    {
        var r = new ByteReader(d);
        return r.U8() switch
        {
            1 => FromText(System.Text.Encoding.UTF8.GetString(r.Rest())),
            2 => FromPng(r.Rest()),
            _ => throw new WireException("Unknown clipboard content."),
        };
    }

    /// <summary>
    /// Returns false for null. Two items with no PNG are equal if their text matches, and PNGs are
    /// compared byte for byte.
    /// </summary>
    public bool SameAs(ClipboardContent o) =>
        o is not null && Text == o.Text && (Png is null ? o.Png is null : o.Png is not null && Png.AsSpan().SequenceEqual(o.Png));
}
