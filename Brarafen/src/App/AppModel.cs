/*
 * Joins stored settings and secrets, the host server, the private network, mDNS discovery and
 * local session history into one model the UI reads. Background components report through
 * callbacks that are posted to the UI synchronization context before any state changes. The
 * constructor loads settings and secrets and builds the server. Nothing runs until Start wires the
 * server callbacks, starts the operations monitor, begins browsing and applies the host settings.
 * Settings edits go through ApplyHost or ConfigureNetwork, which save and push fresh settings. The
 * viewer helpers resolve a saved computer to routes in this order: nearby mDNS services, then
 * private-network peers, then the saved address.
 */
using Brarafen.Core;
using Brarafen.Platform;
using static Brarafen.Core.Mdns;

namespace Brarafen.App;

/// Observable application model. All mutation happens on the UI thread.
public sealed class AppModel
{
    private LocalSessionHistory? _history;
    /// <summary>
    /// Set by the UI. It receives a name, a peer and a decision callback, and returns an action
    /// that withdraws the prompt. While it is null, Start's approval handler refuses every request.
    /// </summary>
    public Func<string, string, Action<bool>, Action>? AskApproval;
    private readonly SynchronizationContext _ui;
    /// <summary>
    /// Exists only while hosting with KeepAwake on. ApplyHost creates it and disposes it.
    /// </summary>
    private IDisposable? _awake;

    public Settings Settings { get; }
    public string Password { get; private set; }
    public HostServer Server { get; }
    public PrivateNetwork PrivateNetwork { get; }
    public IReadOnlyList<LocalSessionRecord> RecentSessions
        => _history?.Records ?? Array.Empty<LocalSessionRecord>();
    public event Action? Changed;
    public OperationsMonitor OperationsMonitor { get; } = new();

    public IReadOnlyList<Mdns.Service> Nearby { get; private set; } = Array.Empty<Mdns.Service>();
    /// Open viewer sessions. Shown while this PC is hosting.
    public IReadOnlyList<HostSession> HostSessions { get; private set; } = Array.Empty<HostSession>();

    /// What the person at this PC sees happening.
    public List<string> Activity { get; } = new();

    private readonly Mdns _mdns = new();
    /// <summary>
    /// Keyed by service name and stamped with the time it was last reported. KnownRoutes still
    /// tries entries under 15 seconds old, so a host that briefly left Nearby stays reachable.
    /// RefreshNearby leaves this intact.
    /// </summary>
    private readonly Dictionary<string, (Mdns.Service Service, DateTime When)> _seen = new();

    public AppModel(SynchronizationContext ui)
    {
        _ui = ui;
        Settings = Store.LoadSettings();
        Trusted = new TrustedDeviceList(Settings.TrustedDevices);
        // Trust changes may arrive off the UI thread, so the snapshot, the save and Changed are
        // posted to it.
        Trusted.OnChanged = () => Ui(() =>
        {
            Settings.TrustedDevices = Trusted.Snapshot().ToList();
            Store.Save(Settings);
            Changed?.Invoke();
        });
        AttemptLimiter.Shared.TrustedFile = Path.Combine(Store.Folder, "trusted-addresses.json");
        try
        {
            // If the file can't be read, _history stays null and every history method below does
            // nothing through its null-conditional call.
            _history = new LocalSessionHistory(Path.Combine(Store.Folder, "session-history.json"), 500);
        }
        catch
        {
            Activity.Add("Local session history could not be read; existing data was preserved.");
        }
        // Any host ID that isn't exactly nine characters, including an empty one, is replaced by a
        // newly generated ID.
        if (Settings.HostID.Length != 9) Settings.HostID = SkylightID.Generate();
        Password = Store.Secret("host-password") ?? "";
        // The host password is kept in the secret store, not in Settings. A missing or empty
        // secret is replaced by a generated one and stored at once.
        if (Password.Length == 0) { Password = Store.GeneratePassword(); Store.SetSecret("host-password", Password); }
        // Saving here persists a newly generated host ID before any other component reads it.
        Store.Save(Settings);
        PrivateNetwork = new PrivateNetwork(Ui, Settings.PrivateNetworkEnabled);
        // The provider is only chosen here. The network is enabled later by ConfigureNetwork,
        // which Start calls.
        PrivateNetwork.SetProvider(Settings.NetworkProvider, Settings.BetaNetworkServer, startNow: false);
        PrivateNetwork.OnChange = () => Changed?.Invoke();
        Server = new HostServer(HostSettings(), new WindowsHost(), Store.Identity());
    }

