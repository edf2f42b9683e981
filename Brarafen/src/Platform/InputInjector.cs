using System.Runtime.InteropServices;
using Brarafen.Core;

namespace Brarafen.Platform;

/// <summary>
/// Replays the viewer's input with SendInput. Pointer positions arrive normalized to the display
/// (0 to 1 across its width and height) and go out as absolute positions on the virtual desktop;
/// key codes are Windows virtual-key codes, with bit 0 of Flags marking an extended key. What is
/// held down is remembered (keys with their flags), so ReleaseAll lets go of exactly that.
/// </summary>
public sealed class InputInjector(uint displayID) : IInputInjector
{
    public uint DisplayID { get; set; } = displayID;
    public Action<int>? OnInputBlocked { get; set; }
    public Action<string>? OnInputNotice { get; set; }

    readonly Dictionary<ushort, ulong> _keys = [];
    readonly HashSet<MouseButton> _buttons = [];

    public void Handle(InputEvent e)
    {
        switch (e.Kind)
        {
            case InputKind.MouseMove:
                Send(Mouse(e.X, e.Y, Native.MouseMove));
                break;
            case InputKind.MouseDown:
                _buttons.Add(e.Button);
                Send(Mouse(e.X, e.Y, Native.MouseMove), Mouse(e.X, e.Y, ButtonFlag(e.Button, down: true)));
                break;
            case InputKind.MouseUp:
                _buttons.Remove(e.Button);
                Send(Mouse(e.X, e.Y, Native.MouseMove), Mouse(e.X, e.Y, ButtonFlag(e.Button, down: false)));
                break;
            case InputKind.Scroll:
                // Lines become wheel notches; precise (pixel) deltas a notch per 40 pixels.
                double perUnit = e.Precise ? Native.WheelDelta / 40.0 : Native.WheelDelta;
                var scroll = new List<Native.Input>();
                if (e.Y != 0) scroll.Add(Wheel(Native.Wheel, (int)Math.Round(e.Y * perUnit)));
                if (e.X != 0) scroll.Add(Wheel(Native.HWheel, (int)Math.Round(e.X * perUnit)));
                if (scroll.Count > 0) Send([.. scroll]);
                break;
            case InputKind.KeyDown:
                _keys[e.Code] = e.Flags;
                Send(Key(e.Code, e.Flags, up: false));
                break;
            case InputKind.KeyUp:
                _keys.Remove(e.Code);
                Send(Key(e.Code, e.Flags, up: true));
                break;
            case InputKind.FlagsChanged:
                // A modifier alone: pressed if it was up, released if it was down.
                bool up = _keys.Remove(e.Code);
                if (!up) _keys[e.Code] = e.Flags;
                Send(Key(e.Code, e.Flags, up));
                break;
            case InputKind.ReleaseAll:
                ReleaseAll();
                break;
        }
    }

    public void ReleaseAll()
    {
        var inputs = _keys.Select(k => Key(k.Key, k.Value, up: true)).ToList();
        // A button is let go where the pointer is.
        foreach (var b in _buttons)
            inputs.Add(new Native.Input { Type = Native.InputMouse, U = { Mouse = { Flags = ButtonFlag(b, down: false) } } });
        _keys.Clear();
        _buttons.Clear();
        if (inputs.Count > 0) Send([.. inputs]);
    }

    static uint ButtonFlag(MouseButton b, bool down) => b switch
    {
        MouseButton.Right => down ? Native.RightDown : Native.RightUp,
        MouseButton.Other => down ? Native.MiddleDown : Native.MiddleUp,
        _ => down ? Native.LeftDown : Native.LeftUp,
    };

    Native.Input Mouse(double x, double y, uint flags)
    {
        var bounds = Displays.Bounds(DisplayID);
        var desktop = SystemInformation.VirtualScreen;
        double px = bounds.Left + Math.Clamp(x, 0, 1) * (bounds.Width - 1);
        double py = bounds.Top + Math.Clamp(y, 0, 1) * (bounds.Height - 1);
        // Absolute coordinates span 0..65535 across the virtual desktop.
        return new Native.Input
        {
            Type = Native.InputMouse,
            U = { Mouse = {
                Dx = (int)Math.Round((px - desktop.Left) * 65535 / Math.Max(1, desktop.Width - 1)),
                Dy = (int)Math.Round((py - desktop.Top) * 65535 / Math.Max(1, desktop.Height - 1)),
                Flags = flags | Native.Absolute | Native.VirtualDesk } },
        };
    }

    static Native.Input Wheel(uint flags, int amount) =>
        new() { Type = Native.InputMouse, U = { Mouse = { MouseData = unchecked((uint)amount), Flags = flags } } };

    static Native.Input Key(ushort vk, ulong flags, bool up) => new()
    {
        Type = Native.InputKeyboard,
        U = { Keyboard = { Vk = vk, Flags = ((flags & 1) != 0 ? Native.KeyExtended : 0) | (up ? Native.KeyUp : 0) } },
    };

    void Send(params Native.Input[] inputs)
    {
        uint sent = Native.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Native.Input>());
        // Windows refuses input aimed at a window of higher integrity (UIPI): say so once per refusal.
        if (sent != inputs.Length) OnInputBlocked?.Invoke(Marshal.GetLastWin32Error());
    }
}
