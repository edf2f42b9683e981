using System;

namespace Brarafen.Core;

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