    /// <summary>
    /// Post is asynchronous, so a caller on any thread returns before the action runs on the UI
    /// context.
    /// </summary>
    public void Ui(Action a) => _ui.Post(_ => a(), null);

    public void Start()
    {
        Server.OnSessionsChanged = list => Ui(() => { HostSessions = list; Changed?.Invoke(); });
        Server.OnStatusChanged = () => Ui(() => Changed?.Invoke());
        Server.OnEvent = text => Ui(() => LogActivity(text));
        // Runs off the UI thread. The prompt is posted to the UI, and the action returned to the
        // server waits up to 2000 ms for that post to finish. It then withdraws through the UI's
        // real cancel action rather than the empty placeholder.
        Server.Approve = (name, peer, decide) =>
        {
            ManualResetEventSlim? gate = new();
            Action withdraw = () => { };
            Ui(() =>
            {
                withdraw = AskApproval?.Invoke(name, peer, decide) ?? (() => decide(false));
                // With no UI handler, the request is refused, and the fallback withdraw action
                // also refuses.
                if (AskApproval is null) decide(false);
                gate.Set();
            });
            return () => { gate.Wait(2000); Ui(withdraw); };
        };
        Server.RemoteAccessCovered = () => true;
        // A null service stops advertising. Otherwise the host name, port and ID are published
        // over mDNS.
        Server.Advertise = s => Ui(() =>
        {
            if (s is null) _mdns.StopAdvertising();
            else _mdns.Advertise(s.HostName, s.Port, s.HostID);
        });
        Server.Start();
        OperationsMonitor.Changed += () => Changed?.Invoke();
        OperationsMonitor.HostState = () => (
            Settings.HostEnabled && Server.State == HostServer.LinkState.Running,
            HostSessions.Count);
        OperationsMonitor.Start();
        _mdns.OnChange = list => Ui(() =>
        {
            // This PC's own advertisement is dropped by comparing host IDs.
            Nearby = list.Where(s => s.HostID != Settings.HostID).ToList();
            DateTime now = DateTime.UtcNow;
            foreach (Mdns.Service s in Nearby) _seen[s.Name] = (s, now);
            Changed?.Invoke();
        });
        _mdns.Browse();
        ConfigureNetwork();
        ApplyHost();
        // After a resume or a user-session switch, Recover runs on the UI thread.
        Microsoft.Win32.SystemEvents.PowerModeChanged += (_, e) => { if (e.Mode == Microsoft.Win32.PowerModes.Resume) Ui(Recover); };
        Microsoft.Win32.SystemEvents.SessionSwitch += (_, _) => Ui(Recover);
    }

    /// Called on wake and on session switch. Rebuilds what Windows closed while this process was asleep.
    private void Recover()
    {
        Server.Recover();
        // A failed private network is retried. If it is enabled and in any other state, it is only
        // woken.
        if (PrivateNetwork.Enabled && PrivateNetwork.State == "Failed") PrivateNetwork.Retry();
        else if (PrivateNetwork.Enabled) PrivateNetwork.Wake();
    }

