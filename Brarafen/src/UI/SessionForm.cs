/*
 * Runs one remote-viewing session window: it connects to a saved computer or a temporary session
 * and shows the host's picture in a video view. Connect wires every connection callback, and they
 * all reach the form through a marshalling delegate, so state, status and statistics text change
 * on the UI thread. Mouse and keyboard input is turned into events scaled to the visible picture
 * and sent back. Cursor shape and position, clipboard, Opus audio, file transfers and the
 * connection test are handled as they arrive. History, trust and saved passwords are written only
 * when no temporary controller was given, and End closes the session record if Disconnected never
 * arrived.
 */
using Brarafen.App;
using Brarafen.Core;
using Brarafen.Platform;
using Brarafen.Video;
using Concentus;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace Brarafen.UI;

/// <summary>
/// One remote session: the host's screen in a <see cref="VideoView"/>, this PC's mouse and keyboard
/// sent back as <see cref="InputEvent"/>s, the remote cursor, clipboard and sound, files both ways,
/// statistics and the connection test. For a temporary session there is no history, saved password
/// or trust, and downloads go to the session's Received folder.
/// </summary>
internal sealed class SessionForm : Form
{
    /// <summary>
    /// The six readonly fields below hold what the constructor was given; a non-null _temporary
    /// switches off every write to the model's history and trust.
    /// </summary>
    readonly AppModel _model;
    readonly SavedComputer _computer;
    readonly ConnectTarget _target;
    readonly string _password;
    readonly bool _trustDevice;
    readonly TemporarySessionController? _temporary;
    readonly VideoView _view = new() { Dock = DockStyle.Fill };
    readonly Label _status = Theme.Label("", Theme.Small, Theme.Secondary, new Padding(8, 8, 8, 0));
    readonly Label _stats = Theme.Label("", Theme.Small, Theme.Secondary, new Padding(8, 8, 8, 0));
    readonly Label _transfer = Theme.Label("", Theme.Small, Theme.Secondary, new Padding(8, 8, 8, 0));
    readonly Button _displays = Theme.SecondaryButton("Display ▾");
    readonly CheckBox _privacy = new() { Text = "Screen privacy", AutoSize = true, Margin = new Padding(8, 10, 8, 0), Visible = false };
    // The captured picture holds no pointer: the host's own is drawn over it, in the shape of its opaque pixels.
    readonly PictureBox _hostCursor = new() { SizeMode = PictureBoxSizeMode.AutoSize, Visible = false };
    /// <summary>
    /// Offset of the cursor picture's hot spot, subtracted when placing the drawn pointer so its
    /// tip lands on the host's position.
    /// </summary>
    Point _hotSpot;
    /// <summary>
    /// Last host pointer position, kept so the pointer can be placed again when the picture
    /// rectangle moves.
    /// </summary>
    CursorPosition? _hostPosition;
    ViewerConnection? _connection;
    SessionInfo? _info;
    /// <summary>
    /// Id of the open session record; null for temporary sessions and after the record has been
    /// ended, which stops it being ended twice.
    /// </summary>
    Guid? _record;
    /// <summary>
    /// _connected is set on the Connected state, _pictureShown by the view's first frame, and
    /// _stalled by Quiet when the host has been silent for three seconds or more.
    /// </summary>
    bool _connected, _pictureShown, _stalled;
    /// <summary>
    /// Display the user picked; while null the host's active display is used.
    /// </summary>
    uint? _display;
    uint? _lastTransfer;
    /// <summary>
    /// Last clipboard content sent or received, compared against so the same content is not sent
    /// back across.
    /// </summary>
    ClipboardContent? _lastClipboard;
    /// <summary>
    /// Audio decoder, buffer and output stay null until the first audio packet arrives.
    /// </summary>
    IOpusDecoder? _opus;
    BufferedWaveProvider? _sound;
    WaveOutEvent? _output;

