/*
 * InputInjector is tested through the lines the logging SendInput writes to sendinput.log.
 * Injected notes the log's length, runs the events, then reads only what was added. It opens the
 * log with FileShare.ReadWrite so it can still read while the log stays open for writing.
 */
using System.Windows.Forms;
using Brarafen.Core;
using Brarafen.Platform;
using Xunit;

namespace Brarafen.Tests;

// Runs against the user32 stand-in (stubs/win32/user32.c), which logs the INPUT records SendInput
// is given, under the README's xvfb-run.
public class PlatformTests
{
    static readonly string SendInputLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Brarafen", "sendinput.log");

    static List<string> Injected(Action<InputInjector> act)
    {
        long before = File.Exists(SendInputLog) ? new FileInfo(SendInputLog).Length : 0;
        act(new InputInjector(1));
        using var log = new FileStream(SendInputLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        log.Position = before;
        return new StreamReader(log).ReadToEnd().Split(['\n'], StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    [Fact]
    public void InjectorSendsAbsoluteClicksKeysAndScrolls()
    {
        var screen = Screen.PrimaryScreen.Bounds;
        var desktop = SystemInformation.VirtualScreen;
        // Maps a fraction of the primary screen to SendInput's 0–65535 range across the virtual
        // desktop. Example: with the screen and desktop both 1920 wide at 0, x = 0.25 gives 479.75
        // pixels, and 479.75 × 65535 / 1919 ≈ 16383.75, which rounds to 16384.
        int X(double x) => (int)Math.Round((screen.Left + x * (screen.Width - 1) - desktop.Left) * 65535 / (desktop.Width - 1));
        int Y(double y) => (int)Math.Round((screen.Top + y * (screen.Height - 1) - desktop.Top) * 65535 / (desktop.Height - 1));

        var records = Injected(i =>
        {
            i.Handle(InputEvent.MouseDown(MouseButton.Right, 0.25, 0.5, 1));
            i.Handle(InputEvent.MouseUp(MouseButton.Right, 0.25, 0.5, 1));
            i.Handle(InputEvent.KeyDown(0x41, 0));
            i.Handle(InputEvent.KeyUp(0x41, 0));
            i.Handle(InputEvent.Scroll(0, -2));
        });
        // Each button event is an absolute move plus the button flag (0xc001 move, then 0xc008
        // right down, 0xc010 right up). A key-up adds 0x2. Scrolling by −2 sends −240, which is
        // two wheel notches of 120.
        Assert.Equal(
        [
            $"mouse dx={X(0.25)} dy={Y(0.5)} data=0 flags=0xc001", $"mouse dx={X(0.25)} dy={Y(0.5)} data=0 flags=0xc008",
            $"mouse dx={X(0.25)} dy={Y(0.5)} data=0 flags=0xc001", $"mouse dx={X(0.25)} dy={Y(0.5)} data=0 flags=0xc010",
            "key vk=0x41 scan=0x0 flags=0x0", "key vk=0x41 scan=0x0 flags=0x2",
            "mouse dx=0 dy=0 data=-240 flags=0x800",
        ], records);
    }

    [Fact]
    public void ReleaseAllLetsGoOfWhatIsHeld()
    {
        var records = Injected(i =>
        {
            i.Handle(InputEvent.KeyDown(0x10, 0));
            i.Handle(InputEvent.FlagsChanged(0xA2, 1));
            i.Handle(InputEvent.MouseDown(MouseButton.Left, 0.5, 0.5, 1));
            i.ReleaseAll();
            i.ReleaseAll();
        });
        // The first four records are the two key presses and the move plus left down. What follows
        // must be exactly three releases: a key-up, an extended key-up (0x3) and a left-up (0x4)
        // with no move. The second ReleaseAll adds nothing.
        Assert.Equal(["key vk=0x10 scan=0x0 flags=0x2", "key vk=0xa2 scan=0x0 flags=0x3", "mouse dx=0 dy=0 data=0 flags=0x4"], records.Skip(4));
    }
}