    /// Route candidates for one computer, in the order the viewer should try them: nearby first, then remote.
    public (List<ConnectTarget> Nearby, List<ConnectTarget> Remote) KnownRoutes(SavedComputer c)
    {
        List<ConnectTarget> quick = new();
        // Nearby matching needs a host ID, so a computer saved only by address gets no nearby
        // routes.
        if (c.HostID.Length > 0)
        {
            DateTime cutoff = DateTime.UtcNow.AddSeconds(-15);
            // Searches the current Nearby list plus services seen within the last 15 seconds.
            foreach (Mdns.Service s in Nearby.Concat(_seen.Values.Where(v => v.When > cutoff).Select(v => v.Service)))
            {
                ConnectTarget.Nearby n = new(s.Address, s.Port, c.Name);
                if (s.HostID == c.HostID && !quick.Contains(n)) quick.Add(n);
            }
        }
        List<ConnectTarget> remote = new();
        if (PrivateNetwork.IsReady && PrivateNetwork.Bridge is VpnBridgeEndpoint bridge)
        {
            // A peer matches on host ID when one is known. It also matches when the saved address
            // equals the peer's address or its name.
            PrivateNetwork.Peer? p = PrivateNetwork.Peers.FirstOrDefault(p => (c.HostID.Length > 0 && p.HostID == c.HostID) || p.Address == c.Address || p.Name == c.Address);
            // The port is always the default one, regardless of the saved address or Settings.Port.
            if (p is not null) remote.Add(new ConnectTarget.PrivateNetwork(p.Address, Skylight.DefaultPort, bridge));
        }
        // The saved address becomes a route only when it parses as Direct. An ID-only address adds
        // nothing here.
        if (ConnectTarget.Parse(c.Address) is ConnectTarget.Direct direct) remote.Add(direct);
        return (quick, remote);
    }

    /// Races the known routes to a computer and returns the first one ready.
    public async Task<ReadyRoute?> QuickRouteAsync(SavedComputer c, CancellationToken cancel = default)
    {
        var (quick, remote) = KnownRoutes(c);
        // Nearby candidates get the shorter localTimeout and remote ones get otherTimeout. If the
        // race yields nothing, the result is null.
        return (await RouteRace.RunAsync(
            quick, remote, cancel: cancel, localTimeout: 0.7, otherTimeout: 3.0, grace: 0.35).ConfigureAwait(false))?.Route;
    }
    public void RefreshNearby()
    {
        // Empties the list and restarts browsing. Raising Changed right away lets the UI show the
        // empty list until services report again.
        _mdns.StopBrowsing();
        Nearby = Array.Empty<Mdns.Service>();
        _mdns.Browse();
        Changed?.Invoke();
    }

    public void Stop()
    {
        OperationsMonitor.Stop();
        PrivateNetwork.Stop();
        Server.Stop();
        _mdns.Dispose();
        _awake?.Dispose();
    }

    // ---- trust ------------------------------------------------------------

    public TrustedDeviceList Trusted { get; }

    /// <summary>
    /// Hosting is switched off when a verification code is required but no TOTP secret is stored.
    /// The secret is passed to the server only while codes are required.
    /// </summary>
    private HostServer.Settings HostSettings() => new(
        enabled: Settings.HostEnabled && (!Settings.RequireVerificationCode || TotpSecret is not null),
        name: Settings.HostName,
        hostID: Settings.HostID,
        password: Password,
        requireApproval: Settings.RequireApproval,
        policy: new HostPolicy(Settings.AllowAudio, Settings.AllowClipboard, Settings.AllowFiles, Settings.AllowControl),
        port: Settings.Port,
        totpSecret: Settings.RequireVerificationCode ? TotpSecret : null,
        trusted: Trusted);

    /// This PC's pairing key, made the first time it is asked for with create set.
    public Ed25519Key DeviceKey(bool create)
    {
        string? hex = Store.Secret("trusted-device-key");
        // The seed is kept as hex, and only a 64-character string (32 bytes) is accepted. Anything
        // else is treated as no key, and null is returned unless create is set.
        if (hex is { Length: 64 }) return new Ed25519Key(Convert.FromHexString(hex));
        if (!create) return null!;
        Ed25519Key key = new();
        Store.SetSecret("trusted-device-key", Convert.ToHexString(key.Seed));
        return key;
    }

