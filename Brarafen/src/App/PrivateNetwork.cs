using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Brarafen.Core;

namespace Brarafen.App;

/// <summary>
/// Private Connection: Skylight's internet connections through the bundled Tailscale node,
/// <see cref="InstallFolderGuard.HelperExe"/>, one service (Tailscale or Skylight Beta) at a time,
/// each with its own state folder so switching keeps each one's sign-in.
///
/// The helper's protocol: Skylight starts it with its standard streams redirected and writes one
/// line of JSON, the config (the keys of <see cref="TemporarySessionConfig.Build"/>: stateDir,
/// hostID, localPort, token, provider, controlURL, hostname, ephemeral). The helper answers with a
/// status line whenever something changes: state ("NeedsLogin", "NeedsMachineAuth", "Running";
/// "Removed" when an ephemeral node has been deleted at shutdown), authURL, address, bridgePort,
/// peers (hostID, name, address, online) and error. Skylight's commands are lines too:
/// {"cmd":"login"}, {"cmd":"logout"}, {"cmd":"shutdown"}. The bridge on 127.0.0.1:bridgePort takes
/// the token in the hello of <see cref="VpnTransport"/> and <see cref="VpnMediaRelay"/>.
/// Every change is applied on the UI thread, then <see cref="OnChange"/> is raised.
/// </summary>
public sealed class PrivateNetwork
{
    public sealed record Peer(string HostID, string Address, string Name, bool Online)
    {
        public string DisplayName => Name.Length > 0 ? Name : Address;
    }

    public Action? OnChange;

    readonly Action<Action> _ui;
    readonly string? _temporaryName, _temporaryFolder;
    Process? _helper;
    Thread? _reader;
    string _token = "";
    string _hostID = "";
    int _port = Skylight.DefaultPort;

    public bool Enabled { get; private set; }
    /// <summary>"NeedsLogin", "NeedsMachineAuth", "Running", "Failed", "Removed"; anything else is starting.</summary>
    public string State { get; private set; } = "Stopped";
    public string? Error { get; private set; }
    public string? Address { get; private set; }
    public Uri? AuthURL { get; private set; }
    public VpnBridgeEndpoint? Bridge { get; private set; }
    public IReadOnlyList<Peer> Peers { get; private set; } = [];
    /// <summary>"tailscale" or "beta".</summary>
    public string Provider { get; private set; } = "tailscale";
    public string BetaServer { get; private set; } = "";
    public string ConnectionService => Enabled ? Provider : "off";
    public bool IsReady => State == "Running" && Bridge != null;

    // What a temporary session's cleanup reads.
    public bool EverSignedIn { get; private set; }
    public bool SawMachineAuth { get; private set; }
    public bool KilledAtShutdown { get; private set; }

    public PrivateNetwork(Action<Action> ui, bool enabled)
    {
        _ui = ui;
        Enabled = enabled;
    }

    /// <summary>A temporary session's own node: ephemeral, kept in the session's folder.</summary>
    public PrivateNetwork(Action<Action> ui, string name, string folder)
    {
        _ui = ui;
        _temporaryName = name;
        _temporaryFolder = folder;
        Enabled = true;
    }

