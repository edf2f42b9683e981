using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Brarafen.Core;

/// <summary>
/// What the host side needs from the platform it runs on: capture, audio, input, cursor, clipboard and files.
/// </summary>
public interface IHostPlatform
{
    /// <summary>Operating system description of this machine.</summary>
    string OSDescription { get; }

    /// <summary>The host's screens.</summary>
    IReadOnlyList<DisplayInfo> Displays();
    /// <summary>Start capturing and encoding a display.</summary>
    Task<IVideoPipeline> StartVideo(VideoRequest request);

    /// <summary>The host's audio.</summary>
    IAudioSource CreateAudio();

    /// <summary>Injects input into a display.</summary>
    IInputInjector CreateInjector(uint displayID);

    /// <summary>Watches the cursor shown on a display.</summary>
    ICursorMonitor CreateCursorMonitor(uint displayID);

    /// <summary>Applies remote clipboard changes and reports local clipboard changes.</summary>
    IClipboardSync CreateClipboard();

    void Nudge();

    /// <summary>Holds the display awake until disposed.</summary>
    IDisposable KeepDisplayAwake();

    /// <summary>What keeps input from working; null when all is well.</summary>
    string? InputProblem { get; }
    /// <summary>The host's files and folders, for the file browser.</summary>
    DirectoryListing ReadDirectory(string path, uint requestID);

    /// <summary>The host's canonical form of a path.</summary>
    string NormalizePath(string path);
}

/// <summary>One running capture that keeps delivering frames until it's stopped or it fails.</summary>
public interface IVideoPipeline : IDisposable
{
    /// <summary>
    /// No setters: callers can't change a running pipeline's size, frame rate or codec. Of the
    /// encoder settings, only the bitrate can be changed on a running pipeline, through SetBitrate.
    /// </summary>
    int PixelWidth { get; }
    int PixelHeight { get; }
    int FramesPerSecond { get; }
    VideoCodec Codec { get; }

    /// <summary>A frame arrived.</summary>
    Action? OnNewFrame { get; set; }

    /// <summary>An encoded frame is ready.</summary>
    Action<EncodedFrame>? OnOutput { get; set; }

    /// <summary>A frame was dropped.</summary>
    Action? OnDropped { get; set; }

    /// <summary>Delivered with the reason if the pipeline stopped.</summary>
    Action<string>? OnStop { get; set; }

    /// <summary>Encodes the newest captured frame, optionally as a keyframe.</summary>
    void EncodeLatest(bool forceKeyframe);

    /// <summary>Applies a new bitrate to the running encoder.</summary>
    void SetBitrate(int bitsPerSecond);
}

/// <summary>
/// OnLocalChange is nullable, so a sync may run with no handler attached.
/// </summary>
public interface IClipboardSync : IDisposable
{
    /// <summary>Invoked when the local clipboard changes.</summary>
    Action<ClipboardContent>? OnLocalChange { get; set; }

    void Start();

    /// <summary>Applies content that arrived from the peer.</summary>
    void Apply(ClipboardContent content);
}

/// <summary>Watches the cursor shape and position.</summary>
public interface ICursorMonitor : IDisposable
{
    /// <summary>
    /// Settable, unlike the displayID fixed when IHostPlatform.CreateCursorMonitor is called.
    /// </summary>
    uint DisplayID { get; set; }

    /// <summary>The cursor's shape changed.</summary>
    Action<CursorShape> OnShape { get; set; }

    /// <summary>The cursor moved.</summary>
    Action<CursorPosition> OnPosition { get; set; }

    void Start();

    /// <summary>Send the current shape/position again.</summary>
    void Resend();
}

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