    /// Remembers the host we paired with and its password.
    public void MarkTrusted(SavedComputer c, byte[] hostKey, string password)
    {
        c.TrustedBy = Convert.ToHexString(hostKey);
        SetSavedPassword(c.Id, password);
    }

    /// Removes one paired device from the trusted list and ends every live session on it immediately.
    public void RemoveTrustedDevice(string keyHex)
    {
        Trusted.Remove(keyHex);
        // Removing the device fires Trusted.OnChanged, which saves the list on the UI thread. Its
        // live sessions are then ended by key.
        Server.EndSessionsForDevice(keyHex, "This device was removed from the trusted list.");
    }

    /// Removes the local history rows for this computer. Saved connections and passwords are unaffected.
    public void ForgetSessionHistory(Guid computerID)
    {
        try
        {
            _history?.RemoveComputer(computerID);
            Changed?.Invoke();
        }
        catch { LogActivity("Could not save local session history."); }
    }

    public void ClearTrust(SavedComputer c)
    {
        c.TrustedBy = null;
        SetSavedPassword(c.Id, null);
    }

    public byte[] TotpSecret
    {
        get
        {
            string? b32 = Store.Secret("host-totp-secret");
            // Read from the secret store on every access. Returns null when no secret is stored,
            // which HostSettings treats as codes being unavailable.
            return b32 is null ? null! : Base32.Decode(b32);
        }
    }

    public void EnableVerificationCode(byte[] secret)
    {
        Store.SetSecret("host-totp-secret", Base32.Encode(secret));
        // Turning codes on or off clears every trusted device, so all devices must pair again.
        Trusted.Clear();
        Settings.RequireVerificationCode = true;
        ApplyHost();
    }

    public void DisableVerificationCode()
    {
        Trusted.Clear();
        Settings.RequireVerificationCode = false;
        ApplyHost();
    }

    // ---- host options -----------------------------------------------------

    public void ApplyHost()
    {
        // Saves first, then pushes new settings to the server and the private network. The
        // keep-awake holder and the login entry are then brought in line.
        Store.Save(Settings);
        Server.Update(HostSettings());
        PrivateNetwork.Configure(Settings.HostID, Settings.Port);
        bool wantAwake = Settings.HostEnabled && Settings.KeepAwake;
        // Only one keep-awake holder is kept, and it is released once hosting or KeepAwake is off.
        if (wantAwake && _awake is null) _awake = new KeepAwake(displayOn: false);
        else if (!wantAwake) { _awake?.Dispose(); _awake = null; }
        StartAtLogin(Settings.StartAtLogin);
        Changed?.Invoke();
    }

    public void ConfigureNetwork()
    {
        PrivateNetwork.Configure(Settings.HostID, Settings.Port);
        // Configure runs before SetEnabled, so a network that is starting already has the current
        // ID and port.
        PrivateNetwork.SetEnabled(Settings.PrivateNetworkEnabled);
        Store.Save(Settings);
        Changed?.Invoke();
    }

    public void SetPassword(string pw)
    {
        Store.SetSecret("host-password", pw);
        Password = pw;
        ApplyHost();
    }

    public void NewHostID() { Settings.HostID = SkylightID.Generate(); ApplyHost(); }

    private static void StartAtLogin(bool on)
    {
        try
        {
            using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            string exe = Environment.ProcessPath ?? "";
            // The Run entry is written only when the process path ends in .exe. Otherwise any
            // existing entry is deleted, even when on is set. Registry errors are ignored.
            if (on && exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) key.SetValue("Skylight", "\"" + exe + "\" --background");
            else key.DeleteValue("Skylight", throwOnMissingValue: false);
        }
        catch { }
    }

