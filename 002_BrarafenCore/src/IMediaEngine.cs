namespace Brarafen.Core;

/// <summary>The viewer's request for one display's video stream: quality, frame rate, viewer window size, whether HEVC
/// may be used, and the bitrate.</summary>
public sealed record VideoRequest(
    uint DisplayID, StreamQuality Quality, int FramesPerSecond, int ViewerWidth, int ViewerHeight, bool HevcAllowed, int Bitrate);

/// <summary>A finished access unit. `Data` is AVCC (4-byte prefixed); `ParameterSets` are detached so they can be
/// forwarded on the first frame and after a resolution change.</summary>
public sealed record EncodedFrame(bool IsKeyframe, List<byte[]> ParameterSets, byte[] Data, int Width, int Height, VideoCodec Codec);

public interface IInputInjector
{
    uint DisplayID { get; set; }
    void Handle(InputEvent e);
    void ReleaseAll();
    /// <summary>Raised when an injected event is refused. null on an injector that never refuses.</summary>
    Action<int>? OnInputBlocked { get; set; }
    /// <summary>Raised when input is withheld without rejecting one particular event. null on an injector that never does.</summary>
    Action<string>? OnInputNotice { get; set; }
}

/// <summary>No-op cursor monitor, so a sender with only a video source still works.</summary>
public sealed class NullCursorMonitor : ICursorMonitor, IDisposable
{
    public uint DisplayID { get; set; }
    public Action<CursorShape>? OnShape { get; set; }
    public Action<CursorPosition>? OnPosition { get; set; }
    public void Start() { }
    public void Resend() { }
    public void Dispose() { }
}

/// <summary>
/// No-op clipboard: OnLocalChange is never raised, and Apply discards the content.
/// </summary>
public sealed class NullClipboard : IClipboardSync, IDisposable
{
    public Action<ClipboardContent>? OnLocalChange { get; set; }
    public void Start() { }
    public void Apply(ClipboardContent content) { }
    public void Dispose() { }
}
