namespace Brarafen.Core;

/// <summary>Kind of input event forwarded to the host.</summary>
public enum InputKind : byte
{
    /// <summary>
    /// These byte values are the input kinds as numbers; renumbering or reusing one changes what an
    /// existing number means.
    /// </summary>
    MouseMove = 1,     // X, Y
    MouseDown = 2,     // X, Y, Button, Modifiers
    MouseUp = 3,       // X, Y, Button, Modifiers
    Scroll = 4,        // X, Y, DeltaX, DeltaY
    KeyDown = 5,       // KeyCode, Modifiers
    KeyUp = 6,         // KeyCode, Modifiers
    FlagsChanged = 7,  // Modifiers only (modifier press/release with no character)
    ReleaseAll = 8,    // release mouse + all modifier state
}

/// <summary>A mouse button for Mouse* input events.</summary>
public enum MouseButton : byte
{
    Left = 0,
    Right = 1,
    Other = 2,
}

/// <summary>Codec for one encoded frame.</summary>
public enum VideoCodec : byte
{
    H264 = 0,
    Hevc = 1,
}
