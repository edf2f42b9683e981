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
