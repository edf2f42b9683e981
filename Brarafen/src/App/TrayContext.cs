using Brarafen.Core;
using Brarafen.UI;

namespace Brarafen.App;

/// <summary>
/// The running program: the model, the tray icon and its menu, and the windows it opens. The model
/// is made here, on the UI thread, so its work is posted back to that thread; closing the main
/// window leaves Skylight in the tray, and Exit stops the model.
/// </summary>
internal sealed class TrayContext : ApplicationContext
{
    public static TrayContext Current { get; private set; } = null!;

    public AppModel Model { get; }
    public Updater Updater { get; }

    readonly NotifyIcon _tray;
    readonly List<SessionForm> _sessions = [];
    MainForm? _main;
    TemporarySessionForm? _temporary;

    public TrayContext(bool background)
    {
        Current = this;
        if (SynchronizationContext.Current is not WindowsFormsSynchronizationContext)
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Model = new AppModel(SynchronizationContext.Current!);
        // Made after the window thread's context, which it installs updates on.
        Updater = new Updater();
        Model.AskApproval = AskApproval;
        Model.Start();
        Updater.MayInstall = () => Model.HostSessions.Count == 0 && _sessions.Count == 0 && (_temporary == null || _temporary.IsDisposed);
        Updater.BeforeExit = Model.Stop;

        var menu = new ContextMenuStrip();
        menu.Items.Add("Open Skylight", null, (_, _) => ShowMain());
        menu.Items.Add("Temporary Session…", null, (_, _) => StartTemporarySession());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, async (_, _) =>
        {
            // A temporary session ends as its own window would end it, leaving nothing behind.
            if (_temporary is { IsDisposed: false } temporary) await temporary.EndAsync();
            ExitThread();
        });
        _tray = new NotifyIcon { Icon = Theme.AppIcon(), Text = "Skylight", ContextMenuStrip = menu, Visible = true };
        _tray.DoubleClick += (_, _) => ShowMain();
        if (!background) ShowMain();
    }

    public void ShowMain()
    {
        if (_main == null || _main.IsDisposed) _main = new MainForm(Model);
        _main.Show();
        _main.WindowState = FormWindowState.Normal;
        _main.Activate();
    }

    /// <summary>Asks the person at this PC to let a viewer in; the returned action takes the question back.</summary>
    Action AskApproval(string name, string peer, Action<bool> decide)
    {
        bool answered = false;
        var prompt = new Form { Text = "Skylight", TopMost = true };
        var layout = Theme.Dialog(prompt);
        // It may come with no Skylight window open, so it stands in the middle of the screen.
        prompt.StartPosition = FormStartPosition.CenterScreen;
        layout.Controls.Add(Theme.Label($"{name} wants to connect to this PC", Theme.Title));
        layout.Controls.Add(Theme.Label($"From {peer}. Allow only someone you expect.", Theme.Small, Theme.Secondary));
        void Answer(bool ok) { if (answered) return; answered = true; decide(ok); prompt.Close(); }
        Theme.DialogButtons(prompt, layout, "Allow", () => Answer(true));
        // The prompt is not modal, so its Cancel answers rather than closing it by its DialogResult.
        ((Control)prompt.CancelButton!).Click += (_, _) => Answer(false);
        prompt.FormClosed += (_, _) => Answer(false);
        prompt.Show();
        prompt.Activate();
        // Withdrawn when the viewer went away: the prompt closes without an answer.
        return () => { answered = true; if (!prompt.IsDisposed) prompt.Close(); };
    }

    public void StartTemporarySession()
    {
        if (_temporary == null || _temporary.IsDisposed) _temporary = new TemporarySessionForm(Model);
        _temporary.Show();
        _temporary.Activate();
    }

    public void OpenSession(SavedComputer computer, ConnectTarget target, string password, bool trustDevice) =>
        Open(new SessionForm(Model, computer, target, password, trustDevice, null));

    public void OpenTemporarySession(TemporarySessionController controller, SavedComputer computer, ConnectTarget target, string password) =>
        Open(new SessionForm(Model, computer, target, password, false, controller));

    void Open(SessionForm session)
    {
        _sessions.Add(session);
        session.FormClosed += (_, _) => _sessions.Remove(session);
        session.Show();
    }

    /// <summary>Before Skylight removes itself: everything stopped; whether Private Connection had been signed in.</summary>
    public bool StopForRemoval()
    {
        bool signedIn = Model.PrivateNetwork.EverSignedIn || Model.PrivateNetwork.State == "Running";
        foreach (var s in _sessions.ToList()) s.Close();
        _main?.Close();
        Model.Stop();
        return signedIn;
    }

    public void ExitAfterRemoval()
    {
        _tray.Visible = false;
        ExitThread();
    }

    /// <summary>The temporary session's window has ended; the next one starts afresh.</summary>
    public void TemporaryEnded() => _temporary = null;

    protected override void ExitThreadCore()
    {
        _tray.Visible = false;
        foreach (var s in _sessions.ToList()) s.Close();
        Model.Stop();
        Updater.Dispose();
        base.ExitThreadCore();
    }
}
