using System;
using System.Collections.Generic;

namespace Brarafen.Core;

/// <summary>
/// One viewer session. It establishes an encrypted connection to the host, signs in,
/// opens a UDP media lane when possible, stays usable over TCP while that lane is missing,
/// and reports each meaningful state / health transition to the window.
/// External callers may use any thread; all mutable state is owned by the queue.
/// </summary>
public sealed class ViewerConnection
{
    public abstract record State;
    public sealed record Connecting(string Message) : State;
    public sealed record AwaitingApproval : State;
    public sealed record Connected : State;
    public sealed record Disconnected(string Reason) : State;

    public ConnectTarget Target { get; }
    public HostHello? HostHello { get; private set; }
    public AuthCode? AuthCode { get; private set; }
    /// <summary>True when the close was the host saying "it's me" — a kick, not a failure,
    /// so the controller suppresses the failure-only retry.</summary>
    public bool EndedByHost { get; private set; }

    public Action<State>? OnState;
    public Action<SessionInfo, HostHello>? OnSessionInfo;
    public Action<VideoPacket>? OnVideo;
    public Action<byte[]>? OnAudio;
    public Action<CursorShape>? OnCursorShape;
    public Action<CursorPosition>? OnCursorPosition;
    public Action<ClipboardContent>? OnClipboard;
    public Action<string>? OnNotice;
    public Action<ViewerStats>? OnStats;
    public Action<bool>? OnScreenPrivacy;
    public Action<TransferStatus>? OnTransfer;
    public string DeviceName = Environment.MachineName;
    public Ed25519Key? DeviceKey;
    public byte[]? TrustedBy;
    public bool TrustThisDevice;
    public bool TrustRejected { get; private set; }
    public Action<bool, string>? OnTrustResult;
    public Action<HostHello, Action<bool>>? VerifyHost;
    public Action<HostHello, Action<string?>>? RequestCode;
    public string DownloadsFolder = FileTransfer.DownloadsFolder;
    public LicenseProof? LicenseProof;

    readonly object _idLock = new();
    readonly Dictionary<uint, FileSender> _uploads = new();
    readonly Dictionary<uint, TransferStatus> _transfers = new();
    readonly Dictionary<uint, Action<DirectoryListing>> _listings = new();
    readonly Dictionary<uint, DateTime> _lastReported = new();

    readonly HoverInputMailbox _hoverInput;
    readonly string _password;
    readonly string _clientName;
    readonly Action<Action> _ui;
    readonly SerialQueue _queue;
    ReadyRoute? _ready;
    ITransport? _transport;
    SecureChannel? _channel;
    ClientHandshake? _handshake;
    bool _signedInByTrust;
    IDisposable? _statsTimer;
    int _framesThisSecond;
    ulong _lastBytes;
    double _rtt;
    int _lastWidth, _lastHeight;
    bool _finished;
    ulong _lastHeard;                          // any arrival, video or not
    ViewerMediaLink? _media;                   // the UDP media lane
    bool _ltrRecovery;
    VpnMediaRelay? _mediaRelay;
    const ulong SilenceLimit = 8_000_000;      // 8s
    internal const ulong StallLimit = 3_000_000;   // 3s with neither channel making progress
    public Action? OnStalled;
    uint? _lastFrame;
    ulong _lastStallReport;
    System.Net.NetworkInformation.NetworkAddressChangedEventHandler? _networkChanged;
    bool _networkCheckPending;
    ulong _mediaBytes;
    int _mediaRetries;
    uint _fileCounter;
    FileReceiver? _receiver;
    /// <summary>
    /// The receiver is created on first use, so DownloadsFolder must be set before any file
    /// arrives.
    /// </summary>
    FileReceiver Receiver => _receiver ??= new FileReceiver(DownloadsFolder);

    public ViewerConnection(
        ConnectTarget target,
        string password,
        string clientName,
        Action<Action>? ui = null,
        ReadyRoute? ready = null)
    {
        Target = ready?.Target ?? target;
        _ready = ready;
        ready?.AdoptQueue();
        // A PrivateNetwork landing reuses the queue its warm transport was built on, so the
        // transport, its dial, and this session all run on one queue that outlives the handoff.
        _queue = ready?.Queue ?? new SerialQueue("brarafen.viewer", System.Threading.ThreadPriority.AboveNormal);
        _password = password;
        _clientName = clientName;
        _hoverInput = new HoverInputMailbox(_queue.Async, e => _channel?.Send(MsgType.Input, e.Encode()));
        var context = System.Threading.SynchronizationContext.Current;
        // The context is captured on the constructing thread. Without one, window callbacks run
        // inline on the queue.
        _ui = ui ?? (context is null
            ? (a => a())
            : (a => context.Post(_ => a(), null)));
    }

