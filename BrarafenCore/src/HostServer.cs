/*
 * Runs the host side of remote access. Start, Update and Recover all go through Apply, which
 * rebuilds the TCP listener and the UDP media listener on the configured port, reports State
 * through OnStatusChanged and passes the settings to Advertise. A background accept thread gives
 * each connection its own SerialQueue and HostHandshake. The handshake checks the protocol
 * version, the lockout, the password (with a verification code or a trusted-device signature when
 * configured) and, if required, the person's approval. Admit then turns the secured channel into a
 * HostSession kept in _sessions. _lock guards the settings, the listener, the started flag and the
 * session list, and callbacks are raised outside it.
 */
using System.Net;
using System.Net.Sockets;

namespace Brarafen.Core;

/// <summary>
/// This computer's side of remote access: a TCP listener on the port, the UDP media listener beside
/// it, the host's half of the sign-in (see <see cref="ClientHandshake"/> for the exchange), and a
/// <see cref="HostSession"/> for every viewer admitted. Callbacks are raised on the listener's or
/// a session's thread; the app posts them to its own.
/// </summary>
public sealed class HostServer
{
    /// <summary>
    /// Starting is set just before the socket is bound; Failed is the only state that comes with a
    /// StateError message.
    /// </summary>
    public enum LinkState { Stopped, Starting, Running, Failed }

    /// <summary>
    /// An immutable snapshot: Update swaps in a whole new object, and each handshake keeps the one
    /// that was current when its connection arrived.
    /// </summary>
    public sealed class Settings(bool enabled, string name, string hostID, string password, bool requireApproval,
        HostPolicy policy, int port, byte[]? totpSecret, TrustedDeviceList? trusted)
    {
        public bool Enabled => enabled;
        public string HostName => name;
        public string HostID => hostID;
        public string Password => password;
        public bool RequireApproval => requireApproval;
        public HostPolicy Policy => policy;
        public int Port => port;
        /// <summary>Set when a verification code is required.</summary>
        public byte[]? TotpSecret => totpSecret;
        /// <summary>
        /// Consulted only when TotpSecret is also set; without a code requirement, trusted devices
        /// are neither offered nor accepted.
        /// </summary>
        public TrustedDeviceList? Trusted => trusted;
    }

    public LinkState State { get; private set; }
    public string? StateError { get; private set; }
    /// <summary>
    /// The same key signs every HostHello, so this is what a viewer can compare against.
    /// </summary>
    public string IdentityFingerprint => Fingerprints.Fingerprint(_identity.PublicKey);

    public Action<IReadOnlyList<HostSession>>? OnSessionsChanged;
    public Action? OnStatusChanged;
    public Action<string>? OnEvent;
    /// <summary>Asks the person at this computer to admit (name, address); returns the action that withdraws the question.</summary>
    public Func<string, string, Action<bool>, Action>? Approve;
    /// <summary>Whether remote access from outside the local network is covered by a licence; decided by the app.</summary>
    public Func<bool>? RemoteAccessCovered;
    /// <summary>What to advertise nearby; null stops advertising.</summary>
    public Action<Settings?>? Advertise;
    /// <summary>
    /// Failures and lockouts are counted per remote address in this limiter, which is shared by
    /// default.
    /// </summary>
    internal AttemptLimiter Limiter = AttemptLimiter.Shared;

    readonly object _lock = new();
    readonly IHostPlatform _platform;
    readonly Ed25519Key _identity;
    readonly MediaListener _media = new();
    readonly List<HostSession> _sessions = new();
    Settings _settings;
    Socket? _listener;
    /// <summary>
    /// Until Start sets this, and after Stop clears it, Apply returns without touching the listener
    /// or advertising.
    /// </summary>
    bool _started;

    public HostServer(Settings settings, IHostPlatform platform, Ed25519Key identity)
    {
        _settings = settings; _platform = platform; _identity = identity;
    }

    internal Settings Current { get { lock (_lock) return _settings; } }

    public void Start()
    {
        // The flag must be set before Apply, because Apply returns early while it is false.
        lock (_lock) _started = true;
        Apply(restart: true);
    }