    public SessionForm(AppModel model, SavedComputer computer, ConnectTarget target, string password, bool trustDevice, TemporarySessionController? temporary)
    {
        _model = model; _computer = computer; _target = target; _password = password; _trustDevice = trustDevice; _temporary = temporary;
        Text = computer.Name + " · Skylight";
        Icon = Theme.AppIcon();
        Size = new Size(1100, 720);
        BackColor = Color.Black;
        // KeyPreview lets the form's KeyDown and KeyUp see keys before the focused control does,
        // which is how Key receives them.
        KeyPreview = true;

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Theme.Background, WrapContents = false };
        var disconnect = Theme.SecondaryButton("Disconnect");
        disconnect.Click += (_, _) => Close();
        var files = Theme.SecondaryButton("Files ▾");
        var fileMenu = new ContextMenuStrip();
        fileMenu.Items.Add("Send Files…", null, (_, _) => SendFiles());
        fileMenu.Items.Add("Browse the Remote Computer…", null, (_, _) => Browse(""));
        // Only the newest transfer id is kept, so only that transfer can be cancelled from here.
        fileMenu.Items.Add("Cancel the Last Transfer", null, (_, _) => { if (_lastTransfer is { } id) _connection?.CancelTransfer(id); });
        files.Click += (_, _) => fileMenu.Show(files, new Point(0, files.Height));
        var fit = new CheckBox { Text = "Fill window", AutoSize = true, Margin = new Padding(8, 10, 8, 0) };
        fit.CheckedChanged += (_, _) => _view.FillViewport = fit.Checked;
        var test = Theme.SecondaryButton("Connection Test");
        test.Click += (_, _) => RunTest(test);
        _displays.Visible = false;
        _displays.Click += (_, _) => ChooseDisplay();
        _privacy.Click += (_, _) => _connection?.SetScreenPrivacy(_privacy.Checked);
        bar.Controls.AddRange([disconnect, files, _displays, test, fit, _privacy, _status, _transfer, _stats]);
        _view.Controls.Add(_hostCursor);
        Controls.Add(_view);
        Controls.Add(bar);