    /// <summary>Ask the remote Mac to put up a black screen (or take it down).</summary>
    public void SetScreenPrivacy(bool enabled) =>
        _queue.Async(() => _channel?.Send(MsgType.PrivacyRequest, new[] { (byte)(enabled ? 1 : 0) }));

    public void Connect() => _queue.Async(Open);

    void Open()
    {
        SetState(new Connecting($"Connecting to {Target}…"));
        // Clearing _ready means Finish won't discard a route whose transport this session now owns
        // and closes itself.
        var ready = _ready?.Take();
        _ready = null;
        if (ready is not null)
        {
            ready.OnClose = reason => Fail(reason ?? "The connection closed.");
            _transport = ready;
            // A ready route is already connected, so sign-in starts now rather than on OnReady.
            Authenticate();
            return;
        }
        ITransport t;
        switch (Target)
        {
            case ConnectTarget.ById id:
                // An ID target only connects through a ready route handed to the constructor.
                Fail(SkylightID.Format(id.Id) + " isn't on this network or your private network. Turn on Private Connection on both computers.");
                return;
            // A host on the private network is reached through the bridge.
            case ConnectTarget.PrivateNetwork vpn:
                t = new VpnTransport(vpn.Host, vpn.Port, vpn.Bridge, _queue);
                break;
            case ConnectTarget.Direct direct:
                t = new TcpTransport(direct.Host, direct.Port, _queue, "Direct");
                break;
            case ConnectTarget.Nearby nearby:
                t = new TcpTransport(nearby.Host, nearby.Port, _queue, "Local network");
                break;
            default:
                return;
        }

        t.OnReady = Authenticate;
        t.OnClose = reason => Fail(reason ?? "The connection closed.");
        _transport = t;
        t.Start();
    }

    void Authenticate()
    {
        if (_transport is null || _handshake is not null) return;           // only once, only with a live transport
        SetState(new Connecting("Signing in…"));
        var hs = new ClientHandshake(_transport, _queue, _password, _clientName);
        hs.VerifyHost = (hello, decide) => _ui(() =>
        {
            // With no VerifyHost handler the host is accepted, and with no RequestCode handler the
            // answer is null.
            if (VerifyHost is null) { decide(true); return; }
            VerifyHost(hello, decide);
        });
        hs.RequestCode = (hello, answer) => _ui(() =>
        {
            if (RequestCode is null) { answer(null); return; }
            RequestCode(hello, answer);
        });
        hs.DeviceKey = DeviceKey;
        hs.TrustedBy = TrustedBy;
        hs.OnAwaitingApproval = () => SetState(new AwaitingApproval());
        _handshake = hs;
        ArmHelloTimeout(hs);
        hs.Begin(outcome =>
        {
            switch (outcome)
            {
                case ClientHandshake.Success success:
                    HostHello = success.Hello;
                    _signedInByTrust = hs.SignedInByTrust;
                    var channel = success.Channel;
                    _channel = channel;
                    // The silence clock starts at sign-in, not at transport open.
                    _lastHeard = Timestamp.Now();
                    channel.OnMessage = (type, data) =>
                    {
                        _lastHeard = Timestamp.Now();
                        Handle(type, data);
                    };
                    channel.OnClose = reason =>
                    {
                        // This is set before Fail so it is already true when Disconnected reaches
                        // the window.
                        EndedByHost = channel.ClosedByPeer;
                        Fail(reason ?? "The session ended.");
                    };
                    if (LicenseProof is not null)
                    {
                        channel.Send(MsgType.License, LicenseProof.Encode());
                    }
                    // A trust request is sent only when asked for, with a key, when not already
                    // signed in by trust, and only to a host that requires a code and accepts
                    // trusted devices.
                    if (TrustThisDevice && DeviceKey is not null && !_signedInByTrust
                        && success.Hello.RequiresCode && success.Hello.TrustedDevices)
                    {
                        // The label is capped at 64 UTF-16 characters.
                        var label = DeviceName.Length > 64 ? DeviceName[..64] : DeviceName;
                        channel.Send(MsgType.TrustDevice, new ByteWriter(64).U8(1)
                            .Raw(DeviceKey.PublicKey)
                            .String(label)
                            .ToArray());
                    }
                    // Ask for the quality media lane. If it fails, the TCP media below keeps the stream live.
                    channel.Send(MsgType.MediaRequest, new byte[] { 1 });
                    SetState(new Connected());
                    StartTimers();
                    break;
                case ClientHandshake.Failure failure:
                    // These are recorded before Fail so the window sees them with the Disconnected
                    // state.
                    AuthCode = failure.Code;
                    TrustRejected = failure.TrustRejected;
                    Fail(failure.Message);
                    break;
            }
        });
    }

