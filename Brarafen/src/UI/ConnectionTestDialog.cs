/*
 * Shows a connection test report in a read-only, fixed-width text box, with a button bar to close
 * the window, copy the report to the clipboard, or save it to a text file. A note in the bar says
 * where the report was saved, or that it could not be saved automatically. The report's line feeds
 * become CR LF for the text box and the clipboard, while the saved file keeps the report's own
 * line endings.
 */
using System.Text;

namespace Brarafen.UI;

/// <summary>Shows a connection test report, and lets it be copied or saved.</summary>
internal sealed class ConnectionTestDialog : Form
{
    public ConnectionTestDialog(string report, string? savedPath)
    {
        Text = "Connection Test";
        Icon = Theme.AppIcon();
        Font = Theme.Body;
        BackColor = Theme.Background;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(820, 560);
        MinimumSize = new Size(480, 320);

        // A multiline Windows text box breaks lines only at CR LF, so each bare LF in the report
        // is converted for display.
        var text = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Dock = DockStyle.Fill,
            Font = new Font("Consolas", 9.5f),
            Text = report.Replace("\n", "\r\n"),
            BackColor = Color.White
        };
        text.Select(0, 0);   // start at the top, not with the last line selected

        // With right-to-left flow, the first control added sits at the right edge, so Close is
        // rightmost and the note ends up leftmost.
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(10)
        };
        var close = Theme.PrimaryButton("Close");
        var copy = Theme.SecondaryButton("Copy Report");
        var save = Theme.SecondaryButton("Save…");
        var note = Theme.Label(savedPath is not null ? $"Saved to {savedPath}" : "The report couldn't be saved automatically — use Save….",
            Theme.Small, Theme.Secondary);
        note.Margin = new Padding(10, 10, 0, 0);

        close.Click += (_, _) => Close();
        copy.Click += (_, _) =>
        {
            // The button says "Copied" only after the clipboard took the text.
            try { Clipboard.SetDataObject(report.Replace("\n", "\r\n"), true); copy.Text = "Copied"; }
            catch (Exception e) { MessageBox.Show(this, "Couldn't copy: " + e.Message, "Connection Test"); }
        };
        save.Click += (_, _) =>
        {
            using var dialog = new SaveFileDialog
            {
                Title = "Save Connection Test",
                Filter = "Text file (*.txt)|*.txt",
                DefaultExt = "txt",
                FileName = "Connection Test " + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss")
            };
            // Cancelling the file dialog returns without writing anything or showing a message.
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // Written as UTF-8 without a byte order mark, with the report's own line endings.
            try { File.WriteAllText(dialog.FileName, report, new UTF8Encoding(false)); }
            catch (Exception e) { MessageBox.Show(this, "Couldn't save: " + e.Message, "Connection Test"); }
        };

        bar.Controls.AddRange([close, copy, save, note]);
        // Docked controls are laid out from the last one added back to the first, so the bar
        // claims the bottom edge before the text box fills what remains.
        Controls.Add(text);
        Controls.Add(bar);
        // Enter and Esc both close the dialog.
        AcceptButton = close;
        CancelButton = close;
    }

    /// <summary>
    /// Computed once, as a folder under the user's local application data.
    /// </summary>
    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Skylight", "Connection Tests");
}