        _view.RequestKeyframe = () => _connection?.RequestKeyframe();
        // Re-sends the stream settings after a failed HEVC decode; SendSettings asks
        // HevcSupport.Usable again when it builds them.
        _view.HevcFailed = () => BeginInvoke(new Action(SendSettings));
        _view.MouseMove += (_, e) => Pointer(e, InputKind.MouseMove);
        _view.MouseDown += (_, e) => { _view.Focus(); Pointer(e, InputKind.MouseDown); };
        _view.MouseUp += (_, e) => Pointer(e, InputKind.MouseUp);
        // The drawn pointer lies under this PC's own: what it is given belongs to the view beneath.
        _hostCursor.MouseMove += (_, e) => Pointer(Beneath(e), InputKind.MouseMove);
        _hostCursor.MouseDown += (_, e) => { _view.Focus(); Pointer(Beneath(e), InputKind.MouseDown); };
        _hostCursor.MouseUp += (_, e) => Pointer(Beneath(e), InputKind.MouseUp);
        _view.FirstFrame = () => { _pictureShown = true; if (_connected) _status.Text = ConnectedText; };
        // One wheel notch is a Delta of 120, so a Delta of 240 scrolls by 2.0 and a Delta of -120
        // by -1.0.
        _view.MouseWheel += (_, e) => _connection?.Send(InputEvent.Scroll(0, e.Delta / 120.0));
        KeyDown += (_, e) => Key(e, down: true);
        KeyUp += (_, e) => Key(e, down: false);
        // Losing focus releases every key and button on the host, so nothing stays held down
        // there.
        Deactivate += (_, _) => _connection?.Send(InputEvent.ReleaseAll());
        // Coming forward sends any new local clipboard content.
        Activated += (_, _) => SendClipboard();
        FormClosed += (_, _) => End();
        // Connecting waits for Shown so the window exists when dialogs and status updates need it.
        Shown += async (_, _) => await Connect();
        // Lets the temporary session close this window; End clears the hook again.
        if (temporary != null) temporary.CloseSession = () => { if (!IsDisposed) Close(); };
    }

    async Task Connect()
    {
        _status.Text = "Connecting…";
        // A saved computer races its known routes; a temporary session goes through its own network.
        var ready = _temporary == null ? await _model.QuickRouteAsync(_computer) : null;
        // If the window went away while routes were being tried, the prepared route is discarded
        // instead of used.
        if (IsDisposed) { ready?.Discard(); return; }
        // After the window closes its handle is gone before it is disposed; a late callback is dropped.
        Action<Action> ui = a => { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); };
        var c = new ViewerConnection(_target, _password, _model.Settings.HostName, ui, ready);
        if (_temporary == null)
        {
            c.DeviceKey = _model.DeviceKey(create: _trustDevice);
            // A stored trust key is used only when it is exactly 64 hex characters, which is 32
            // bytes; any other value sends none.
            c.TrustedBy = _computer.TrustedBy is { Length: 64 } hex ? Convert.FromHexString(hex) : null;
            c.TrustThisDevice = _trustDevice;
            _record = _model.BeginSessionRecord(_computer, c.Target.ToString());
        }
        else c.DownloadsFolder = _temporary.ReceivedFolder;
        // A temporary session skips the identity check; otherwise an identity change asks the
        // user, and only Yes continues.
        c.VerifyHost = (hello, decide) => decide(_temporary != null || !_model.IdentityChanged(_computer, hello)
            || MessageBox.Show(this, $"{_computer.Name} is showing a different identity than before. Connect only if you know it was reinstalled or reset.\n\nConnect anyway?",
                "Skylight", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes);
        c.RequestCode = (hello, answer) =>
        {
            // Marking the computer as needing a code before the dialog runs means the flag is
            // stored with the computer even if the user cancels, and cancelling answers null.
            _computer.RequiresCode = true;
            using var dialog = new PasswordForm(_computer.Name, null, codeNeeded: true, codeOnly: true);
            answer(dialog.ShowDialog(this) == DialogResult.OK ? dialog.Code : null);
        };
        c.OnTrustResult = (ok, message) =>
        {
            // Trust is recorded only if it succeeded, the host's hello is known and this is not a
            // temporary session.
            if (ok && c.HostHello is { } hello && _temporary == null) _model.MarkTrusted(_computer, hello.IdentityKey, _password);
            _status.Text = message;
        };
        c.OnState = State;
        c.OnSessionInfo = (info, _) =>
        {
            _info = info;
            // The display menu only appears when the host has more than one display.
            _displays.Visible = info.Displays.Count > 1;
            _privacy.Visible = info.ScreenPrivacySupported;
            SendSettings();
            // The window was activated before the host said whether the clipboard may cross.
            SendClipboard();
        };
        c.OnVideo = _view.Enqueue;
        // Audio arrives on the connection's queue; the output is made, fed and disposed on this thread.
        c.OnAudio = opus => ui(() => Play(opus));
        c.OnCursorShape = Shape;
        c.OnCursorPosition = HostCursor;
        c.OnScreenPrivacy = on => _privacy.Checked = on;
        c.OnClipboard = content =>
        {
            // Incoming clipboard content is dropped unless the host allows clipboard sharing and
            // this PC's settings turn it on.
            if (!Allowed(i => i.ClipboardAllowed) || !_model.Settings.ViewerClipboard) return;
            _lastClipboard = content;
            ClipboardSync.Logged(() => ClipboardSync.Write(content));
        };
        c.OnNotice = text => _status.Text = text;
        c.OnStalled = () => c.SecondsQuiet(Quiet);
        c.OnStats = s =>
        {
            // While stalled, each statistics update asks again how long the host has been quiet,
            // so the note can clear.
            if (_stalled) c.SecondsQuiet(Quiet);
            // The picture moves with the window's size and arrives after the first position: the pointer follows.
            if (_hostPosition is { } position) HostCursor(position);
            _stats.Text = _model.Settings.ShowStats ? $"{s.Fps} fps · {s.MegabitsPerSecond:0.0} Mbit/s · {s.RoundTripMs:0} ms · {s.Width}×{s.Height} · {s.Path}" : "";
        };
        c.OnTransfer = t =>
        {
            // Only transfers that are running or preparing become the cancellable one; finished or
            // failed ones leave the previous id.
            _lastTransfer = t.Phase is TransferPhase.Running or TransferPhase.Preparing ? t.Id : _lastTransfer;
            _transfer.Text = t.Phase switch
            {
                TransferPhase.Running => $"{(t.Incoming ? "Receiving" : "Sending")} {t.Name}: {t.Progress:P0}",
                TransferPhase.Preparing => $"Preparing {t.Name}…",
                _ => t.Message.Length > 0 ? t.Message : $"{t.Name}: {t.Phase}",
            };
        };
        // The connection is stored before Connect so callbacks that reach State can use
        // _connection.
        _connection = c;
        c.Connect();
    }

    /// <summary>
    /// False until the host has sent session info, so input, clipboard and files stay blocked until
    /// then.
    /// </summary>
    bool Allowed(Func<SessionInfo, bool> permission) => _info != null && permission(_info);

    string ConnectedText => "Connected to " + _computer.Name + (_pictureShown ? "" : ". Waiting for the first picture…");

    /// <summary>The stall note while the host is quiet, with how long; the connected line again once it is heard.</summary>
    void Quiet(double? seconds)
    {
        // A null duration, or a session that is not yet connected, leaves the status untouched.
        if (seconds is not { } quiet || !_connected) return;
        // The connection's stall limit is three seconds of quiet.
        _stalled = quiet >= 3;
        _status.Text = _stalled ? $"The picture has stalled: nothing from {_computer.Name} for {quiet:0} s" : ConnectedText;
    }

    void State(ViewerConnection.State state)
    {
        var c = _connection!;
        switch (state)
        {
            case ViewerConnection.Connecting connecting: _status.Text = connecting.Message; break;
            case ViewerConnection.AwaitingApproval: _status.Text = $"Waiting for someone at {_computer.Name} to allow the connection…"; break;
            case ViewerConnection.Connected:
                _connected = true;
                _status.Text = ConnectedText;
                // A temporary session, or a connection without a host hello, saves nothing.
                if (_temporary != null || c.HostHello is not { } hello) break;
                _computer.RequiresCode = hello.RequiresCode;
                _model.ConnectSessionRecord(_record);
                _model.Upsert(_computer);
                _model.DidConnect(_computer.Id, hello);
                if (_trustDevice) _model.SetSavedPassword(_computer.Id, _password);
                break;
            case ViewerConnection.Disconnected disconnected:
                _status.Text = disconnected.Reason;
                if (_temporary == null)
                {
                    if (c.TrustRejected) _model.ClearTrust(_computer);
                    _model.EndSessionRecord(_record, disconnected.Reason);
                    _record = null;
                }
                // A disconnect before Connected shows the reason and closes the window; closing
                // runs End, which finds the record already ended.
                if (!_connected && !IsDisposed)
                {
                    // Refused before it began (a wrong password, say): said, and nothing is kept.
                    MessageBox.Show(this, disconnected.Reason, _computer.Name);
                    Close();
                }
                break;
        }
    }

    /// <summary>What Settings ask of the stream, at the window's size.</summary>
    void SendSettings()
    {
        // Needs both session info and a connection; until session info arrives nothing is sent.
        if (_info is not { } info || _connection == null) return;
        var s = _model.Settings;
        // The quality setting is clamped to 0-2, so a stored 5 asks for quality 2. Audio needs
        // both the local setting and the host's permission, and the view's client size is sent as
        // the wanted picture size.
        _connection.Update(new StreamSettings(_display ?? info.ActiveDisplay, (StreamQuality)Math.Clamp(s.DefaultQuality, 0, 2),
            s.ViewerAudio && info.AudioAllowed, _view.ClientSize.Width, _view.ClientSize.Height,
            s.UseHevc && HevcSupport.Usable, RollingCanvas: s.UseRollingCanvas, LtrRecovery: s.UseLtrRecovery));
    }

    void Pointer(MouseEventArgs e, InputKind kind)
    {
        if (_connection == null || !Allowed(i => i.ControlAllowed)) return;
        var picture = _view.PictureRect;
        // An empty picture rectangle would divide by zero, so input waits until there is a
        // picture.
        if (picture.Width <= 0 || picture.Height <= 0) return;
        // Positions become fractions of the picture, clamped to 0-1: with the picture at Left 100
        // and Width 800, X 500 gives 0.5 and X 950 gives 1.
        double x = Math.Clamp((e.X - picture.Left) / (double)picture.Width, 0, 1), y = Math.Clamp((e.Y - picture.Top) / (double)picture.Height, 0, 1);
        // Buttons other than right and middle, including none, are sent as the left button.
        var button = e.Button switch { MouseButtons.Right => MouseButton.Right, MouseButtons.Middle => MouseButton.Other, _ => MouseButton.Left };
        _connection.Send(kind switch
        {
            InputKind.MouseDown => InputEvent.MouseDown(button, x, y, e.Clicks),
            InputKind.MouseUp => InputEvent.MouseUp(button, x, y, e.Clicks),
            _ => InputEvent.MouseMove(x, y),
        });
    }

    /// <summary>
    /// Returns the same event in the view's coordinates, adding the drawn cursor's Left and Top.
    /// </summary>
    MouseEventArgs Beneath(MouseEventArgs e) => new(e.Button, e.Clicks, e.X + _hostCursor.Left, e.Y + _hostCursor.Top, e.Delta);

    /// <summary>The host's displays, the one shown ticked; choosing one asks for it.</summary>
    void ChooseDisplay()
    {
        if (_info is not { } info) return;
        var menu = new ContextMenuStrip();
        foreach (var d in info.Displays)
            ((ToolStripMenuItem)menu.Items.Add($"{d.Name} ({d.WidthPoints}×{d.HeightPoints})", null, (_, _) => { _display = d.Id; SendSettings(); }))
                .Checked = d.Id == (_display ?? info.ActiveDisplay);
        menu.Show(_displays, new Point(0, _displays.Height));
    }

    void Key(KeyEventArgs e, bool down)
    {
        // Keys go across only while the view has focus, which a click on the view or the drawn
        // pointer gives it.
        if (_connection == null || !Allowed(i => i.ControlAllowed) || !_view.Focused) return;
        // The Windows key goes to the remote computer only when Settings say so.
        if (e.KeyCode is Keys.LWin or Keys.RWin && !_model.Settings.SendSystemShortcuts) return;
        ushort vk = (ushort)e.KeyCode;
        // Navigation keys, right Ctrl, right Alt and numpad divide are sent with the extended-key
        // flag set to 1; all other keys send 0.
        ulong extended = e.KeyCode is Keys.Right or Keys.Left or Keys.Up or Keys.Down or Keys.Insert or Keys.Delete
            or Keys.Home or Keys.End or Keys.PageUp or Keys.PageDown or Keys.RControlKey or Keys.RMenu or Keys.Divide ? 1u : 0u;
        _connection.Send(down ? InputEvent.KeyDown(vk, extended) : InputEvent.KeyUp(vk, extended));
        // Marking the key handled keeps the local controls from acting on it as well.
        e.Handled = true;
    }

    /// <summary>The remote cursor's picture as this window's cursor, through a .cur image of it, and as the host's drawn pointer.</summary>
    void Shape(CursorShape shape)
    {
        try
        {
            var image = new Bitmap(new MemoryStream(shape.Png));
            _view.Cursor = new Cursor(CursorFile(image, (int)shape.HotX, (int)shape.HotY));
            // The region collects every pixel with any alpha, so clicks on the transparent parts
            // of the drawn pointer fall through to the view.
            var opaque = new Region(Rectangle.Empty);
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++) if (image.GetPixel(x, y).A > 0) opaque.Union(new Rectangle(x, y, 1, 1));
            // The previous cursor image is disposed before it is replaced.
            _hostCursor.Image?.Dispose();
            _hostCursor.Image = image;
            _hostCursor.Region = opaque;
            _hotSpot = new Point((int)shape.HotX, (int)shape.HotY);
        }
        catch (Exception e) when (e is ArgumentException or ExternalException) { _view.Cursor = Cursors.Default; }
    }

    /// <summary>The host's pointer at its place in the picture (X and Y are fractions of the display).</summary>
    void HostCursor(CursorPosition p)
    {
        _hostPosition = p;
        var picture = _view.PictureRect;
        // The hot spot is subtracted so the cursor's tip lands on the point: with the picture at
        // Left 0, Width 1000, X 0.25 and a hot spot at X 4, the control's Left is 246.
        _hostCursor.Location = new Point(picture.Left + (int)(p.X * picture.Width) - _hotSpot.X, picture.Top + (int)(p.Y * picture.Height) - _hotSpot.Y);
        // The pointer is shown only if the host says it is visible, a shape has arrived and there
        // is a picture.
        _hostCursor.Visible = p.Visible && _hostCursor.Image != null && picture.Width > 0;
    }

    /// <summary>A .cur file: one 32-bit image, bottom-up, with its AND mask, and the hotspot.</summary>
    static MemoryStream CursorFile(Bitmap image, int hotX, int hotY)
    {
        // Size is capped at 255 because the directory entry stores width and height in one byte.
        // Each AND mask row is padded to 4 bytes: a width of 32 gives 4 bytes and 48 gives 8.
        int w = Math.Min(image.Width, 255), h = Math.Min(image.Height, 255), maskRow = (w + 31) / 32 * 4;
        var pixels = new MemoryStream();
        var p = new BinaryWriter(pixels);
        // Colour rows are written bottom-up, as the bitmap format expects, then the mask rows in
        // the same order.
        for (int y = h - 1; y >= 0; y--)
            for (int x = 0; x < w; x++) p.Write(image.GetPixel(x, y).ToArgb());
        for (int y = h - 1; y >= 0; y--)
        {
            var row = new byte[maskRow];
            // A fully transparent pixel sets its mask bit, most significant bit first within each
            // byte.
            for (int x = 0; x < w; x++) if (image.GetPixel(x, y).A == 0) row[x / 8] |= (byte)(0x80 >> (x % 8));
            p.Write(row);
        }
        var file = new MemoryStream();
        var f = new BinaryWriter(file);
        // The image data is the 40-byte BITMAPINFOHEADER plus the colour and mask bytes.
        int bytes = 40 + (int)pixels.Length;
        // File header: reserved 0, type 2 for a cursor, one image. The entry then has width,
        // height, no palette and a reserved byte.
        f.Write((short)0); f.Write((short)2); f.Write((short)1);
        f.Write((byte)w); f.Write((byte)h); f.Write((byte)0); f.Write((byte)0);
        // In a cursor entry the planes and bit-count fields hold the hot spot. They are followed
        // by the data size and its offset, 22: the 6-byte header plus the 16-byte entry.
        f.Write((short)hotX); f.Write((short)hotY); f.Write(bytes); f.Write(22);
        // The height is doubled because the colour image and the mask are stacked. The size field
        // counts only the colour bytes: the whole pixel stream minus the mask.
        f.Write(40); f.Write(w); f.Write(h * 2); f.Write((short)1); f.Write((short)32); f.Write(0); f.Write((int)pixels.Length - maskRow * h);
        // Resolution and palette counts are left at zero.
        f.Write(0); f.Write(0); f.Write(0); f.Write(0);
        f.Write(pixels.ToArray());
        file.Position = 0;
        return file;
    }

    /// <summary>Local clipboard text, else a picture, goes across when this window comes forward with something new on it.</summary>
    void SendClipboard()
    {
        // Nothing is sent without a connection, the host's clipboard permission and the local
        // clipboard setting.
        if (_connection == null || !Allowed(i => i.ClipboardAllowed) || !_model.Settings.ViewerClipboard) return;
        ClipboardSync.Logged(() =>
        {
            // Content equal to the last sent or received content is not sent, which stops the
            // clipboard bouncing back and forth.
            if (ClipboardSync.Read() is not { } content || content.SameAs(_lastClipboard!)) return;
            _lastClipboard = content;
            _connection.SendClipboard(content);
        });
    }

    /// <summary>The host's Opus packets, decoded and played.</summary>
    void Play(byte[] opus)
    {
        // Turning audio off in Settings drops packets but leaves any existing output running.
        if (IsDisposed || !_model.Settings.ViewerAudio) return;
        if (_output == null)
        {
            // Decoder and output are made on the first packet, at 48 kHz stereo 16-bit to match
            // the decoded samples.
            _opus = OpusCodecFactory.CreateDecoder(48000, 2, null);
            // The buffer holds at most one second; anything beyond that is discarded rather than
            // raising an error.
            _sound = new BufferedWaveProvider(new WaveFormat(48000, 16, 2)) { DiscardOnBufferOverflow = true, BufferDuration = TimeSpan.FromSeconds(1) };
            _output = new WaveOutEvent();
            _output.Init(_sound);
            _output.Play();
        }
        // 5760 frames per channel is room for the longest Opus packet, 120 ms at 48 kHz.
        var samples = new short[5760 * 2];
        int frames = _opus!.Decode(opus, samples, 5760, false);
        if (frames <= 0) return;
        // Each stereo frame of 16-bit samples is 4 bytes, so a 20 ms packet of 960 frames adds
        // 3840 bytes.
        var bytes = new byte[frames * 4];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        _sound!.AddSamples(bytes, 0, bytes.Length);
    }

    void SendFiles()
    {
        if (_connection == null || !Allowed(i => i.FilesAllowed)) { MessageBox.Show(this, "File transfer is turned off on the remote computer.", Text); return; }
        using var pick = new OpenFileDialog { Multiselect = true, Title = "Send to " + _computer.Name };
        // Every chosen file is sent; the last transfer that returns an id becomes the one that can
        // be cancelled.
        if (pick.ShowDialog(this) == DialogResult.OK) foreach (var p in pick.FileNames) Track(_connection.SendFile(p));
    }

    /// <summary>
    /// A null id leaves the previous transfer as the one to cancel.
    /// </summary>
    void Track(uint? id) { if (id != null) _lastTransfer = id; }

    /// <summary>The host's folders: open one to go in, download a file or folder, or go up.</summary>
    void Browse(string path)
    {
        if (_connection == null || !Allowed(i => i.FilesAllowed)) { MessageBox.Show(this, "File transfer is turned off on the remote computer.", Text); return; }
        var dialog = new Form { Text = "Files on " + _computer.Name, Size = new Size(560, 480), StartPosition = FormStartPosition.CenterParent, Icon = Theme.AppIcon() };
        var list = new ListBox { Dock = DockStyle.Fill, Font = Theme.Body };
        var where = Theme.Label("Loading…", Theme.Small, Theme.Secondary);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        var up = Theme.SecondaryButton("Up");
        var download = Theme.PrimaryButton("Download");
        buttons.Controls.AddRange([up, download]);
        dialog.Controls.Add(list);
        dialog.Controls.Add(where);
        where.Dock = DockStyle.Top;
        dialog.Controls.Add(buttons);
        DirectoryListing? shown = null;
        // Each listing replaces the list. A reply that arrives after the dialog has closed is
        // ignored.
        void Show(string folder) => _connection!.ListDirectory(folder, listing =>
        {
            if (dialog.IsDisposed) return;
            shown = listing;
            where.Text = listing.Error ?? listing.Path;
            list.Items.Clear();
            foreach (var e in listing.Entries) list.Items.Add(e.IsDirectory ? $"📁 {e.Name}" : $"{e.Name}  ({e.Size:N0} bytes)");
        });
        // List rows are added in the listing's order, so the selected index finds the entry; with
        // no listing or no selection the result is empty.
        string Selected() => shown == null || list.SelectedIndex < 0 ? "" : Path.Combine(shown.Path, shown.Entries[list.SelectedIndex].Name);
        list.DoubleClick += (_, _) => { if (shown != null && list.SelectedIndex >= 0 && shown.Entries[list.SelectedIndex].IsDirectory) Show(Selected()); };
        // Trailing separators are trimmed so the parent of a folder path ending in a separator is
        // found; when GetDirectoryName gives null nothing happens.
        up.Click += (_, _) => { if (shown != null && Path.GetDirectoryName(shown.Path.TrimEnd('\\', '/')) is { } parent) Show(parent); };
        // Only a non-empty selection is requested, and it is saved under its own file name.
        download.Click += (_, _) => { if (Selected() is { Length: > 0 } p) Track(_connection!.RequestFile(p, Path.GetFileName(p))); };
        Show(path);
        dialog.Show(this);
    }

    void RunTest(Button button)
    {
        // The test needs a live, connected session.
        if (_connection == null || !_connected) return;
        // The button stays disabled until the test finishes, so two tests cannot run at once.
        button.Enabled = false;
        _status.Text = "Testing the connection…";
        var viewer = new Dictionary<string, string> { ["os"] = Environment.OSVersion.ToString(), ["decoder"] = _view.DecoderDescription, ["render"] = _view.RenderPath };
        _connection.RunConnectionTest(ViewerConnection.ConnectionTestSeconds, viewer,
            s => _status.Text = $"Testing the connection… {s.Seconds:0} s, {s.AverageFps:0} fps, {s.Mbps:0.0} Mbit/s"
                + (s.RttMs is { } rtt ? $", {rtt.P50:0} ms round trip" : ""),
            recorder =>
            {
                button.Enabled = true;
                _status.Text = ConnectedText;
                // A temporary session keeps nothing on this PC.
                string? saved = null;
                // If saving fails on disk access the report still opens, with no saved file.
                try { if (_temporary == null) saved = recorder.Save(ConnectionTestDialog.Folder, _computer.Name); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                using var dialog = new ConnectionTestDialog(recorder.Report(_computer.Name), saved);
                dialog.ShowDialog(this);
            });
    }

    void End()
    {
        // The test is cancelled first, then the connection closes.
        _connection?.CancelConnectionTest();
        _connection?.Disconnect();
        // The window is gone before the last state arrives, so the record ends here.
        if (_record != null) { _model.EndSessionRecord(_record, "Disconnected."); _record = null; }
        // Only the audio output is disposed here.
        _output?.Dispose();
        if (_temporary != null) _temporary.CloseSession = null;
    }
}