    /// <summary>Bounds the wait for the host's "welcome", so a host that stopped answering
    /// doesn't leave the viewer at "Signing in…" indefinitely. Only armed while the
    /// handshake phase is running: a session that has begun waits forever, because a
    /// person can leave a working screen idle indefinitely.</summary>
    void ArmHelloTimeout(ClientHandshake hs) => _queue.After(10d, () =>
    {
        // The timeout does nothing once the session ended, the handshake changed, or the host has
        // answered.
        if (_finished || !ReferenceEquals(_handshake, hs) || hs.HeardFromHost) return;
        // Detach FIRST: closing the transport would otherwise route back into Fail with
        // its own message rather than this one.
        if (_transport is not null) _transport.OnClose = null;
        Fail("The computer did not answer the sign-in. Check both devices are online, then retry.");
    });

    /// <summary>The last arrival on EITHER wire: the secure TCP channel or the UDP media
    /// lane. Either one arriving means the stream is live.</summary>
    ulong HeardAt => Math.Max(_lastHeard, _media?.LastHeardAt ?? 0);

    /// <summary>How long ago the host was last heard from, on either path, in seconds.
    /// Null without a live channel. Asked of and answered by the serial queue.</summary>
    public void SecondsQuiet(Action<double?> reply)
    {
        _queue.Async(() =>
        {
            // Microseconds are converted to seconds.
            double? quiet = _finished || _channel is null
                ? null
                : (Timestamp.Now() - HeardAt) / 1_000_000.0;
            _ui(() => reply(quiet));
        });
    }

    /// <summary>Surfaced at most every couple of seconds — a stall that outlives its first
    /// report re-reports on a later tick, so the window never has to remember it asked.</summary>
    void ReportStall(ulong now)
    {
        // 2,000,000 µs is two seconds between reports.
        if (now - _lastStallReport < 2_000_000) return;
        _lastStallReport = now;
        _ui(() => OnStalled?.Invoke());
    }

    void WatchNetwork()
    {
        // A network change can stop a path without anything closing the socket. Ping the
        // host at once and report a stall if nothing comes back, rather than sitting out
        // SilenceLimit.
        _networkChanged = (_, _) =>
        {
            _queue.Async(() =>
            {
                // A burst of address-change events sends one ping and waits for one check, not one
                // per event.
                if (_finished || _channel is null || _networkCheckPending) return;
                _networkCheckPending = true;
                var mark = Timestamp.Now();
                _channel.Send(MsgType.Ping, new ByteWriter(64).U64(mark).ToArray());
                _queue.After(1.2, () =>
                {
                    _networkCheckPending = false;
                    // Any arrival after the ping counts as proof of life, not only its own pong.
                    if (_finished || _channel is null || HeardAt >= mark) return;
                    // Resetting the throttle lets this check report even if a periodic stall
                    // report went out moments ago.
                    _lastStallReport = 0;     // a fresh event, not the one already given
                    ReportStall(Timestamp.Now());
                });
            });
        };
        // If subscribing throws, the session runs without network watching and Finish skips the
        // unsubscribe.
        try { System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += _networkChanged; }
        catch { _networkChanged = null; }
    }