    // ---- local history ---------------------------------------------------

    public Guid? BeginSessionRecord(SavedComputer computer, string route)
    {
        // A computer that still demands a code has neither proved anything yet
        // nor been chosen by the person in this window. Recording it here would
        // call a pending, refused, or failed handshake a successful session.
        if (computer.RequiresCode && !computer.IsTrusted) return null;
        try
        {
            // Yields null when history is unavailable. ConnectSessionRecord and EndSessionRecord
            // then ignore that null id.
            Guid? id = _history?.Begin(computer.Id, computer.Name, route);
            Changed?.Invoke();
            return id;
        }
        catch
        {
            LogActivity("Could not save local session history.");
            return null;
        }
    }

    public void ConnectSessionRecord(Guid? id)
    {
        // A null id means no record was started, so nothing is updated.
        if (id is null) return;
        try { _history?.Connected(id.Value); Changed?.Invoke(); }
        catch { LogActivity("Could not save local session history."); }
    }

    public void EndSessionRecord(Guid? id, string reason)
    {
        if (id is null) return;
        try { _history?.Finish(id.Value, reason); Changed?.Invoke(); }
        catch { LogActivity("Could not save local session history."); }
    }

    public void ClearSessionHistory()
    {
        try { _history?.Clear(); Changed?.Invoke(); }
        catch { LogActivity("Could not clear local session history."); }
    }

    public void LogActivity(string text)
    {
        Activity.Insert(0, $"{DateTime.Now:t}  {text}");
        // The newest entry goes first, and the list is capped at 50 by dropping the oldest.
        if (Activity.Count > 50) Activity.RemoveRange(50, Activity.Count - 50);
        Changed?.Invoke();
    }

    // ---- computers --------------------------------------------------------

    public void SaveComputers() { Store.Save(Settings); Changed?.Invoke(); }

    public string? SavedPassword(SavedComputer c) => Store.Secret($"viewer-{c.Id}");

    public void SetSavedPassword(Guid id, string? pw)
    {
        // Each viewer password is stored under the computer's id. HasPassword is set only if the
        // computer is already saved.
        Store.SetSecret($"viewer-{id}", pw);
        var c = Settings.Computers.FirstOrDefault(c => c.Id == id);
        if (c is not null) c.HasPassword = pw is not null;
        SaveComputers();
    }

    public void Remove(SavedComputer c)
    {
        Store.SetSecret($"viewer-{c.Id}", null);
        Settings.Computers.RemoveAll(x => x.Id == c.Id);
        SaveComputers();
    }

    public SavedComputer ComputerFor(string address)
    {
        string norm = address.Trim();
        // For example, " 123-456 789 " gives norm "123-456 789" and digits "123456789".
        string digits = new(norm.Where(ch => !char.IsWhiteSpace(ch) && ch != '-').ToArray());
        // A saved computer is found by its address or by its stable nine-digit ID.
        SavedComputer? found = Settings.Computers.FirstOrDefault(c => c.Address == norm || (c.HostID.Length > 0 && c.HostID == digits));
        if (found is not null) return found;
        // A nine-digit input creates a computer named with the formatted ID, with both the address
        // and the host ID set to the digits. Any other input uses the trimmed text and leaves the
        // host ID empty. The new computer is not saved until Upsert.
        bool isID = digits.Length == 9 && digits.All(char.IsAsciiDigit);
        return new SavedComputer { Name = isID ? SkylightID.Format(digits) : norm, Address = isID ? digits : norm, HostID = isID ? digits : "" };
    }

