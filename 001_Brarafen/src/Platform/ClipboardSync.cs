using System.Drawing;
using System.Drawing.Imaging;
using Brarafen.Core;

namespace Brarafen.Platform;

/// <summary>
/// Keeps the two clipboards in step: a thread of its own (the clipboard wants a single-threaded
/// apartment) watches the clipboard sequence number and reports new text or pictures, and puts
/// the viewer's content on the clipboard, without reporting that back as a local change.
/// </summary>
public sealed class ClipboardSync : IClipboardSync, IDisposable
{
    public Action<ClipboardContent>? OnLocalChange { get; set; }

    readonly Queue<ClipboardContent> _incoming = new();
    readonly AutoResetEvent _wake = new(false);
    Thread? _thread;
    volatile bool _stopped;
    ClipboardContent? _last;

    public void Start()
    {
        if (_thread != null) return;
        _thread = new Thread(Loop) { IsBackground = true, Name = "clipboard" };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    public void Apply(ClipboardContent content)
    {
        lock (_incoming) _incoming.Enqueue(content);
        _wake.Set();
    }

    void Loop()
    {
        uint sequence = Native.GetClipboardSequenceNumber();
        try { _last = Read(); } catch { }
        while (!_stopped)
        {
            try
            {
                while (true)
                {
                    ClipboardContent? next;
                    lock (_incoming) next = _incoming.Count > 0 ? _incoming.Dequeue() : null;
                    if (next == null) break;
                    Write(next);
                    _last = next;
                    sequence = Native.GetClipboardSequenceNumber();
                }
                uint now = Native.GetClipboardSequenceNumber();
                if (now != sequence)
                {
                    sequence = now;
                    // A new sequence number with the same content (re-copied, or another format
                    // added) is not news.
                    if (Read() is { } content && !content.SameAs(_last!))
                    {
                        _last = content;
                        OnLocalChange?.Invoke(content);
                    }
                }
            }
            catch (Exception e) { Log.Error("Clipboard: " + e.Message); }
            _wake.WaitOne(250);
        }
    }

    static ClipboardContent? Read()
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
        if (content.Text is { } text) { Clipboard.SetText(text.Length > 0 ? text : " "); return; }
        if (content.Png is not { Length: > 0 } png) return;
        using var image = Image.FromStream(new MemoryStream(png));
        Clipboard.SetImage(image);
    }

    public void Dispose()
    {
        _stopped = true;
        _wake.Set();
    }
}
