/*
 * Runs a background thread that reads the system cursor about every 16 ms and raises OnShape or
 * OnPosition only when the handle or the normalized position differs from what was last sent, or
 * after Resend asks for both again. Shape renders the matching WinForms cursor into a 32×32 PNG.
 * Start launches the thread once, and Dispose ends it through a flag the loop checks.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Brarafen.Core;

namespace Brarafen.Platform;

/// <summary>
/// Follows the system cursor for one display: its position (normalized to the display, like input)
/// about sixty times a second, and its shape whenever the cursor handle changes. Standard cursors
/// are recognised by their handles and drawn from WinForms' own; any other shows as the arrow.
/// </summary>
public sealed class CursorMonitor(uint displayID) : ICursorMonitor, IDisposable
{
    public uint DisplayID { get; set; } = displayID;
    public Action<CursorShape>? OnShape { get; set; }
    public Action<CursorPosition>? OnPosition { get; set; }

    /// <summary>
    /// System cursor resource IDs, which LoadCursor with no module turns into the shared handles
    /// GetCursorInfo reports.
    /// </summary>
    static readonly (int Id, Cursor Cursor)[] Standard =
    [
        (32512, Cursors.Arrow), (32513, Cursors.IBeam), (32514, Cursors.WaitCursor), (32515, Cursors.Cross),
        (32516, Cursors.UpArrow), (32642, Cursors.SizeNWSE), (32643, Cursors.SizeNESW), (32644, Cursors.SizeWE),
        (32645, Cursors.SizeNS), (32646, Cursors.SizeAll), (32648, Cursors.No), (32649, Cursors.Hand),
        (32650, Cursors.AppStarting), (32651, Cursors.Help),
    ];

    readonly object _lock = new();
    Thread? _thread;
    volatile bool _stopped, _resend;
    IntPtr _handle;
    CursorPosition? _position;

    public void Start()
    {
        if (_thread != null) return;
        _thread = new Thread(Loop) { IsBackground = true, Name = "cursor" };
        _thread.Start();
    }

    public void Resend() => _resend = true;

    void Loop()
    {
        // Loaded once per thread, so each reported handle is matched by a dictionary lookup.
        var shapes = Standard.ToDictionary(s => Native.LoadCursor(IntPtr.Zero, (IntPtr)s.Id), s => s.Cursor);
        while (!_stopped)
        {
            var info = new Native.CursorInfo { Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf<Native.CursorInfo>() };
            if (Native.GetCursorInfo(ref info))
            {
                // The flag is read and cleared together, so one Resend forces one shape and one
                // position event.
                bool again = _resend;
                _resend = false;
                if (info.Cursor != _handle || again)
                {
                    _handle = info.Cursor;
                    OnShape?.Invoke(Shape(info.Cursor, shapes.TryGetValue(info.Cursor, out var c) ? c : Cursors.Arrow));
                }
                var bounds = Displays.Bounds(DisplayID);
                // Example: a display at Left 1920 and Width 1920 with the cursor at X 2880 gives
                // 0.5. Max(1, …) keeps a zero-sized display from dividing by zero, and the cursor
                // is visible only while showing and inside this display.
                var position = new CursorPosition(
                    (info.Position.X - bounds.Left) / (double)Math.Max(1, bounds.Width),
                    (info.Position.Y - bounds.Top) / (double)Math.Max(1, bounds.Height),
                    (info.Flags & 1) != 0 && bounds.Contains(info.Position.X, info.Position.Y));
                if (position != _position || again)
                {
                    _position = position;
                    OnPosition?.Invoke(position);
                }
            }
            Thread.Sleep(16);
        }
    }

    static CursorShape Shape(IntPtr handle, Cursor cursor)
    {
        const int size = 32;
        using var image = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(image))
        {
            g.Clear(Color.Transparent);
            cursor.Draw(g, new Rectangle(0, 0, size, size));
        }
        using var png = new MemoryStream();
        image.Save(png, ImageFormat.Png);
        // The handle's low 32 bits serve as the shape's id.
        return new CursorShape((uint)handle.ToInt64(), cursor.HotSpot.X, cursor.HotSpot.Y, size, size, png.ToArray());
    }

    /// <summary>
    /// The loop stops within one sleep, and the thread is not joined.
    /// </summary>
    public void Dispose() => _stopped = true;
}