    /// Match by Skylight ID, so a computer is found again if its address changed.
    public SavedComputer ComputerFor(Mdns.Service s)
    {
        var existing = Settings.Computers.FirstOrDefault(x => s.HostID.Length > 0 && x.HostID == s.HostID);
        if (existing is null)
        {
            // Connect by Skylight ID when the host has one, otherwise by its address.
            existing = new SavedComputer { Name = s.Name, Address = s.HostID.Length > 0 ? s.HostID : s.Address, HostID = s.HostID };
        }
        // The advertised name overwrites the stored name, even for an already saved computer.
        existing.Name = s.Name;
        return existing;
    }

    public void Upsert(SavedComputer c)
    {
        int i = Settings.Computers.FindIndex(x => x.Id == c.Id);
        // Replaces the entry with the same id, or inserts a new computer at the front of the list.
        if (i >= 0) Settings.Computers[i] = c; else Settings.Computers.Insert(0, c);
        SaveComputers();
    }

    /// The address the viewer actually connects to: re-found by Skylight ID so a changed address still reaches
    /// the same machine, otherwise through the private network, and last the saved address.
    public ConnectTarget? Target(SavedComputer c)
    {
        // Unlike KnownRoutes, this checks only the current Nearby list and not recently seen
        // services.
        if (c.HostID.Length > 0)
        {
            Mdns.Service? known = Nearby.FirstOrDefault(n => n.HostID == c.HostID);
            if (known is not null) return new ConnectTarget.Nearby(known.Address, known.Port, c.Name);
        }
        if (PrivateNetwork.IsReady && PrivateNetwork.Bridge is VpnBridgeEndpoint bridge)
        {
            PrivateNetwork.Peer? p = PrivateNetwork.Peers.FirstOrDefault(p => (c.HostID.Length > 0 && p.HostID == c.HostID) || p.Address == c.Address || p.Name == c.Address);
            if (p is not null) return new ConnectTarget.PrivateNetwork(p.Address, Skylight.DefaultPort, bridge);
        }
        ConnectTarget? saved = ConnectTarget.Parse(c.Address);
        // An ID-only address can't be dialled without a route, so a ById result counts as
        // unreachable.
        return saved is null or ConnectTarget.ById ? null : saved;
    }

    public string UnreachableExplanation(SavedComputer c)
    {
        // Checks run from the broadest cause to the narrowest: network off, network not ready,
        // peer offline, and finally not found.
        if (!PrivateNetwork.Enabled) return "It isn't on this network. To connect over the internet, turn on Private Connection on both computers.";
        if (!PrivateNetwork.IsReady) return "Private Connection isn't ready yet. Sign in to Tailscale under This PC, then try again.";
        PrivateNetwork.Peer? peer = PrivateNetwork.Peers.FirstOrDefault(p => c.HostID.Length > 0 && p.HostID == c.HostID);
        if (peer is not null && !peer.Online) return "It's on your private network but offline. Make sure it's awake, signed in, and running Skylight.";
        return "It isn't on this network or your private network. Open Skylight on that computer, turn on Private Connection, and sign in to the same Tailscale account.";
    }

    /// True when the host shows a key other than the one pinned here. No pin is not a change.
    public bool IdentityChanged(SavedComputer c, HostHello hello) => c.PinnedKey is not null && c.PinnedKey != Convert.ToHexString(hello.IdentityKey);

    /// Pins the key the host showed and records when and as whom it was reached.
    public void DidConnect(Guid id, HostHello hello)
    {
        SavedComputer? c = Settings.Computers.FirstOrDefault(c => c.Id == id);
        if (c is null) return;
        // Any existing pin is overwritten, so a changed key can only be caught by IdentityChanged
        // before this runs.
        c.PinnedKey = Convert.ToHexString(hello.IdentityKey);
        c.LastConnected = DateTime.Now;
        if (hello.HostID.Length > 0) c.HostID = hello.HostID;   // learn it so the ID itself can find this computer
        // The host's name is used only while the local name still equals the subtitle or the
        // address.
        if (c.Name == c.Subtitle || c.Name == c.Address) c.Name = hello.HostName;   // take the host's own name if we have none of our own
        SaveComputers();
    }
}