    static string HelperPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, InstallFolderGuard.HelperExe);

    public void SetProvider(string provider, string betaServer, bool startNow = true)
    {
        bool changed = provider != Provider || betaServer != BetaServer;
        Provider = provider == "beta" ? "beta" : "tailscale";
        BetaServer = betaServer;
        if (changed && _helper != null) Restart();
        else if (startNow && Enabled && _helper == null) Start();
    }

    /// <summary>Chooses "off", "tailscale" or "beta"; false, changing nothing, for a beta server that is not a bare HTTPS origin.</summary>
    public bool SelectService(string service, string betaServer)
    {
        if (service == "off") { SetEnabled(false); return true; }
        if (service == "beta" && !IsBareHttpsOrigin(betaServer)) return false;
        SetProvider(service, service == "beta" ? betaServer.Trim().TrimEnd('/') : BetaServer, startNow: false);
        SetEnabled(true);
        return true;
    }

    static bool IsBareHttpsOrigin(string text) =>
        Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
        && uri.UserInfo.Length == 0 && uri.AbsolutePath == "/" && uri.Query.Length == 0 && uri.Fragment.Length == 0;

    public void SetEnabled(bool enabled)
    {
        Enabled = enabled;
        if (!enabled) Stop();
        else if (_helper == null) Start();
        OnChange?.Invoke();
    }

    /// <summary>The host ID and port peers reach this PC by; a running helper is restarted to take them.</summary>
    public void Configure(string hostID, int port)
    {
        if (hostID == _hostID && port == _port) return;
        _hostID = hostID;
        _port = port;
        if (_helper != null) Restart();
    }

    public void Retry() { Stop(); if (Enabled) Start(); }

    /// <summary>After sleep: a helper that is gone is started again.</summary>
    public void Wake()
    {
        if (Enabled && (_helper == null || _helper.HasExited)) Retry();
    }

    /// <summary>Asks for a sign-in; a helper that has died is started again first.</summary>
    public void Login()
    {
        if (Enabled && _helper == null) Start();
        Command("login");
    }
    public void Logout() => Command("logout");

    public void StartTemporary() => Start();

    /// <summary>Ends the helper: asked to shut down, then killed if it is still there when <paramref name="wait"/> runs out.</summary>
    public Task ShutdownTemporaryAsync(TimeSpan wait) => Task.Run(() => Shutdown(wait));

    public void ShutdownTemporaryBlocking(TimeSpan wait) => Shutdown(wait);

    public void Stop()
    {
        Shutdown(TimeSpan.FromSeconds(3));
        _ui(() =>
        {
            State = "Stopped"; Address = null; AuthURL = null; Bridge = null; Peers = []; Error = null;
            OnChange?.Invoke();
        });
    }

    void Restart()
    {
        Shutdown(TimeSpan.FromSeconds(3));
        if (Enabled) Start();
    }

    void Start()
    {
        if (_helper != null) return;
        _token = Convert.ToHexString(Rand.Bytes(32)).ToLowerInvariant();
        string config;
        if (_temporaryName != null)
            config = TemporarySessionConfig.Build(_temporaryFolder!, _temporaryName, _token);
        else
            config = JsonSerializer.Serialize(new
            {
                stateDir = Path.Combine(Store.Folder, "network", Provider),
                hostID = _hostID,
                localPort = _port,
                token = _token,
                provider = Provider,
                controlURL = Provider == "beta" ? BetaServer : "",
                hostname = Environment.MachineName,
                ephemeral = false,
            });
        try
        {
            var helper = Process.Start(new ProcessStartInfo(HelperPath)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true,
            })!;
            _helper = helper;
            helper.StandardInput.WriteLine(config);
            helper.StandardInput.Flush();
            // Set before the reader starts, so the helper's first status is not overwritten.
            State = "Starting";
            Error = null;
            _reader = new Thread(() => Read(helper)) { IsBackground = true, Name = "private-network" };
            _reader.Start();
        }
        catch (Exception e)
        {
            Log.Error("Private Connection: " + e.Message);
            State = "Failed";
            Error = "Private Connection could not start: " + e.Message;
        }
        OnChange?.Invoke();
    }

    void Read(Process helper)
    {
        string? line;
        try
        {
            while ((line = helper.StandardOutput.ReadLine()) != null)
            {
                JsonNode? status = null;
                try { status = JsonNode.Parse(line); } catch (JsonException) { }
                if (status != null) _ui(() => Apply(helper, status));
            }
        }
        catch (IOException) { }
        _ui(() =>
        {
            if (_helper != helper) return;
            // A helper that goes away unasked is a failure; Retry starts it again.
            _helper = null;
            Bridge = null; Address = null; AuthURL = null; Peers = [];
            if (State != "Removed") { State = "Failed"; Error = "Private Connection stopped unexpectedly."; }
            OnChange?.Invoke();
        });
    }

    void Apply(Process helper, JsonNode status)
    {
        if (_helper != helper && State != "Removed" && (string?)status["state"] != "Removed") return;
        State = (string?)status["state"] ?? State;
        EverSignedIn |= State == "Running";
        SawMachineAuth |= State == "NeedsMachineAuth";
        Error = (string?)status["error"];
        Address = (string?)status["address"];
        AuthURL = (string?)status["authURL"] is { } url && Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri : null;
        Bridge = status["bridgePort"] is { } port && (int)port > 0 ? new VpnBridgeEndpoint((int)port, _token) : null;
        Peers = (status["peers"] as JsonArray ?? []).Where(p => p != null).Select(p => new Peer(
            (string?)p!["hostID"] ?? "", (string?)p["address"] ?? "", (string?)p["name"] ?? "", (bool?)p["online"] ?? false)).ToList();
        OnChange?.Invoke();
    }

    void Command(string command)
    {
        try { _helper?.StandardInput.WriteLine(new JsonObject { ["cmd"] = command }.ToJsonString()); _helper?.StandardInput.Flush(); }
        catch (IOException) { }
    }

    void Shutdown(TimeSpan wait)
    {
        var helper = _helper;
        if (helper == null) return;
        Command("shutdown");
        if (!helper.WaitForExit((int)wait.TotalMilliseconds))
        {
            KilledAtShutdown = true;
            try { helper.Kill(); } catch (InvalidOperationException) { }
        }
        // The last status lines the helper wrote are read before it counts as gone.
        helper.WaitForExit();
        _reader?.Join(2000);
        _helper = null;
    }
}