    public void Stop()
    {
        // Clearing the flag first makes a concurrent Update or Recover return early instead of
        // rebuilding the listener being stopped.
        lock (_lock) _started = false;
        StopListening();
        EndAll("The remote computer stopped sharing.");
        SetState(LinkState.Stopped, null);
        Advertise?.Invoke(null);
    }

    /// <summary>New settings: the listener is rebuilt only when the port or on/off changed; new sign-ins use the rest.</summary>
    public void Update(Settings settings)
    {
        Settings old;
        lock (_lock) { old = _settings; _settings = settings; }
        // Sessions are ended only when access goes from on to off, not on every update while off.
        if (!settings.Enabled && old.Enabled) EndAll("Remote access was turned off on the remote computer.");
        // For example, with the same port, still enabled and Running, a changed password gives
        // restart false: the listener stays and only Advertise gets the new settings. A host left
        // in Failed retries on any update.
        Apply(restart: old.Port != settings.Port || old.Enabled != settings.Enabled || State != LinkState.Running);
    }

    /// <summary>After sleep or a session switch the listening sockets may be dead: rebuild them.</summary>
    public void Recover() => Apply(restart: true);

    public void EndSessionsForDevice(string keyHex, string reason)
    {
        foreach (var s in Sessions())
            if (string.Equals(s.DeviceKeyHex, keyHex, StringComparison.OrdinalIgnoreCase)) s.End(reason);
    }

    /// <summary>
    /// The copy lets callers end sessions without holding the lock, since a session's OnEnd takes
    /// it to remove itself.
    /// </summary>
    IReadOnlyList<HostSession> Sessions() { lock (_lock) return _sessions.ToList(); }

    void EndAll(string reason) { foreach (var s in Sessions()) s.End(reason); }