    void StartTimers()
    {
        _statsTimer = _queue.Every(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1), () =>
        {
            if (_channel is null) return;

            var now = Timestamp.Now();
            // Silence uses _lastHeard, which is fed by TCP messages and by video delivered on
            // either lane. The stall check below also counts any UDP arrival. Eight seconds of
            // silence ends the session, while three seconds with neither lane moving only reports
            // a stall.
            if (now - _lastHeard > SilenceLimit)
            {
                Fail("The remote Mac stopped responding.");
                return;
            }
            if (now - HeardAt > StallLimit) ReportStall(now);
            // Each pong is an arrival on the channel, so this ping keeps an idle screen from
            // reaching SilenceLimit and also feeds the RTT.
            _channel.Send(MsgType.Ping, new ByteWriter(64).U64(Timestamp.Now()).ToArray());

            // _mediaBytes carries the totals of media links that have been dropped, so this sum
            // never goes down. Without it, losing a link would make bytes smaller than _lastBytes,
            // and the unsigned difference below would wrap to a huge rate.
            var bytes = _channel.BytesReceived + _mediaBytes + (_media?.BytesReceived ?? 0);
            var stats = new ViewerStats(
                _framesThisSecond,
                (bytes - _lastBytes) * 8 / 1_000_000.0,
                _rtt * 1000,
                _lastWidth,
                _lastHeight,
                _channel.PathDescription,
                _media?.Active ?? false);
            if (_media is not null) _media.Rtt = _rtt;
            _lastBytes = bytes;
            // The frame count resets each tick, so it reads as frames per second.
            _framesThisSecond = 0;
            _ui(() => OnStats?.Invoke(stats));
        });
        WatchNetwork();
    }

    // An unknown or corrupt message from the host must close only this session,
    // never the viewer app.
    void Handle(MsgType type, byte[] data)
    {
        // Only WireException is caught: a message that fails to decode is dropped and the session
        // carries on.
        try { HandleCore(type, data); }
        catch (WireException) { }
    }

    void HandleCore(MsgType type, byte[] data)
    {
        switch (type)
        {
            case MsgType.SessionInfo:
                var info = SessionInfo.Decode(data);
                var hello = HostHello;
                if (hello is not null) _ui(() => OnSessionInfo?.Invoke(info, hello));
                break;

            case MsgType.PrivacyState:
                // Only a one-byte 0 or 1 is accepted; anything else is ignored.
                if (data.Length != 1 || data[0] > 1) break;
                _ui(() => OnScreenPrivacy?.Invoke(data[0] == 1));
                break;

            case MsgType.VideoFrame:
                var packet = VideoPacket.Decode(data);
                // Every TCP frame is acknowledged and reported to the media link before Deliver,
                // including duplicates that Deliver then drops.
                _channel?.Send(MsgType.VideoAck, new ByteWriter(64).U32(packet.FrameNumber).ToArray());
                _media?.DeliveredOverTcp(packet.FrameNumber);
                Deliver(packet);
                break;

            case MsgType.MediaOffer:
                // An offer is ignored while a link exists.
                if (_media is null) StartMedia(MediaOffer.Decode(data));
                break;

            case MsgType.AudioPacket:
                // Audio is raised on the serial queue, not the window thread, unlike the other
                // callbacks.
                OnAudio?.Invoke(AudioPacket.Decode(data).Data);
                break;

            case MsgType.CursorShape:
                var shape = CursorShape.Decode(data);
                _ui(() => OnCursorShape?.Invoke(shape));
                break;

            case MsgType.CursorPosition:
                var position = CursorPosition.Decode(data);
                _ui(() => OnCursorPosition?.Invoke(position));
                break;

            case MsgType.Clipboard:
                var content = ClipboardContent.Decode(data);
                _ui(() => OnClipboard?.Invoke(content));
                break;

            case MsgType.Pong:
                // Connection-test probe pongs go to the recorder and do not move the smoothed RTT.
                var parsedProbe = ConnectionTestRecorder.ParseProbePong(data);
                if (parsedProbe is { } probe) _test?.AddProbe(probe.Item1, probe.Item2, Timestamp.Now());
                else
                {
                    var sent = new ByteReader(data).U64();
                    var now = Timestamp.Now();
                    // Timestamps are in microseconds, and an ordinary pong echoes the U64 that the
                    // ping carried.
                    var sample = (now - sent) / 1_000_000.0;
                    // The first sample seeds the value, and later samples are smoothed 70/30 in
                    // seconds. For example, 0.040 and a sample of 0.100 give 0.058; the stats line
                    // reports that as 58 ms.
                    _rtt = _rtt == 0 ? sample : _rtt * 0.7 + sample * 0.3;
                }
                break;

            case MsgType.Diagnostics:
                ReceivedDiagnostics(data);
                break;

            case MsgType.TrustResult:
                var trusted = new ByteReader(data);
                var ok = trusted.U8() == 1;
                var message = trusted.String(64 * 1024);
                _ui(() => OnTrustResult?.Invoke(ok, message));
                break;

            case MsgType.Notice:
                var text = System.Text.Encoding.UTF8.GetString(data);
                _ui(() => OnNotice?.Invoke(text));
                break;

            case MsgType.FileResult:
                var fileResult = new ByteReader(data);
                var resultId = fileResult.U32();
                var fileOk = fileResult.Bool();
                var fileMessage = fileResult.String(64 * 1024);
                // A rejected send leaves the host without the body — end our side too.
                if (_uploads.Remove(resultId, out var rejected)) rejected.Cancel(false);
                Receiver.Cancel(resultId);
                Update(resultId, t => t with
                {
                    Phase = fileOk ? TransferPhase.Done : TransferPhase.Failed,
                    Message = fileMessage,
                });
                break;

            case MsgType.FileBegin:
            case MsgType.FileChunk:
            case MsgType.FileEnd:
            case MsgType.FileCancel:
                HandleIncomingFile(type, data);
                break;

            case MsgType.DirectoryListing:
                var listing = DirectoryListing.Decode(data);
                // Removing the entry means a reply arriving after the 15 s timeout finds nothing
                // and is dropped.
                if (_listings.Remove(listing.RequestID, out var reply))
                    _ui(() => reply(listing));
                break;
        }
    }

    void Deliver(VideoPacket packet)
    {
        _lastHeard = Timestamp.Now();
        // Whichever lane got here first wins — the other is then a duplicate and is dropped,
        // so a frame that arrives by both paths is counted and decoded once.
        if (_lastFrame is { } last && (int)(packet.FrameNumber - last) <= 0) return;
        _lastFrame = packet.FrameNumber;
        _framesThisSecond++;
        _lastWidth = packet.Width;
        _lastHeight = packet.Height;
        _lastCodec = packet.Codec;
        _test?.AddFrame(packet, packet.Data.Length, Timestamp.Now());
        OnVideo?.Invoke(packet);
    }

    public const double ConnectionTestSeconds = 20;

    /// <summary>Run a measured session for `seconds` over the current connection — video,
    /// latency probes, the lot — cross-checked against what the host measured for itself.</summary>
    public void RunConnectionTest(
        double seconds,
        Dictionary<string, string> viewer,
        Action<ConnectionTestRecorder.Summary> progress,
        Action<ConnectionTestRecorder> done)
    {
        _queue.Async(() =>
        {
            // Only one test runs at a time, and only on a live session.
            if (_test is not null || _channel is null || _finished) return;
            var recorder = new ConnectionTestRecorder(Timestamp.Now());
            recorder.Viewer = new Dictionary<string, string>(viewer);
            recorder.Viewer["path"] = _channel.PathDescription;
            _test = recorder;
            _testDone = done;

            _channel.Send(MsgType.DiagnosticsRequest, null);
            // A keyframe now, so the recorder is counting bytes rather than waiting for a
            // first packet.
            _channel.Send(MsgType.RequestKeyframe, null);

            var ticks = 0;
            // The first tick comes after 100 ms, then one every 250 ms. Progress goes out every
            // second tick. A 20 s test finishes on tick 80, because 80 × 0.25 = 20.
            _testTimer = _queue.Every(TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(250), () =>
            {
                if (_channel is null || _test is null) return;
                ticks++;
                _channel.Send(MsgType.Ping, ConnectionTestRecorder.ProbePing(Timestamp.Now()));
                if (ticks % 2 == 0 && _test?.Summarize() is { } summary)
                    _ui(() => progress(summary));                 // every half second
                if (ticks * 0.25 >= seconds) FinishTest(_channel);
            });
        });
    }

    /// <summary>End a measurement early, discarding what was collected.</summary>
    public void CancelConnectionTest()
    {
        _queue.Async(() =>
        {
            _testTimer?.Dispose();
            _testTimer = null;
            _test = null;
            _testDone = null;
        });
    }

    ConnectionTestRecorder? _test;
    IDisposable? _testTimer;
    Action<ConnectionTestRecorder>? _testDone;
    VideoCodec? _lastCodec;           // the codec the host actually sent, for the test report

    void FinishTest(SecureChannel channel)
    {
        _testTimer?.Dispose();
        _testTimer = null;
        if (_test is null) return;
        _test.Finished = Timestamp.Now();
        // ?? binds tighter than ?:, so a missing link reads as false and reports TCP.
        _test.Viewer["transport"] = _media?.Active ?? false ? "UDP" : "TCP";
        _test.Viewer["codec"] = _lastCodec switch
        {
            null => "none",
            VideoCodec.Hevc => "HEVC",
            _ => "H.264",
        };
        _test.Viewer["stream.size"] = $"{_lastWidth}x{_lastHeight}";
        _test.Viewer["dualPathInput"] = "no";
        // This second request makes the next snapshot the host's "after" sample.
        // ReceivedDiagnostics sorts snapshots by whether Finished is set, and delivers at once
        // when that sample arrives.
        channel.Send(MsgType.DiagnosticsRequest, null);
        // The host's closing sample can still be in flight when the viewer's own clock
        // stops; give it a moment before delivering without it.
        _queue.After(1.5, DeliverTest);
    }

    void DeliverTest()
    {
        var recorder = _test;
        var done = _testDone;
        // A test that has not finished is a newer one than the delayed delivery was for.
        if (recorder is null || done is null || recorder.Finished is null) return;
        _test = null;
        _testDone = null;
        _ui(() => done(recorder));
    }

    void ReceivedDiagnostics(byte[] data)
    {
        if (_test is null || ConnectionTestRecorder.ParseDiagnostics(data) is not { } snapshot) return;
        if (_test.Finished is null) _test.HostBefore = snapshot;
        else
        {
            _test.HostAfter = snapshot;
            DeliverTest();
        }
    }

    void StartMedia(MediaOffer offer)
    {
        // Over the private network the media lane is reached through a relay the bridge
        // opens for this host; the lane opens once the relay hands back its endpoint.
        if (Target is ConnectTarget.PrivateNetwork vpn)
        {
            var relay = new VpnMediaRelay(vpn.Bridge, vpn.Host, vpn.Port, _queue);
            _mediaRelay = relay;
            relay.Open(endpoint =>
            {
                // A relay that answers after the session ended, or with no endpoint, opens
                // nothing.
                if (!_finished && endpoint is not null) OpenMedia(offer, endpoint);
            });
            return;
        }

        // Only a plain TCP transport gives a peer address to aim UDP at. Any other transport gets
        // no lane, and the session stays on TCP media.
        if (_transport is not TcpTransport tcp || tcp.RemoteEndPoint is null) return;
        var address = tcp.RemoteEndPoint.Address;
        // The UDP endpoint takes the address the TCP connection reached and the port from the
        // offer. An IPv4-mapped form is unmapped to plain IPv4 first.
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        OpenMedia(offer, new System.Net.IPEndPoint(address, (int)offer.Port));
    }

    void OpenMedia(MediaOffer offer, System.Net.IPEndPoint endpoint)
    {
        var link = new ViewerMediaLink(offer, endpoint, _queue)
        {
            // Seed from the control channel; ongoing = the pong-fed _rtt.
            Rtt = _rtt > 0 ? _rtt : 0.03,
            RequestRecovery = _ltrRecovery,
        };
        link.OnReady = () => _channel?.Send(MsgType.MediaReady, new byte[] { 1 });
        link.OnFailed = () =>
        {
            // Only act if THIS link is still the active one — a late-failing old
            // link must never close a fresh one that replaced it. Its delivered
            // bytes still count toward the totals.
            if (!ReferenceEquals(_media, link)) return;
            _mediaBytes += link.BytesReceived;
            _media = null;
            _mediaRelay?.Close();
            _mediaRelay = null;
            // A lane that had come up: tell the host to stop using it, then ask for
            // media again after a pause.
            if (!link.Active) return;
            _channel?.Send(MsgType.MediaReady, new byte[] { 0 });
            // The counter is never reset, so the session makes at most five re-requests in total.
            if (++_mediaRetries > 5) return;            // don't thrash a bad path forever
            _queue.After(10, () =>
            {
                if (!_finished && _media is null)
                    _channel?.Send(MsgType.MediaRequest, new byte[] { 1 });
            });
        };
        link.OnVideo = Deliver;
        link.OnAudio = data =>
        {
            try { OnAudio?.Invoke(AudioPacket.Decode(data).Data); }
            catch (WireException) { }
        };
        _media = link;
        link.Start();
    }

    void CloseMedia()
    {
        _media?.Close();
        _media = null;
        _mediaRelay?.Close();
        _mediaRelay = null;
    }

    public void Send(InputEvent e) => _hoverInput.Offer(e);

    public void Update(StreamSettings s)
    {
        _queue.Async(() =>
        {
            _ltrRecovery = s.LtrRecovery;
            if (_media is not null) _media.RequestRecovery = _ltrRecovery;
            _channel?.Send(MsgType.StreamSettings, s.Encode());
        });
    }

    /// <summary>Ask the host for a keyframe right now — sent shortly after the viewer's
    /// window appears, so the first frame needn't wait out the encoder's own keyframe interval.</summary>
    public void RequestKeyframe()
    {
        _queue.Async(() => _channel?.Send(MsgType.RequestKeyframe, null));
    }

    public void SendClipboard(ClipboardContent c) => _queue.Async(() => _channel?.Send(MsgType.Clipboard, c.Encode()));

    // --- file transfers --------------------------------------------------

    /// <summary>Send a local file or folder to the remote computer.</summary>
    public uint SendFile(string path)
    {
        var id = NextFileID();
        // Trailing separators are trimmed so a folder path still yields its name: "C:\Docs\" gives
        // "Docs".
        var name = System.IO.Path.GetFileName(path.TrimEnd('\\', '/'));
        // This is queued before the background task starts, so the Preparing status exists before
        // the check below runs.
        _queue.Async(() => Update(id, new TransferStatus(id, name, false, 0, TransferPhase.Preparing, "")));
        // Packing a folder can take a while; keep the network loop responsive.
        System.Threading.Tasks.Task.Run(() =>
        {
            FileTransfer.Prepared? prepared = null;
            string? error = null;
            try { prepared = FileTransfer.Prepare(path, null); }
            catch (Exception ex) { error = ex.Message; }

            void Progress(double p) => _queue.Async(() =>
                Update(id, s => s with { Progress = p }));

            _queue.Async(() =>
            {
                // A missing status or one past Preparing means it was cancelled or the session
                // finished while packing.
                if (!_transfers.TryGetValue(id, out var status) || status.Phase != TransferPhase.Preparing)
                {
                    // Cancelled while we were packing — discard the temp archive.
                    if (prepared is not null && prepared.Temporary)
                        try { System.IO.Directory.Delete(System.IO.Path.GetDirectoryName(prepared.File)!, true); } catch { }
                    return;
                }
                try
                {
                    if (prepared is null) throw new System.IO.IOException(error ?? "Couldn't read the file.");
                    if (_channel is null) throw new System.IO.IOException("Not connected.");
                    var sender = new FileSender(id, prepared.File, prepared.Name, prepared.Temporary, _channel);
                    sender.OnProgress = Progress;
                    // A failure after FileResult already marked it Done keeps Done.
                    sender.OnFinish = ok => { if (!ok) { _uploads.Remove(id); Update(id, t => t.Phase == TransferPhase.Done ? t : t with { Phase = TransferPhase.Failed, Message = "The transfer of " + prepared.Name + " stopped." }); } };
                    _uploads[id] = sender;
                    Update(id, s => s with { Name = prepared.Name, Phase = TransferPhase.Running });
                    sender.Start();
                }
                catch (Exception ex) { Update(id, s => s with { Phase = TransferPhase.Failed, Message = ex.Message }); }
            });
        });
        return id;
    }

    /// <summary>Ask the remote computer for a file or folder from its computer.</summary>
    public uint RequestFile(string path, string name)
    {
        var id = NextFileID();
        _queue.Async(() =>
        {
            Update(id, new TransferStatus(id, name, true, 0, TransferPhase.Preparing, ""));
            _channel?.Send(MsgType.FileRequest, new ByteWriter(64).U32(id).String(path).ToArray());
        });
        return id;
    }

    public void CancelTransfer(uint id)
    {
        _queue.Async(() =>
        {
            // Preparing is every bit as cancellable as Running.
            if (!_transfers.TryGetValue(id, out var status)
                || status.Phase is not (TransferPhase.Running or TransferPhase.Preparing)) return;
            // Reported first, so the sender's own failure report below finds the transfer ended.
            Update(id, s => s with { Phase = TransferPhase.Failed, Message = "Cancelled " + s.Name + "." });
            // Our own upload is cancelled locally; a download must be stopped on the host.
            if (_uploads.Remove(id, out var sender)) sender.Cancel(true);
            else _channel?.Send(MsgType.FileCancel, new ByteWriter(64).U32(id).ToArray());
            Receiver.Cancel(id);
        });
    }

    public void ListDirectory(string path, Action<DirectoryListing> completion)
    {
        _queue.Async(() =>
        {
            // This id is used even when nothing is sent, so the reply still carries a unique id.
            var id = NextFileID();
            // Disconnected before this landed: answer at once rather than hang the dialog.
            if (_channel is null)
            {
                _ui(() => completion(new DirectoryListing(id, path, "Not connected.", Array.Empty<RemoteFileEntry>())));
                return;
            }
            _listings[id] = completion;
            _channel.Send(MsgType.ListDirectory, new ByteWriter(64).U32(id).String(path).ToArray());
            // 15 s bounds the wait for hosts that never answer a listing.
            _queue.After(15, () =>
            {
                if (_listings.Remove(id, out var r))
                    _ui(() => r(new DirectoryListing(id, path, "The remote computer didn't answer. Make sure it's running the latest Skylight.", Array.Empty<RemoteFileEntry>())));
            });
        });
    }

    /// <summary>
    /// Callers on any thread take ids here. Listings share the counter, so a listing id never
    /// matches a transfer id.
    /// </summary>
    uint NextFileID() { lock (_idLock) return ++_fileCounter; }

    void HandleIncomingFile(MsgType type, byte[] data)
    {
        var reader = new ByteReader(data);
        var id = reader.U32();
        switch (type)
        {
            case MsgType.FileBegin:
                // A FileBegin is accepted only for a download this viewer requested and that
                // hasn't started yet.
                if (!_transfers.TryGetValue(id, out var status) || !status.Incoming || status.Phase != TransferPhase.Preparing) break;
                var name = reader.String(64 * 1024);
                var size = reader.U64();
                if (Receiver.Begin(id, name, size) is { } incoming)
                    Update(id, s => s with { Name = incoming.Name, Phase = TransferPhase.Running });
                else
                {
                    // Couldn't create the file (antivirus, permissions, a full disk) — tell
                    // the host so its upload stops instead of arriving for nothing.
                    CancelRemote(id);
                    Update(id, s => s with { Phase = TransferPhase.Failed, Message = "Couldn't create " + name + " in your Downloads folder." });
                }
                break;

            case MsgType.FileChunk:
                switch (Receiver.Chunk(id, reader.Rest()))
                {
                    case FileReceiver.ChunkResult.Ok:
                        if (Receiver.Files.TryGetValue(id, out var receiving))
                        Update(id, s => s with { Progress = receiving.Progress }, quiet: true);
                        break;
                    case FileReceiver.ChunkResult.Failed:
                        CancelRemote(id);
                        Update(id, s => s with { Phase = TransferPhase.Failed, Message = "Couldn't save " + s.Name + " — this computer may be out of space." });
                        break;
                    case FileReceiver.ChunkResult.Unknown:
                        break;
                }
                break;

            case MsgType.FileEnd:
                // The name falls back from the receiver's record, to the status, to "The file".
                var fileName = Receiver.Files.TryGetValue(id, out var inProgress) ? inProgress.Name
                    : _transfers.TryGetValue(id, out var known) ? known.Name : "The file";
                if (Receiver.End(id) is { } done)
                    Update(id, s => s with { Progress = 1, SavedPath = done.Path, Phase = TransferPhase.Done, Message = "Saved " + done.Name + " to Downloads." });
                else if (_transfers.ContainsKey(id))
                    Update(id, s => s with { Phase = TransferPhase.Failed, Message = fileName + " arrived incomplete." });
                break;

            case MsgType.FileCancel:
                if (_uploads.Remove(id, out var sender)) sender.Cancel(false);
                Receiver.Cancel(id);
                // A cancel arriving after completion leaves Done in place.
                Update(id, s => s.Phase == TransferPhase.Done ? s : s with { Phase = TransferPhase.Failed, Message = "The remote computer stopped sending " + s.Name + "." });
                break;
        }
    }

    void CancelRemote(uint id) => _channel?.Send(MsgType.FileCancel, new ByteWriter(64).U32(id).ToArray());

    void Update(uint id, Func<TransferStatus, TransferStatus>? change = null, TransferStatus? create = null, bool quiet = false)
    {
        if (create is not null) _transfers[id] = create;
        if (!_transfers.TryGetValue(id, out var s)) return;
        if (change is not null) s = change(s);
        // Progress arrives once per received chunk, and every report crosses to the window's
        // thread — so a fast transfer would flood the UI dispatcher.
        // At most ten reports a second while it is moving; the final state always gets through.
        _transfers[id] = s;
        // A terminal state removes the entry, so later messages for that id are ignored and
        // reports for it stop.
        if (s.Phase is TransferPhase.Done or TransferPhase.Failed)
        {
            _transfers.Remove(id);
            _lastReported.Remove(id);
        }
        else if (quiet && _lastReported.TryGetValue(id, out var at) && (DateTime.UtcNow - at).TotalSeconds < 0.1)
        {
            return;
        }
        else _lastReported[id] = DateTime.UtcNow;
        var snapshot = s;
        _ui(() => OnTransfer?.Invoke(snapshot));
    }

    void Update(uint id, TransferStatus create) => Update(id, null, create, false);

    public void Disconnect()
    {
        _queue.Async(() =>
        {
            if (_finished) return;
            // Released before closing so no key or button stays held on the remote computer.
            _channel?.Send(MsgType.Input, InputEvent.ReleaseAll().Encode());
            if (_channel is not null) _channel.Close("The viewer disconnected.");
            else _transport?.Close();
            Finish(null);
        });
    }

    void Fail(string message)
    {
        // Finish is guarded by _finished, so repeated Fail calls from close callbacks are
        // harmless.
        _transport?.Close();
        Finish(message);
    }

    void Finish(string? message)
    {
        if (_finished) return;
        _finished = true;
        _statsTimer?.Dispose();
        _statsTimer = null;
        if (_networkChanged is not null)
        {
            try { System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= _networkChanged; }
            catch { }
            _networkChanged = null;
        }
        _ready?.Discard();
        _ready = null;
        _testTimer?.Dispose();
        _testTimer = null;
        _test = null;
        _testDone = null;
        CloseMedia();
        // With the channel gone, work still queued sends nothing.
        _channel = null;
        foreach (var sender in _uploads.Values) sender.Cancel(false);
        _uploads.Clear();
        _receiver?.CancelAll();
        // The loop runs over a copy because entries are removed inside it.
        foreach (var (id, transfer) in new List<KeyValuePair<uint, TransferStatus>>(_transfers))
        {
            _transfers.Remove(id);
            var status = transfer with { Phase = TransferPhase.Failed, Message = "The connection closed before " + transfer.Name + " finished." };
            _ui(() => OnTransfer?.Invoke(status));
        }
        // Open listing requests are answered now rather than left waiting for the timeout.
        foreach (var (id, reply) in new List<KeyValuePair<uint, Action<DirectoryListing>>>(_listings))
            _ui(() => reply(new DirectoryListing(id, "", "Disconnected.", Array.Empty<RemoteFileEntry>())));
        _listings.Clear();
        SetState(new Disconnected(message));
        // The queue is disposed a second later, not from inside its own work item.
        _queue.After(1, _queue.Dispose);
    }

    void SetState(State s) => _ui(() => OnState?.Invoke(s));
}
