namespace Brarafen.Core;

/// <summary>One local input event, normalized for replay on the remote host.</summary>
public readonly record struct InputEvent(
    InputKind Kind,
    double X = 0, double Y = 0,
    MouseButton Button = MouseButton.Left,
    int Clicks = 0,
    byte Phase = 0,
    byte Momentum = 0,
    bool Precise = false,
    ushort Code = 0,
    ulong Flags = 0)
{
    // Mouse coordinates are absolute, normalized to the logical width/height of the display the
    // event was captured on. Keeping coordinates absolute means the two machines may differ in
    // resolution, scale or orientation, and lost datagrams can never leave the cursor somewhere
    // arbitrary.

    public static InputEvent MouseMove(double x, double y) => new(InputKind.MouseMove, X: x, Y: y);

    public static InputEvent MouseDown(MouseButton b, double x, double y, int clicks)
        => new(InputKind.MouseDown, X: x, Y: y, Button: b, Clicks: clicks);

    public static InputEvent MouseUp(MouseButton b, double x, double y, int clicks)
        => new(InputKind.MouseUp, X: x, Y: y, Button: b, Clicks: clicks);

    /// <summary>Wheel/trackpad scroll with phase and momentum so kinetic scrolling survives the relay.</summary>
    public static InputEvent Scroll(double dx, double dy, byte phase = 0, byte momentum = 0, bool precise = false)
        => new(InputKind.Scroll, X: dx, Y: dy, Phase: phase, Momentum: momentum, Precise: precise);

    public static InputEvent KeyDown(ushort code, ulong flags) => new(InputKind.KeyDown, Code: code, Flags: flags);
    public static InputEvent KeyUp(ushort code, ulong flags) => new(InputKind.KeyUp, Code: code, Flags: flags);

    /// <summary>Modifier-only change (Shift/Ctrl/Cmd/Opt pressed or released with no character event).</summary>
    public static InputEvent FlagsChanged(ushort code, ulong flags) =>
        new(InputKind.FlagsChanged, Code: code, Flags: flags);

    /// <summary>Release every key and mouse button, e.g. when the client loses focus.</summary>
    public static InputEvent ReleaseAll() => new(InputKind.ReleaseAll);

    public byte[] Encode()
    {
        // 32 bytes covers the largest payload, Scroll, at 20 bytes (kind, two doubles, phase,
        // momentum, flag).
        var w = new ByteWriter(32);
        w.U8((byte)Kind);
        // ReleaseAll, and any kind not listed, encodes as the single kind byte only.
        switch (Kind)
        {
            case InputKind.MouseMove:
                w.F64(X).F64(Y);
                break;
            case InputKind.MouseDown or InputKind.MouseUp:
                // Clicks is stored in one byte, so it is clamped first. For example, 300 is sent
                // as 255 and -1 as 0.
                w.U8((byte)Button).F64(X).F64(Y).U8((byte)Math.Clamp(Clicks, 0, 255));
                break;
            case InputKind.Scroll:
                w.F64(X).F64(Y).U8(Phase).U8(Momentum).Bool(Precise);
                break;
            case InputKind.KeyDown or InputKind.KeyUp or InputKind.FlagsChanged:
                w.U16(Code).U64(Flags);
                break;
        }
        return w.ToArray();
    }

    public static InputEvent Decode(byte[] d)
    {
        var r = new ByteReader(d);
        var kind = r.U8();
        // The reads sit in argument lists and rely on C#'s left-to-right evaluation to match the
        // field order Encode writes. Reordering the parameters of a factory would scramble
        // decoding.
        return kind switch
        {
            (byte)InputKind.MouseMove => MouseMove(r.F64(), r.F64()),
            (byte)InputKind.MouseDown => MouseDown(Btn(r.U8()), r.F64(), r.F64(), r.U8()),
            (byte)InputKind.MouseUp => MouseUp(Btn(r.U8()), r.F64(), r.F64(), r.U8()),
            (byte)InputKind.Scroll => Scroll(r.F64(), r.F64(), r.U8(), r.U8(), r.Bool()),
            (byte)InputKind.KeyDown => KeyDown(r.U16(), r.U64()),
            (byte)InputKind.KeyUp => KeyUp(r.U16(), r.U64()),
            (byte)InputKind.FlagsChanged => FlagsChanged(r.U16(), r.U64()),
            (byte)InputKind.ReleaseAll => ReleaseAll(),
            _ => throw new WireException("Unknown input event."),
        };
    }

    /// <summary>
    /// Any button byte above 2 decodes as Left, so a bad button value is replayed instead of
    /// failing the whole event.
    /// </summary>
    static MouseButton Btn(byte e) => e <= 2 ? (MouseButton)e : MouseButton.Left;
}
