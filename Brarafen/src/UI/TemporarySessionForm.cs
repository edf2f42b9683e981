/*
 * Runs a temporary remote session from one window in three stages: it shows the controller's
 * network state (starting, sign-in with a QR code and browser link, waiting for approval, failed,
 * running), lets the user pick an online peer or type an ID with a password, and then ends the
 * session. Each network change calls Refresh through the controller's OnChange callback; Refresh
 * updates the status line and rebuilds the peer list only when its set of IDs changes. Go checks
 * the input, resolves the target and hands the connection to the tray context, after which the
 * picker is frozen. Closing the window is cancelled and turned into EndAsync, which runs the end
 * steps and any removal steps, shows TemporaryReportForm with the results, and only then lets the
 * window close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Brarafen.App;
using Brarafen.Core;

namespace Brarafen.UI;

/// One window for the whole temporary session: join the computer you want to work on.
/// The same window guides a new device through Tailscale's browser sign-in first.
internal sealed class TemporarySessionForm : Form
{
    private readonly AppModel _model;
    /// <summary>
    /// Built by this window in its constructor, so each form instance drives its own temporary
    /// network and end steps.
    /// </summary>
    private readonly TemporarySessionController _controller;

    private readonly Label _status;
    /// <summary>
    /// AutoSize makes the picture box take the size of the rendered code; it stays hidden until
    /// ShowSignIn has a URL to draw.
    /// </summary>
    private readonly PictureBox _qr = new() { SizeMode = PictureBoxSizeMode.AutoSize, Visible = false, Margin = new Padding(0, 8, 0, 8) };
    private readonly LinkLabel _open = new() { Text = "Open in this computer's browser", AutoSize = true, Visible = false, Font = Theme.Small, Margin = new Padding(0, 2, 0, 0) };
    private readonly Label _browserNote = Theme.Label(
        "The browser keeps its own history and cookies, so only use this link on a computer that is yours.",
        Theme.Small, Theme.Secondary);
    private readonly Card _pickCard = new();
    /// <summary>
    /// IntegralHeight is off so the list keeps its fixed 110-pixel height instead of snapping to a
    /// whole number of rows.
    /// </summary>
    private readonly ListBox _peers = new() { Height = 110, Width = 440, Font = Theme.Body, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle };
    /// <summary>
    /// Host IDs kept in step with _peers.Items: row i of the list box is _peerIds[i]. Go uses this
    /// to turn a selection into an ID, and Refresh compares it to decide whether to rebuild the
    /// list.
    /// </summary>
    private readonly List<string> _peerIds = new();
    private readonly Label _noPeers = Theme.Label("", Theme.Small, Theme.Secondary);
    private readonly TextBox _typed = new() { Width = 440, PlaceholderText = "Skylight ID or address" };
    private readonly TextBox _password = new() { Width = 440, UseSystemPasswordChar = true, PlaceholderText = "Password shown in Skylight on that computer" };
    private readonly Label _error = Theme.Label("", Theme.Small, Theme.Bad);
    private readonly Button _connect = Theme.PrimaryButton("Connect");
    private readonly Button _received = Theme.SecondaryButton("Show Received Files");
    private readonly Button _end = Theme.SecondaryButton("End Session");
    private readonly CheckBox _remove = new() { Text = "Also remove Skylight from this computer", AutoSize = true, Font = Theme.Body };

    private string? _shownUrl; // the login URL we drew, so we redraw only when it changes
    /// <summary>
    /// Stays false until ending has finished, or a blocking end has run; until then OnClosing
    /// cancels ordinary closes and starts ending instead.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Set by Go once a connection has been handed to the tray; from then on Refresh keeps the card
    /// enabled and no longer touches the peer list.
    /// </summary>
    private bool _connected;
    /// <summary>
    /// Read once at construction. It decides both whether the checkbox is shown and whether its
    /// value is honoured when ending.
    /// </summary>
    private readonly bool _mayRemove;
    /// <summary>
    /// Shared by EndAsync and EndBlocking: once it is non-null, ending has begun and later calls
    /// start nothing new.
    /// </summary>
    private Task? _endTask;

    /// <param name="model">The install behind this window.</param>
    public TemporarySessionForm(AppModel model)
    {
        _model = model;
        _controller = new TemporarySessionController(model);
        _mayRemove = TemporarySessionController.MayOfferRemoval(model);

        Text = "Temporary Session — Skylight";
        Icon = Theme.AppIcon();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // GrowAndShrink lets the form resize to fit as the sign-in stage shows or hides the QR
        // code and link.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = Theme.Background;
        Font = Theme.Body;

        var layout = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            Padding = new Padding(24, 20, 24, 20),
            WrapContents = false,
            MaximumSize = new Size(560, 0),
        };
        layout.Controls.Add(Theme.Label("Temporary Session", Theme.Heading));

        var intro = Theme.Label(
            "Use this on a borrowed or public computer. Skylight starts its own temporary Tailscale device, " +
            "and when you finish it removes that device and deletes everything the session created here.",
            Theme.Body, Theme.Secondary);
        intro.MaximumSize = new Size(510, 0);
        layout.Controls.Add(intro);

        // Step 1: sign in.
        var signInPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        signInPanel.Controls.Add(Theme.Label("Step 1: Sign in to Tailscale", Theme.Title));
        _status = Theme.Label("", Theme.Body, Theme.Secondary);
        _status.MaximumSize = new Size(480, 0);
        signInPanel.Controls.Add(_status);
        signInPanel.Controls.Add(_qr);
        // The link opens whatever AuthURL the network holds at click time, not necessarily the one
        // drawn as the QR code.
        _open.LinkClicked += (_, _) => OpenAuthURL();
        signInPanel.Controls.Add(_open);
        _browserNote.MaximumSize = new Size(480, 0);
        _browserNote.Visible = false;
        signInPanel.Controls.Add(_browserNote);
        var signInCard = new Card { Margin = new Padding(0, 14, 0, 12), MinimumSize = new Size(510, 0) };
        signInCard.Controls.Add(signInPanel);
        signInPanel.Location = new Point(16, 16);
        layout.Controls.Add(signInCard);

        // Step 2: choose the computer.
        var pick = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        pick.Controls.Add(Theme.Label("Step 2: Choose the computer", Theme.Title));
        pick.Controls.Add(Theme.Label("Skylight computers online on this Tailscale account", Theme.Small, Theme.Secondary));
        pick.Controls.Add(_peers);
        _noPeers.MaximumSize = new Size(440, 0);
        pick.Controls.Add(_noPeers);
        pick.Controls.Add(Theme.Label("Or type an ID or address", Theme.Small, Theme.Secondary));
        pick.Controls.Add(_typed);
        pick.Controls.Add(Theme.Label("Password", Theme.Small, Theme.Secondary));
        pick.Controls.Add(_password);
        pick.Controls.Add(_error);
        _error.MaximumSize = new Size(440, 0);
        var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 8, 0, 0) };
        actions.Controls.Add(_connect);
        actions.Controls.Add(_received);
        pick.Controls.Add(actions);
        _pickCard.Controls.Add(pick);
        pick.Location = new Point(16, 16);
        _pickCard.MinimumSize = new Size(510, 0);
        // Disabled until Refresh sees the network ready.
        _pickCard.Enabled = false;
        layout.Controls.Add(_pickCard);

        // What happens to the computer, and what cannot be promised.
        var note = Theme.Label(
            "Nothing from this session is saved in Skylight: not the computer, the password, the file history or the log, " +
            "and no device is trusted. Windows still keeps its own records that a program ran, such as Prefetch and Amcache, " +
            "and your Tailscale account's admin log shows that a device joined and left.",
            Theme.Small, Theme.Secondary);
        note.MaximumSize = new Size(510, 0);
        layout.Controls.Add(note);

        // The removal checkbox and its explanation appear only when removal may be offered.
        if (_mayRemove)
        {
            _remove.Margin = new Padding(0, 12, 0, 0);
            layout.Controls.Add(_remove);
            layout.Controls.Add(Theme.Label(
                "When you choose End Session, this deletes Skylight's settings and the program folder and then closes Skylight.",
                Theme.Small, Theme.Secondary));
        }

        var footer = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 14, 0, 0),
        };
        footer.Controls.Add(_end);
        layout.Controls.Add(footer);
        Controls.Add(layout);

        // Keep the long wrapped texts at the form width once they are laid out.
        foreach (var label in layout.Controls.OfType<Label>()) label.MaximumSize = new Size(510, 0);

        // The received-files button appears only after Go hands off a connection.
        _received.Visible = false;
        _received.Click += (_, _) => _controller.ShowReceivedFiles();
        // Removal is requested only when it is both allowed and checked. A second click returns
        // the task already running, so ending happens once.
        _end.Click += (_, _) => { _ = EndAsync(removeSkylight: _mayRemove && _remove.Checked); };
        _connect.Click += (_, _) => Go();
        // These two handlers keep the inputs mutually exclusive: picking a row clears the typed
        // text, and typing clears the selection. Go still prefers typed text if both are somehow
        // set.
        _peers.SelectedIndexChanged += (_, _) => { if (_peers.SelectedIndex >= 0) _typed.Text = ""; };
        _typed.TextChanged += (_, _) => { if (_typed.Text.Length > 0) _peers.ClearSelected(); };
        // Enter in the password box runs Go, and SuppressKeyPress stops the key from reaching the
        // text box.
        _password.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Go(); } };
        // No accept button, so Enter in other fields does not start a connection.
        AcceptButton = null;

        // The IsDisposed check keeps a late change notification from touching a form that has
        // already been disposed.
        _controller.Network.OnChange = () => { if (!IsDisposed) Refresh(); };
        FormClosing += OnClosing;
        _controller.Start();
        // Draws the starting state at once rather than waiting for the first change notification.
        Refresh();
    }

    /// Ends the session. Calling it twice returns the same work, done only once.
    public Task EndAsync(bool removeSkylight = false)
    {
        // Example: a click on End Session and then a window close both return this same task, and
        // the end steps run once.
        if (_endTask is not null) return _endTask;
        var ended = new TaskCompletionSource();
        // Assigned before RunEndAsync starts, so any call made while ending is under way gets this
        // task back.
        _endTask = ended.Task;
        _ = RunEndAsync(removeSkylight, ended);
        return _endTask;
    }

    /// Used on Windows shutdown: ends the session without waiting, so it never holds up
    /// the restart or log-off.
    public void EndBlocking()
    {
        if (_endTask is not null) return;
        // Marks ending as begun, so a later EndAsync returns a completed task and does no work.
        _endTask = Task.CompletedTask;
        try { _controller.EndBlocking(); } catch { /* never stop the shutdown */ }
        // Lets any later close through OnClosing without cancelling it.
        _allowClose = true;
    }

    /// <param name="done">Resolved once ending has finished, whatever happened.</param>
    private async Task RunEndAsync(bool removeSkylight, TaskCompletionSource done)
    {
        try
        {
            // Disables the whole window so nothing can be clicked while the end steps are awaited.
            Enabled = false;
            _status.Text = "Ending the temporary session…";
            var results = await _controller.EndAsync();
            var context = TrayContext.Current;
            Action? finishRemoval = null;
            if (removeSkylight && _mayRemove)
            {
                // Its return value is what DeleteData is given to delete.
                var released = context.StopForRemoval();
                // Settings first, then the startup entry.
                results.AddRange(SkylightRemoval.DeleteData(released));
                results.Add(SkylightRemoval.RemoveStartup());
                // The program folder last; its deletion runs after the window has closed.
                (var foldersResult, finishRemoval) = SkylightRemoval.PrepareInstallFolderDelete();
                results.Add(foldersResult);
            }
            else
            {
                // Cleared when removal is not allowed, so the report's button text and the final
                // branch match what was actually done.
                removeSkylight = false;
            }
            Enabled = true;
            // Shown modally: the lines after it wait until the user closes the report.
            using (var report = new TemporaryReportForm(results, removed: removeSkylight))
                report.ShowDialog();
            // Set before Close so OnClosing lets this close through instead of starting another
            // end.
            _allowClose = true;
            Close();
            if (removeSkylight)
            {
                // Runs only after the window has closed and only when removal was prepared;
                // finishRemoval stays null otherwise.
                finishRemoval?.Invoke();
                context.ExitAfterRemoval();
            }
            else
            {
                // Logging resumes now that the session is over.
                TemporarySessionController.LoggingSuspended = false;
                context.TemporaryEnded();
            }
        }
        finally { done.TrySetResult(); }
    }

    private void Go()
    {
        _error.Text = "";
        var typed = _typed.Text.Trim();
        // Typed text wins over a selection. Example: nothing typed and row 2 selected gives
        // _peerIds[2].
        if (typed.Length == 0 && _peers.SelectedIndex >= 0) typed = _peerIds[_peers.SelectedIndex];
        if (typed.Length == 0) { _error.Text = "Choose a computer or type its ID."; return; }
        if (_password.Text.Length == 0) { _error.Text = "Enter the password."; _password.Focus(); return; }

        // A null result means the target was rejected; problem may carry the reason, and a generic
        // message is used otherwise.
        var target = _controller.Resolve(typed, out var saved, out var problem);
        if (target is null) { _error.Text = problem ?? "That computer can't be reached."; return; }
        var password = _password.Text;
        // The box is cleared as soon as the password has been read into a local.
        _password.Text = "";

        // This must be set before Refresh. Otherwise Refresh would keep rebuilding the list.
        _connected = true; // let Refresh still update the status line, but stop offering the picker
        // The picker's controls are frozen one by one, not through the card, so the received-files
        // button in the same card stays usable.
        _connect.Enabled = false;
        _typed.Enabled = false;
        _peers.Enabled = false;
        _password.Enabled = false;
        _received.Visible = true;

        // Hand this temporary session to the tray to connect.
        TrayContext.Current.OpenTemporarySession(_controller, saved, target, password);
        Refresh();
    }

    private new void Refresh()
    {
        var net = _controller.Network;
        // Matched as plain strings. Any other state, including the starting ones, falls to the
        // default branch, which changes only the status line.
        switch (net.State)
        {
            case "Running":
                _status.Text = $"Signed in. This temporary device is {net.Address}.";
                _status.ForeColor = Theme.Good;
                // Once signed in, the QR code, link and browser note are hidden.
                _qr.Visible = _open.Visible = _browserNote.Visible = false;
                break;
            case "NeedsLogin":
                _status.ForeColor = Theme.Secondary;
                _status.Text = "Scan this code with your phone and sign in to the Tailscale account that your computers use.";
                ShowSignIn(net.AuthURL);
                break;
            case "NeedsMachineAuth":
                _status.ForeColor = Theme.Warn;
                _status.Text = "Your Tailscale account needs an administrator to approve this device. " +
                               "Approve skylight-temp in the admin console, or end the session and try again.";
                _qr.Visible = _open.Visible = _browserNote.Visible = false;
                break;
            case "Failed":
                _status.ForeColor = Theme.Bad;
                _status.Text = _controller.Network.Error ?? "The temporary connection could not start.";
                _qr.Visible = _open.Visible = _browserNote.Visible = false;
                break;
            default:
                _status.ForeColor = Theme.Secondary;
                _status.Text = "Starting the temporary connection…";
                break;
        }

        // The picker is usable only while the network is ready. Once a connection has been handed
        // off, Go has disabled the picker's own controls, and the card stays enabled for the
        // received-files button inside it.
        _pickCard.Enabled = net.IsReady || _connected;
        // After handoff the list stays as it is.
        if (_connected) return;

        // Only online peers whose HostID is exactly nine characters are listed.
        var computers = net.Peers.Where(p => p.HostID.Length == 9 && p.Online).ToList();
        var ids = computers.Select(p => p.HostID).ToList();
        // Rebuilds only when the ordered ID list differs, so repeated change notifications don't
        // reset the user's selection. Example: IDs [A, B] both times means no rebuild.
        if (!ids.SequenceEqual(_peerIds))
        {
            // Remembers the selected ID before clearing. Example: B was selected and the new list
            // is [C, B], so row 1 is selected again; if B is gone, nothing is selected.
            var selected = _peers.SelectedIndex >= 0 ? _peerIds[_peers.SelectedIndex] : null;
            _peerIds.Clear();
            _peerIds.AddRange(ids);
            _peers.Items.Clear();
            foreach (var p in computers)
                _peers.Items.Add(p.Name.Length > 0 ? $"{p.DisplayName}   ·   {p.Name}" : p.DisplayName);
            if (selected is not null)
            {
                var again = ids.IndexOf(selected);
                if (again >= 0) _peers.SelectedIndex = again;
            }
        }

        // The hint appears only when the network is ready and the filtered list is empty; in every
        // other case the text is cleared.
        _noPeers.Text = !net.IsReady
            ? ""
            : computers.Count == 0
                ? "No Skylight computers are online on this account. Check that Skylight is open on the one you want and that Private Connection is on."
                : "";
    }

    private void ShowSignIn(Uri? url)
    {
        // With no URL, the QR code, link and note are hidden.
        if (url is null)
        {
            _qr.Visible = _open.Visible = _browserNote.Visible = false;
            return;
        }
        // The code is rendered only when the URL string changes, not on every refresh.
        if (_shownUrl != url.ToString())
        {
            _shownUrl = url.ToString();
            try
            {
                _qr.Image = CodeSetupForm.Render(QrCode.Encode(_shownUrl), 5);
                _qr.Visible = true;
            }
            catch { _qr.Visible = false; }
        }
        // The link and browser note are shown whenever a URL exists, even if the code could not be
        // drawn.
        _open.Visible = _browserNote.Visible = true;
    }

    private void OpenAuthURL()
    {
        var url = _controller.Network.AuthURL;
        if (url is null) return;
        // UseShellExecute hands the URL to the shell, which opens it in the default browser;
        // without it .NET would try to run the URL as a program.
        try { Process.Start(new ProcessStartInfo(url.ToString()) { UseShellExecute = true }); }
        catch { /* the QR code still works */ }
    }

    private void OnClosing(object? sender, FormClosingEventArgs e)
    {
        // Once ending has finished, the close goes ahead.
        if (_allowClose) return;
        switch (e.CloseReason)
        {
            case CloseReason.WindowsShutDown:
            case CloseReason.TaskManagerClosing:  // Task Manager's "End task": the process is already past the point of saying no
                EndBlocking(); // never hang a restart or log-off
                return;
            default:
                e.Cancel = true; // the window closes itself once the session has ended
                // EndAsync returns the task already running on repeat closes, so a second end
                // never starts.
                _ = EndAsync();
                return;
        }
    }
}

