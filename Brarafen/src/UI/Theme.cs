/*
 * Holds the shared palette, fonts and control factories the windows build from. Label and the two
 * button factories return new, ready-styled controls on each call. Dialog and DialogButtons are
 * meant to be used in that order: the first sets up the form and returns its column, and the
 * second adds the action and Cancel buttons at the end of that column. AppIcon makes one icon and
 * hands back the same instance afterwards.
 */
namespace Brarafen.UI;

/// <summary>Skylight's colours, fonts and the few controls every page builds from.</summary>
public static class Theme
{
    public static readonly Color Background = Color.FromArgb(245, 246, 248);
    public static readonly Color Card = Color.White;
    public static readonly Color Border = Color.FromArgb(222, 225, 230);
    public static readonly Color Text = Color.FromArgb(28, 30, 33);
    public static readonly Color Secondary = Color.FromArgb(104, 110, 118);
    public static readonly Color Accent = Color.FromArgb(0, 103, 192);
    public static readonly Color Good = Color.FromArgb(16, 124, 16);
    public static readonly Color Warn = Color.FromArgb(157, 93, 0);
    public static readonly Color Bad = Color.FromArgb(196, 43, 28);

    public static readonly Font Body = new("Segoe UI", 9f);
    public static readonly Font Small = new("Segoe UI", 8f);
    public static readonly Font Bold = new("Segoe UI", 9f, FontStyle.Bold);
    public static readonly Font Title = new("Segoe UI Semibold", 11f);
    public static readonly Font Heading = new("Segoe UI Semibold", 14f);
    public static readonly Font Big = new("Segoe UI Light", 22f);

    /// <summary>
    /// Each call returns a new auto-sized label, falling back to the body font, main text colour
    /// and a small vertical margin.
    /// </summary>
    public static Label Label(string text, Font? font = null, Color? color = null, Padding? margin = null) => new()
    {
        Text = text, Font = font ?? Body, ForeColor = color ?? Text, AutoSize = true,
        Margin = margin ?? new Padding(0, 1, 0, 3), BackColor = Color.Transparent,
    };

    /// <summary>
    /// The filled accent button for a window's main action; its border is removed.
    /// </summary>
    public static Button PrimaryButton(string text) => new()
    {
        Text = text, AutoSize = true, Font = Bold, BackColor = Accent, ForeColor = Color.White,
        FlatStyle = FlatStyle.Flat, Padding = new Padding(10, 2, 10, 2), Margin = new Padding(0, 3, 8, 3),
        FlatAppearance = { BorderSize = 0 },
    };

    /// <summary>
    /// The plain button with a border, used for every other action.
    /// </summary>
    public static Button SecondaryButton(string text) => new()
    {
        Text = text, AutoSize = true, Font = Body, BackColor = Card, ForeColor = Text,
        FlatStyle = FlatStyle.Flat, Padding = new Padding(8, 1, 8, 1), Margin = new Padding(0, 3, 8, 3),
        FlatAppearance = { BorderColor = Border },
    };

    /// <summary>Makes <paramref name="form"/> a fixed dialog that fits what it holds; returns the column to fill, already added.</summary>
    public static FlowLayoutPanel Dialog(Form form)
    {
        form.Icon = AppIcon();
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.MaximizeBox = form.MinimizeBox = false;
        form.StartPosition = FormStartPosition.CenterParent;
        // GrowAndShrink lets the form take the size of its contents in both directions, so dialogs
        // are sized by the column and not by a fixed size.
        form.AutoSize = true;
        form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        form.BackColor = Background;
        var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(20), WrapContents = false };
        form.Controls.Add(layout);
        return layout;
    }

    /// <summary>The dialog's action and Cancel, at the end of <paramref name="layout"/>, as its Enter and Escape.</summary>
    public static void DialogButtons(Form form, FlowLayoutPanel layout, string action, Action onAction)
    {
        var buttons = new FlowLayoutPanel { AutoSize = true };
        var primary = PrimaryButton(action);
        var cancel = SecondaryButton("Cancel");
        // Because Cancel carries a DialogResult, clicking it ends ShowDialog with Cancel without
        // any handler. The primary button has none, so onAction decides whether and how the dialog
        // closes.
        cancel.DialogResult = DialogResult.Cancel;
        primary.Click += (_, _) => onAction();
        buttons.Controls.Add(primary);
        buttons.Controls.Add(cancel);
        layout.Controls.Add(buttons);
        form.AcceptButton = primary;
        form.CancelButton = cancel;
    }

    static Icon? _appIcon;

    /// <summary>The program's icon, made once: each GetHicon is a handle of its own. The artwork is missing: a blank placeholder.</summary>
    public static Icon AppIcon()
    {
        // The cached icon is returned from the second call onward, so only one handle is created.
        if (_appIcon != null) return _appIcon;
        using var blank = new Bitmap(32, 32);
        using (var g = Graphics.FromImage(blank)) g.Clear(Accent);
        return _appIcon = Icon.FromHandle(blank.GetHicon());
    }
}
