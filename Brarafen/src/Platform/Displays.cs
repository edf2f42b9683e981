using System.Drawing;
using System.Runtime.InteropServices;
using Brarafen.Core;

namespace Brarafen.Platform;

/// <summary>One of this PC's screens: its place on the desktop in pixels and its scale.</summary>
public sealed record ScreenMonitor(uint Id, string Name, Rectangle Bounds, double Scale, string DeviceName);

/// <summary>This PC's screens, numbered from 1 in the order Windows lists them.</summary>
public static class Displays
{
    public static IReadOnlyList<ScreenMonitor> List()
    {
        double scale = 1;
        // One desktop scale for all screens: the system DPI over the 96 of 100%.
        try { using var g = Graphics.FromHwnd(IntPtr.Zero); scale = Math.Max(1, g.DpiX / 96.0); }
        catch { }
        var screens = Screen.AllScreens;
        return screens.Select((s, i) => new ScreenMonitor((uint)(i + 1),
            s.Primary ? "Main display" : $"Display {i + 1}", s.Bounds, scale, s.DeviceName)).ToList();
    }

    public static ScreenMonitor? Find(uint id) => List().FirstOrDefault(m => m.Id == id);

    /// <summary>Where the screen lies on the desktop; the first screen's place when it is gone.</summary>
    public static Rectangle Bounds(uint id) => (Find(id) ?? List().First()).Bounds;

    /// <summary>The screen's size in points, as the viewer lays it out.</summary>
    public static DisplayInfo Info(ScreenMonitor m) =>
        new(m.Id, m.Name, (int)Math.Round(m.Bounds.Width / m.Scale), (int)Math.Round(m.Bounds.Height / m.Scale), m.Scale);

    /// <summary>The screen's refresh rate in Hz; 60 when Windows does not say.</summary>
    public static int RefreshRate(ScreenMonitor m)
    {
        var mode = new DevMode { dmSize = (short)Marshal.SizeOf<DevMode>() };
        try
        {
            if (EnumDisplaySettings(m.DeviceName, -1 /* ENUM_CURRENT_SETTINGS */, ref mode) && mode.dmDisplayFrequency > 1)
                return mode.dmDisplayFrequency;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
        return 60;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DevMode devMode);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
    }
}
