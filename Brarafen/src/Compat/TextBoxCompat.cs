using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Brarafen;

/// <summary>TextBox.PlaceholderText, which net48's Windows Forms lacks: the cue banner of the Windows edit control.</summary>
internal static class TextBoxCompat
{
    static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var text) ? text : "";
            set
            {
                Placeholders.Remove(box);
                Placeholders.Add(box, value);
                if (box.IsHandleCreated) Show(box, value);
                else box.HandleCreated += (_, _) => Show(box, box.PlaceholderText);
            }
        }
    }

    static void Show(TextBox box, string text)
    {
        // EM_SETCUEBANNER, shown even while the box has focus. Elsewhere there is no edit control to ask.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) SendMessage(box.Handle, 0x1501, (IntPtr)1, text);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, string lParam);
}
