using System.Drawing;
using System.Drawing.Imaging;
using Brarafen.Core;

namespace Brarafen.Platform;

/// <summary>
/// Keeps the two clipboards in step: every quarter second the clipboard sequence number is checked
/// and new text or pictures reported, and the viewer's content is put on the clipboard, without
/// reporting that back as a local change. The clipboard is touched only on the host's window thread,
/// which owns it (Mono's X11 clipboard is not safe off it either).
/// </summary>
public sealed class ClipboardSync : IClipboardSync, IDisposable
{
    public Action<ClipboardContent>? OnLocalChange { get; set; }

    readonly SynchronizationContext? _ui;
    System.Threading.Timer? _timer;
    volatile bool _stopped;
    uint _sequence;
    ClipboardContent? _last;

    /// <param name="ui">The window thread's context; without one the clipboard is read on the timer's thread.</param>
    public ClipboardSync(SynchronizationContext? ui) => _ui = ui;

    public void Start()
    {
        if (_timer != null) return;
        OnUi(() => { _sequence = Native.GetClipboardSequenceNumber(); _last = Read(); });
        _timer = new System.Threading.Timer(_ => OnUi(Poll), null, 250, 250);
    }

    public void Apply(ClipboardContent content) => OnUi(() =>
    {
        Write(content);
        _last = content;
        _sequence = Native.GetClipboardSequenceNumber();
    });

    void OnUi(Action action)
    {
        void Run() { if (!_stopped) Logged(action); }
        if (_ui == null) Run(); else _ui.Post(_ => Run(), null);
    }

    /// <summary>A clipboard that can't be read or written (another program's, or Mono's on a picture) is logged, not thrown.</summary>
    internal static void Logged(Action action)
    {
        try { action(); }
        catch (Exception e) { Log.Error("Clipboard: " + e.Message); }
    }

    void Poll()
    {
        uint now = Native.GetClipboardSequenceNumber();
        if (now == _sequence) return;
        _sequence = now;
        // A new sequence number with the same content (re-copied, or another format added) is not news.
        if (Read() is { } content && !content.SameAs(_last!))
        {
            _last = content;
            OnLocalChange?.Invoke(content);
        }
    }

    internal static ClipboardContent? Read()
    {
        if (Clipboard.ContainsText()) return ClipboardContent.FromText(Clipboard.GetText());
        if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } image)
        {
            using (image)
            using (var png = new MemoryStream())
            {
                image.Save(png, ImageFormat.Png);
                return ClipboardContent.FromPng(png.ToArray());
            }
        }
        return null;
    }

    internal static void Write(ClipboardContent content)
    {
        // The string itself as the data object offers the text formats as SetText does; under Mono, SetText
        // also leaves a format behind that breaks its later reads once another program owns the clipboard.
        if (content.Text is { } text) { Clipboard.SetDataObject(text.Length > 0 ? text : " "); return; }
        if (content.Png is not { Length: > 0 } png) return;
        using var image = Image.FromStream(new MemoryStream(png));
        Clipboard.SetImage(image);
    }

    public void Dispose()
    {
        _stopped = true;
        _timer?.Dispose();
    }
}