    void Apply(bool restart)
    {
        Settings s;
        // Settings are read once under the lock so the whole rebuild uses one consistent snapshot.
        lock (_lock) { if (!_started) return; s = _settings; }
        if (!s.Enabled)
        {
            StopListening();
            SetState(LinkState.Stopped, null);
            Advertise?.Invoke(null);
            return;
        }
        // Without a restart, an enabled host only re-advertises the current settings.
        if (restart)
        {
            StopListening();
            SetState(LinkState.Starting, null);
            try
            {
                // A dual-mode IPv6 socket also accepts IPv4 peers, which arrive as IPv4-mapped
                // addresses and are unmapped in AcceptLoop.
                var socket = Socket.OSSupportsIPv6
                    ? new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp) { DualMode = true }
                    : new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.Bind(new IPEndPoint(Socket.OSSupportsIPv6 ? IPAddress.IPv6Any : IPAddress.Any, s.Port));
                socket.Listen(16);
                // The socket is stored before the accept thread starts so that AcceptLoop's
                // reference check sees it as the current listener.
                lock (_lock) _listener = socket;
                // The media listener uses the same port number, over UDP.
                _media.Start(s.Port);
                new Thread(() => AcceptLoop(socket)) { IsBackground = true, Name = "host-accept" }.Start();
            }
            catch (Exception e)
            {
                Log.Error($"Host listener on {s.Port}: {e.Message}");
                // An address-in-use error gets a readable message; any other error passes its own
                // message through.
                SetState(LinkState.Failed, e is SocketException { SocketErrorCode: SocketError.AddressAlreadyInUse }
                    ? $"Port {s.Port} is in use by another program." : e.Message);
                Advertise?.Invoke(null);
                return;
            }
            SetState(LinkState.Running, null);
        }
        Advertise?.Invoke(s);
    }

    void StopListening()
    {
        Socket? socket;
        // Clearing _listener before closing is what lets AcceptLoop tell a deliberate close from a
        // failure.
        lock (_lock) { socket = _listener; _listener = null; }
        _media.Stop();
        try { socket?.Close(); } catch { }
    }

    void SetState(LinkState state, string? error)
    {
        // Set without the lock and reported on the caller's thread, which may be the accept
        // thread.
        State = state; StateError = error;
        OnStatusChanged?.Invoke();
    }

    void AcceptLoop(Socket listener)
    {
        while (true)
        {
            Socket accepted;
            try { accepted = listener.Accept(); }
            catch (Exception e)
            {
                // Closing the listener on purpose ends the loop quietly.
                lock (_lock) if (!ReferenceEquals(_listener, listener)) return;
                // The socket is still the current listener, so this is a real failure and not a
                // shutdown.
                Log.Error("Host listener: " + e.Message);
                SetState(LinkState.Failed, e.Message);
                return;
            }
            // A missing remote endpoint gives IPAddress.None, which is neither loopback nor local
            // and so is treated as the internet.
            var remote = (accepted.RemoteEndPoint as IPEndPoint)?.Address ?? IPAddress.None;
            if (remote.IsIPv4MappedToIPv6) remote = remote.MapToIPv4();
            // Each connection gets its own serial queue; its handshake and later its session run
            // on it.
            var queue = new SerialQueue("brarafen.host", ThreadPriority.AboveNormal);
            // The bundled helper's bridge hands a Private Connection peer's connection over from loopback.
            var path = IPAddress.IsLoopback(remote) ? "Private network" : IsLocal(remote) ? "Local network" : "The internet";
            var transport = new TcpTransport(accepted, queue, path);
            var handshake = new HostHandshake(this, transport, queue, remote);
            // The handshake starts on the connection's queue so the accept loop can go straight
            // back to accepting.
            queue.Async(handshake.Begin);
        }
    }

    /// <summary>Private and link-local addresses are this network; anything else came from outside it.</summary>
    internal static bool IsLocal(IPAddress a)
    {
        if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
        if (a.AddressFamily == AddressFamily.InterNetworkV6)
            return a.IsIPv6LinkLocal || a.IsIPv6SiteLocal || (a.GetAddressBytes()[0] & 0xFE) == 0xFC;
        var b = a.GetAddressBytes();
        // IPv4 private ranges 10/8, 172.16/12 (second byte 16 through 31), 192.168/16 and
        // link-local 169.254/16.
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] < 32) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
    }

    /// <summary>Called on the viewer's queue once its sign-in is complete and, if asked, approved.</summary>
    internal void Admit(SecureChannel channel, string clientName, string? deviceKeyHex)
    {
        // The policy comes from the settings current at admission, not from the handshake's
        // snapshot.
        var settings = Current;
        // Both "Private network" and "The internet" require a licence unless RemoteAccessCovered
        // returns true; a missing delegate counts as not covered. TrustStoreProvider reads Current
        // on each call, so a later settings change takes effect, and it yields null while no code
        // is required.
        var session = new HostSession(channel, clientName, settings.Policy, _platform, _media)
        {
            LicenseRequired = channel.PathDescription != "Local network" && !(RemoteAccessCovered?.Invoke() ?? false),
            SignedInByTrust = deviceKeyHex != null,
            DeviceKeyHex = deviceKeyHex,
            TrustStoreProvider = () => Current.TotpSecret != null ? Current.Trusted : null,
            OnEvent = text => OnEvent?.Invoke(text),
        };
        session.OnEnd = (s, reason) =>
        {
            lock (_lock) _sessions.Remove(s);
            OnEvent?.Invoke($"{s.ClientName} disconnected: {reason}");
            OnSessionsChanged?.Invoke(Sessions());
            // Later than the channel's own closing steps, which still run on this queue.
            channel.Queue.After(2, channel.Queue.Dispose);
        };
        List<HostSession> earlier;
        // Earlier sessions with the same name are collected and the new one is added under a
        // single lock, so the new session is never among those ended.
        lock (_lock) { earlier = _sessions.Where(s => s.ClientName == clientName).ToList(); _sessions.Add(session); }
        // A viewer that comes back replaces its own earlier session once that one has gone quiet.
        foreach (var s in earlier) s.EndIfQuiet(2);
        OnEvent?.Invoke($"{clientName} connected ({channel.PathDescription}).");
        OnSessionsChanged?.Invoke(Sessions());
        // The session starts only after listeners have been told about it.
        session.Start();
    }

    /// <summary>The host's half of the sign-in for one connection; everything runs on its queue.</summary>
    sealed class HostHandshake(HostServer server, ITransport transport, SerialQueue queue, IPAddress remote)
    {
        /// <summary>
        /// A fresh X25519 key for every connection.
        /// </summary>
        readonly X25519Key _ephemeral = new();
        readonly Settings _settings = server.Current;
        /// <summary>
        /// _transcript stays null until the hello has been handled, which marks the handshake's
        /// stage.
        /// </summary>
        byte[]? _transcript, _shared, _salt;
        string _clientName = "";
        /// <summary>
        /// _authenticating blocks a second ClientAuth once a password has matched; _done stops all
        /// further handling once a final answer is sent or the connection closes.
        /// </summary>
        bool _authenticating, _done;
        Action? _withdraw;

        public void Begin()
        {
            transport.OnReceive = Receive;
            // On close, a pending approval question is withdrawn, and _done makes a late answer do
            // nothing.
            transport.OnClose = _ =>
            {
                _done = true;
                _withdraw?.Invoke();
                queue.After(1, queue.Dispose);
            };
            transport.Start();
        }

        void Receive(byte[] data)
        {
            if (_done) return;
            try
            {
                // Only ClientHello followed by a single ClientAuth is accepted. A repeated hello,
                // an auth before the hello, a second auth, an unknown type or a malformed record
                // is refused as VersionMismatch.
                switch (SecureChannel.SplitRecord(data))
                {
                    case (MsgType.ClientHello, var body) when _transcript is null: ReceiveHello(body); break;
                    case (MsgType.ClientAuth, var body) when _transcript is not null && !_authenticating: Authenticate(body); break;
                    default: Refuse(AuthCode.VersionMismatch); break;
                }
            }
            catch (WireException) { Refuse(AuthCode.VersionMismatch); }
        }

        void ReceiveHello(byte[] body)
        {
            var client = ClientHello.Decode(body);
            // The version is checked before the lockout, and the lockout is checked again when the
            // password arrives.
            if (client.Version != Skylight.ProtocolVersion) { Refuse(AuthCode.VersionMismatch); return; }
            if (server.Limiter.IsLockedOut(remote, DateTime.UtcNow)) { Refuse(AuthCode.LockedOut); return; }
            // If the sanitized name is empty, the remote address is used instead.
            _clientName = TrustedDeviceList.SanitizeName(client.ClientName) is { Length: > 0 } n ? n : remote.ToString();
            // A 16-byte salt, fresh for each connection, which goes into the key derivation.
            _salt = Rand.Bytes(16);
            var hello = new HostHello
            {
                Version = Skylight.ProtocolVersion, EphemeralKey = _ephemeral.PublicKey, Nonce = Rand.Bytes(32),
                IdentityKey = server._identity.PublicKey, Salt = _salt, HostName = _settings.HostName, HostID = _settings.HostID,
                RequiresApproval = _settings.RequireApproval, RequiresCode = _settings.TotpSecret != null,
                TrustedDevices = _settings.TotpSecret != null && _settings.Trusted != null,
            };
            // The hello is signed with the host's long-term identity key.
            hello.Signature = server._identity.Sign(hello.Core());
            var sent = hello.Encode();
            _shared = _ephemeral.SharedSecret(client.EphemeralKey);
            // The transcript binds the client's raw hello body to the host's encoded hello. It is
            // used in key derivation and in the trusted-device signature.
            _transcript = ClientHandshake.Transcript(body, sent);
            transport.Send(SecureChannel.PlainRecord(MsgType.HostHello, sent));
        }

        void Authenticate(byte[] auth)
        {
            // A 32-byte message carries the MAC alone. A trusted-device message also carries a
            // 32-byte device key followed by a signature.
            if (auth.Length != 32 && auth.Length != TrustedDeviceList.AuthLength) { Refuse(AuthCode.BadPassword); return; }
            if (server.Limiter.IsLockedOut(remote, DateTime.UtcNow)) { Refuse(AuthCode.LockedOut); return; }
            var mac = auth[..32];
            SessionKeys? keys = null;
            byte flags = 0;
            string? deviceKeyHex = null;
            if (auth.Length == TrustedDeviceList.AuthLength)
            {
                // A trusted device proves its key and the password; it skips only the code.
                var deviceKey = auth[32..64];
                // The device counts as trusted only if a code is required, a list exists, the key
                // is on it, and its signature over the transcript and MAC verifies.
                bool trusted = _settings.TotpSecret != null && _settings.Trusted is { } list && list.IsTrusted(deviceKey)
                    && Ed25519Key.Verify(deviceKey, TrustedDeviceList.SignedMessage(_transcript!, mac), auth[64..]);
                keys = Matching(mac, _settings.Password);
                // A refused device is told so with TrustRefusedFlag. It counts as a failed attempt
                // only when the password was also wrong. If the device is trusted but the password
                // is wrong, keys stays null and the failure path below handles it.
                if (!trusted) { if (keys == null) server.Limiter.Failed(remote, DateTime.UtcNow); Refuse(AuthCode.BadPassword, ClientHandshake.TrustRefusedFlag); return; }
                if (keys != null)
                {
                    _settings.Trusted!.Touch(deviceKey);
                    deviceKeyHex = Convert.ToHexString(deviceKey);
                    flags = ClientHandshake.SignedInByTrustFlag;
                }
            }
            else if (_settings.TotpSecret is { } secret)
            {
                // The code rides with the password, so each code valid now is tried in turn.
                foreach (var counter in Totp.AcceptedCounters(DateTimeOffset.UtcNow.ToUnixTimeSeconds()))
                    if ((keys = Matching(mac, Totp.EffectivePassword(_settings.Password, Totp.Code(secret, counter)))) != null) break;
            }
            else keys = Matching(mac, _settings.Password);

            if (keys == null)
            {
                // The failure is recorded before the lockout is checked again, so the attempt that
                // triggers the lockout is answered with LockedOut.
                server.Limiter.Failed(remote, DateTime.UtcNow);
                Refuse(server.Limiter.IsLockedOut(remote, DateTime.UtcNow) ? AuthCode.LockedOut : AuthCode.BadPassword);
                return;
            }
            server.Limiter.Succeeded(remote);
            // From here on, another ClientAuth is refused while approval is awaited.
            _authenticating = true;
            if (!_settings.RequireApproval) { Welcome(keys, flags, deviceKeyHex); return; }
            // Tells the viewer that the password was accepted and that it is now waiting for
            // approval.
            Result(AuthCode.Ok, (byte)(flags | ClientHandshake.AwaitingApprovalFlag));
            // With no Approve handler there is nobody to ask, so the viewer is declined.
            if (server.Approve is not { } approve) { Refuse(AuthCode.Declined); return; }
            // The answer may come on any thread and is posted to this queue. _withdraw is cleared
            // so that a close afterwards does not withdraw a question already answered.
            _withdraw = approve(_clientName, remote.ToString(), ok => queue.Async(() =>
            {
                if (_done) return;
                _withdraw = null;
                if (ok) Welcome(keys, flags, deviceKeyHex); else Refuse(AuthCode.Declined);
            }));
        }

        SessionKeys? Matching(byte[] mac, string password)
        {
            // Derives the keys for this password and compares MACs in constant time; only a
            // password that matches yields keys.
            var keys = SessionKeys.Derive(_shared!, password, _salt!, _transcript!);
            return Fingerprints.ConstantTimeEqual(mac, keys.ClientMAC()) ? keys : null;
        }

        void Welcome(SessionKeys keys, byte flags, string? deviceKeyHex)
        {
            // Set before Admit so this handshake handles nothing more and cannot refuse
            // afterwards.
            _done = true;
            // The host's MAC lets the viewer check that the host derived the same keys.
            transport.Send(SecureChannel.PlainRecord(MsgType.AuthResult, new ByteWriter(64).U8((byte)AuthCode.Ok).U8(flags).Raw(keys.HostMAC()).ToArray()));
            server.Admit(new SecureChannel(transport, queue, keys.HostToClient, keys.ClientToHost), _clientName, deviceKeyHex);
        }

        void Result(AuthCode code, byte flags = 0) =>
            transport.Send(SecureChannel.PlainRecord(MsgType.AuthResult, new ByteWriter(8).U8((byte)code).U8(flags).ToArray()));

        /// <summary>
        /// Only the first refusal is sent; any later one is ignored because _done is already set.
        /// </summary>
        void Refuse(AuthCode code, byte flags = 0)
        {
            if (_done) return;
            _done = true;
            Result(code, flags);
            // Time for the answer to leave before the connection closes.
            queue.After(0.3, transport.Close);
        }
    }
}