/// Says what ending the session did, in the window's own words rather than on the tray.
internal sealed class TemporaryReportForm : Form
{
    public TemporaryReportForm(IReadOnlyList<StepResult> results, bool removed)
    {
        Text = "Temporary session ended";
        Icon = Theme.AppIcon();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = Theme.Background;
        Font = Theme.Body;

        var layout = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            Padding = new Padding(24, 20, 24, 20),
            WrapContents = false,
            MaximumSize = new Size(560, 0),
        };
        // The heading mentions a problem if any single step failed.
        var title = results.Any(r => r.Outcome == StepOutcome.Failed)
            ? "Temporary session ended, with a problem"
            : "Temporary session ended";
        layout.Controls.Add(Theme.Label(title, Theme.Heading));

        foreach (var result in results)
        {
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 6, 0, 0) };
            // Any outcome other than Done or Skipped is reported as Failed.
            var (word, color) = result.Outcome switch
            {
                StepOutcome.Done => ("Done", Theme.Good),
                StepOutcome.Skipped => ("Skipped", Theme.Secondary),
                _ => ("Failed", Theme.Bad),
            };
            var outcome = Theme.Label(word, Theme.Bold, color);
            outcome.AutoSize = false;
            // A fixed width lines up the step titles across all rows.
            outcome.Width = 64;
            var texts = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            texts.Controls.Add(Theme.Label(result.Title, Theme.Body));
            // The detail line is added only when there is detail text.
            if (result.Detail.Length > 0)
            {
                var detail = Theme.Label(result.Detail, Theme.Small, Theme.Secondary);
                detail.MaximumSize = new Size(420, 0);
                texts.Controls.Add(detail);
            }
            row.Controls.Add(outcome);
            row.Controls.Add(texts);
            layout.Controls.Add(row);
        }

        var note = Theme.Label(
            "Windows keeps its own records that a program ran, and your Tailscale admin log shows that the device joined and left. " +
            "Skylight can't remove those.",
            Theme.Small, Theme.Secondary);
        note.MaximumSize = new Size(500, 0);
        note.Margin = new Padding(0, 14, 0, 0);
        layout.Controls.Add(note);

        // After removal the button reads "Close Skylight", because the program exits once this
        // dialog closes.
        var close = Theme.PrimaryButton(removed ? "Close Skylight" : "Done");
        close.Margin = new Padding(0, 14, 0, 0);
        close.Click += (_, _) => Close();
        layout.Controls.Add(close);
        Controls.Add(layout);
        // Enter closes the report.
        AcceptButton = close;
    }
}
