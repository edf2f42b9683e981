using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Brarafen.Core;

/// <summary>
/// One viewing session on the host, end to end: capture → encode → packetize → send;
/// receive → decode → act. Owns its capture pipeline exclusively.
///
/// Backpressure: the encoder runs at most MaxEncoding frames ahead. Capture keeps only the
/// newest frame; the encoder is woken by the freshest unencoded frame when it finishes, and
/// any new frame replaces the pending one.
/// </summary>
public sealed class HostSession
{
    public Guid Id { get; } = Guid.NewGuid();
    public DateTime StartedAt { get; } = DateTime.Now;
    public string ClientName { get; }
    /// <summary>How the viewer reaches this host right now — the picker names it.</summary>
    public string PathDescription => _channel.PathDescription;
    /// <summary>Raised (on the queue) once when the session ends: the client's reason, or why we ended it.</summary>
    public Action<HostSession, string>? OnEnd;
    /// <summary>Set for sessions that need a license: until a license proof is verified,
    /// only License and Ping are handled, and an unverified session is refused after a
    /// few seconds.</summary>
    internal bool LicenseRequired;
    internal Action<LicenseProof, Action<bool>>? VerifyLicense;
    bool _awaitingLicense;

    /// <summary>Raised on the queue for a notable event (a file received, a device trusted, say).</summary>
    public Action<string>? OnEvent;
    /// <summary>Supplies the trusted-device store used when the viewer asks to be trusted.</summary>
    public Func<TrustedDeviceList>? TrustStoreProvider;

    /// <summary>The viewer is signed in as the same user as this host; passed on to
    /// device enrollment.</summary>
    public bool SignedInByTrust;

    readonly SecureChannel _channel;
    readonly SerialQueue _queue;
    readonly HostPolicy _policy;
    readonly IHostPlatform _platform;
    readonly MediaListener _mediaListener;
    HostMediaLink? _media;
    bool _mediaActive;
    readonly FileReceiver _receiver = new(FileTransfer.DownloadsFolder);
    readonly Dictionary<uint, FileSender> _senders = [];

    StreamSettings? _settings;
    bool _captureStarting;
    IVideoPipeline? _video;
    IAudioSource? _audio;
    IInputInjector? _injector;
    ICursorMonitor? _cursor;
    IClipboardSync? _clipboard;
    IDisposable? _wake;
    int _captureGeneration, _captureRetries;
    bool _audioUnavailable, _ended;
    IReadOnlyList<DisplayInfo> _displays = [];

    // Backpressure state — queue only.
    bool _needKeyframe = true, _latestIsNew;
    int _encoding;
    const int MaxEncoding = 2;
    uint _frameNumber;
    bool _refinementScheduled;
    int _encodedThisWindow;
    long _bytesThisWindow;
    ulong _captureStartedAt;
    bool _pathLimited;
    int _lastMeasuredCapacity;
    DateTime _lastKeyframeRequest = DateTime.MinValue;
    readonly Dictionary<uint, (ulong sentAt, int bytes)> _unacked = [];
    FrameRTTWindow _frameRTT = new();
    SettledFrameRefresh _settledRefresh = new();
    int _bitrate = 8_000_000;
    AdaptiveVideoBitrate _rateControl = new();
    readonly BurstPacing _burstPacing = new();
    QueueDelayGuard _delayGuard = new();
    readonly Queue<long> _recentWindowBytes = new();
    IDisposable? _adaptTimer;
    uint _audioSequence;
    int _preparing;
    public const int MaxOutgoingTransfers = 2;

    DateTime _lastHeard = DateTime.UtcNow, _lastNudge = DateTime.MinValue;

    internal HostSession(SecureChannel channel, string clientName, HostPolicy policy,
        IHostPlatform platform, MediaListener media)
    {
        _channel = channel; _queue = channel.Queue; ClientName = clientName;
        _policy = policy; _platform = platform; _mediaListener = media;
    }

    internal void Start()
    {
        _channel.OnMessage = Handle;
        _channel.OnClose = reason => Finish(reason ?? "The viewer disconnected.");
        if (!LicenseRequired) { BeginStreaming(); return; }
        // A license that never arrives doesn't keep the session open.
        _awaitingLicense = true;
        // 5 s to deliver a verified proof.
        _queue.After(5, () => { if (_awaitingLicense) RefuseUnlicensed(); });
    }

    /// <summary>The exact key of the device the viewer just enrolled as trusted.</summary>
    public string? DeviceKeyHex { get; set; }

    void CheckLicense(byte[] data)
    {
        // A proof arriving after the decision, or after a refusal, is ignored.
        if (!_awaitingLicense) return;
        LicenseProof proof;
        try { proof = LicenseProof.Decode(data); }
        catch { RefuseUnlicensed(); return; }
        if (VerifyLicense == null) { RefuseUnlicensed(); return; }
        // Async: the verifier decides whether the proof is valid; the answer comes back on the queue.
        VerifyLicense(proof, ok => _queue.Async(() =>
        {
            // Only the first answer counts, and none after the session has ended.
            if (!_awaitingLicense || _ended) return;
            if (ok) { _awaitingLicense = false; BeginStreaming(); }
            else RefuseUnlicensed();
        }));
    }

    void RefuseUnlicensed()
    {
        // Cleared first so the 5 s timer can't refuse a second time.
        _awaitingLicense = false;
        OnEvent?.Invoke("Refused " + ClientName + ": connecting from outside the local network needs a purchase.");
        Finish("Remote access needs a Skylight purchase on this Mac or the viewing device, or an active trial. Open Settings › License to unlock it, or connect on the same network for free.", tellViewer: true);
    }

    /// <summary>Everything that requires an admitted viewer: display, cursor, clipboard,
    /// capture, keep-awake — which is why it can't start before the license check has
    /// passed.</summary>
    void BeginStreaming()
    {
        _wake = _platform.KeepDisplayAwake();
        OfferMedia();

        try { _displays = _platform.Displays(); }
        catch { _displays = []; }
        // The first display counts as the main one. Without any display, the session can't stream.
        var main = _displays.FirstOrDefault();
        if (main == null)
        {
            Finish("The remote computer has no screen to share right now.", tellViewer: true);
            return;
        }

        _cursor = _platform.CreateCursorMonitor(main.Id);
        _cursor.OnShape = s => _queue.Async(() =>
        {
            if (!_ended) _channel.Send(MsgType.CursorShape, s.Encode());
        });
        _cursor.OnPosition = p => _queue.Async(() =>
        {
            if (!_ended) _channel.Send(MsgType.CursorPosition, p.Encode());
        });

        if (_policy.Clipboard)
        {
            _clipboard = _platform.CreateClipboard();
            _clipboard.OnLocalChange = c => _queue.Async(() =>
            {
                if (!_ended) _channel.Send(MsgType.Clipboard, c.Encode());
            });
            _clipboard.Start();
        }

        if (_policy.Control && _platform.InputProblem is { } inputProblem)
            _channel.Send(MsgType.Notice, Encoding.UTF8.GetBytes(inputProblem));

        var info = new SessionInfo(_displays, main.Id, _policy.Audio, _policy.Clipboard,
            _policy.Files, _policy.Control, _platform.OSDescription);
        _channel.Send(MsgType.SessionInfo, info.Encode());

        // The viewer may not have asked yet; reuse its last settings for this path, but
        // only when they still name a display this host offers.
        if (_settings == null)
        {
            // By the same path name the picker remembers: "Local network" and "The internet"
            // are different links.
            var last = ReturningSettings.Last(ClientName, _channel.PathDescription);
            // Remembered settings naming a display that is gone are ignored.
            if (last != null && _displays.Any(d => d.Id == last.DisplayID))
                Apply(last);
        }
        // If the viewer sends no settings within 3 s, Balanced defaults on the main display are
        // used.
        _queue.After(3, () =>
        {
            if (_settings == null && !_ended)
                Apply(new StreamSettings(main.Id, StreamQuality.Balanced, true, 0, 0, false));
        });

        // 250 ms: settle what the last acks and feedback say, then grant the next window.
        _adaptTimer = _queue.Every(TimeSpan.FromSeconds(0.25), TimeSpan.FromSeconds(0.25), Adapt);
    }

    /// <summary>Idempotent; the shell calls this from the main thread on every end path.</summary>
    public void End(string reason = "The remote computer ended the session.") => _queue.Async(() => Finish(reason, tellViewer: true));

    /// <summary>
    /// Ends the session only when nothing has been heard from the viewer for longer than
    /// the given number of seconds.
    /// </summary>
    public void EndIfQuiet(double longerThanSeconds)
    {
        _queue.Async(() =>
        {
            // Activity exactly at the threshold still keeps the session.
            if (_ended || (DateTime.UtcNow - _lastHeard).TotalSeconds <= longerThanSeconds) return;
            Finish("The viewer reconnected.", tellViewer: true);
        });
    }

    void Finish(string reason, bool tellViewer = false)
    {
        if (_ended) return;
        _ended = true;
        // Remember how the path actually performed, but only after the link has survived
        // a real interval.
        if (_pathLimited && _captureStartedAt != 0
            && Timestamp.Now() - _captureStartedAt > 5_000_000)
            ReturningBudget.Remember(ClientName, _channel.PathDescription, Math.Max(_bitrate, _lastMeasuredCapacity));
        _adaptTimer?.Dispose();
        StopCapture();
        _cursor?.Dispose();
        _clipboard?.Dispose();
        _injector?.ReleaseAll();
        _wake?.Dispose();
        _wake = null;
        _receiver.CancelAll();
        // Senders are cancelled quietly, since the channel is closing anyway.
        foreach (var sender in _senders.Values) sender.Cancel(notifyPeer: false);
        _senders.Clear();
        _media?.Close();
        _media = null;
        _mediaActive = false;
        // When the viewer closed the channel, it isn't closed again from here.
        if (tellViewer) _channel.Close(reason);
        OnEnd?.Invoke(this, reason);
    }

    void StopCapture()
    {
        var v = _video;
        var a = _audio;
        _video = null;
        _audio = null;
        if (v != null)
        {
            // Callbacks are detached and the fields cleared before the background dispose, so a
            // late frame, packet or stop from the old pipeline can't reach this session.
            v.OnNewFrame = null; v.OnOutput = null; v.OnDropped = null; v.OnStop = null;
        }
        if (a != null) a.OnPacket = null;
        // Stopping capture can block; dispose off the queue.
        if (v != null || a != null)
            System.Threading.Tasks.Task.Run(() =>
            {
                try { v?.Dispose(); } catch { }
                try { a?.Dispose(); } catch { }
            });
    }

    void Handle(MsgType type, byte[] data)
    {
        if (_ended) return;
        // Any message counts as proof of life, including ones that fail to decode or arrive before
        // the license.
        _lastHeard = DateTime.UtcNow;
        // An undecodable message is dropped, never the process.
        try { HandleCore(type, data); }
        catch (WireException) { }
    }

    void HandleCore(MsgType type, byte[] data)
    {
        if (_awaitingLicense)
        {
            // These are the only messages a pre-license peer may send.
            if (type == MsgType.License) { CheckLicense(data); return; }
            if (type == MsgType.Ping) _channel.Send(MsgType.Pong, data);
            return;
        }
        switch (type)
        {
            case MsgType.StreamSettings:
                var requested = StreamSettings.Decode(data);
                ReturningSettings.Remember(ClientName, _channel.PathDescription, requested);
                Apply(requested);
                break;
            case MsgType.VideoAck:
                Acked(new ByteReader(data).U32());
                break;
            case MsgType.RequestKeyframe:
                KeyframeRequested();
                break;
            case MsgType.MediaRequest:
                OfferMedia();
                break;
            case MsgType.MediaReady:
                // Only a first byte of 1 enables the link; an empty payload or any other value
                // stops it.
                if (data.Length > 0 && data[0] == 1) UseMedia(); else StopMedia();
                break;
            case MsgType.Ping:
                _channel.Send(MsgType.Pong, data);
                break;
            case MsgType.Input:
                if (!_policy.Control) return;
                var input = InputEvent.Decode(data);
                // One activation per input burst, inside the rate limit so continuous
                // motion costs nothing after the first event.
                if ((DateTime.UtcNow - _lastNudge).TotalSeconds > 5)
                {
                    _lastNudge = DateTime.UtcNow;
                    _platform.Nudge();
                }
                _injector?.Handle(input);
                break;
            case MsgType.Clipboard:
                if (_policy.Clipboard) _clipboard?.Apply(ClipboardContent.Decode(data));
                break;
            case MsgType.FileBegin:
            case MsgType.FileChunk:
            case MsgType.FileEnd:
            case MsgType.FileCancel:
                HandleFile(type, data);
                break;
            case MsgType.ListDirectory:
                ListDirectory(data);
                break;
            case MsgType.FileRequest:
                SendRequestedFile(data);
                break;
            case MsgType.TrustDevice:
                EnrollDevice(data);
                break;
        }
    }

    void Apply(StreamSettings s)
    {
        var previous = _settings;
        _settings = s;
        // A display that is no longer offered falls back to the first one, or 0 when there is
        // none.
        uint displayID = _displays.Any(d => d.Id == s.DisplayID) ? s.DisplayID : (_displays.FirstOrDefault()?.Id ?? 0);

        if (_injector == null)
        {
            _injector = _platform.CreateInjector(displayID);
            _injector.OnInputBlocked = code => _queue.Async(() =>
            {
                if (_ended) return;
                _channel.Send(MsgType.Notice,
                    Encoding.UTF8.GetBytes(
                        $"Windows blocked remote input (error {code}). If the window you're trying to control runs as administrator, start Skylight as administrator on this PC."));
            });
            _injector.OnInputNotice = text => _queue.Async(() =>
            {
                if (!_ended && text.Length > 0) _channel.Send(MsgType.Notice, Encoding.UTF8.GetBytes(text));
            });
        }
        _injector.DisplayID = displayID;
        // The first Apply starts the cursor monitor; later ones only resend the current shape and
        // position.
        if (_cursor is { } cursor) { cursor.DisplayID = displayID; if (previous == null) cursor.Start(); else cursor.Resend(); }

        // A display change needs a new pipeline. Quality changes restart it too, because they
        // change the encoder's startup settings — but never bitrate changes, which go
        // through SetBitrate.
        bool differs = previous == null || previous.DisplayID != s.DisplayID
            || previous.Quality != s.Quality || previous.Audio != s.Audio
            || previous.ViewerWidth != s.ViewerWidth || previous.ViewerHeight != s.ViewerHeight
            || previous.Hevc != s.Hevc || previous.MaxFrameRate != s.MaxFrameRate;
        // This also restarts when no pipeline exists and none is starting, for example after a
        // failed start.
        if (differs || (_video == null && !_captureStarting)) RestartCapture(displayID, s);
    }

    void RestartCapture(uint displayID, StreamSettings s)
    {
        StopCapture();
        // Acks and encode slots of the old pipeline can't complete, so they are reset with it.
        _unacked.Clear();
        _encoding = 0;
        // Latest-or-nothing, exactly like capture: the replacement present decides.
        _latestIsNew = false;
        // Every callback of this pipeline captures this generation. Events from an older pipeline
        // or an older start attempt compare unequal and are ignored.
        int generation = ++_captureGeneration;
        _captureStarting = true;
        // Any path other than "Local network" starts at no more than 4,000,000 bit/s, whatever the
        // quality asks for.
        int startBitrate = _channel.PathDescription == "Local network" ? StreamQualities.StartBitrate(s.Quality) : Math.Min(StreamQualities.StartBitrate(s.Quality), 4_000_000);
        ulong capabilityStart = Timestamp.Now();
        // Only the first start of the session reads the remembered budget. A remembered rate below
        // the start rate marks the path as limited from the outset.
        if (_captureStartedAt == 0)
        {
            _bitrate = ReturningBudget.Start(ClientName, _channel.PathDescription, startBitrate);
            if (_bitrate < startBitrate) _pathLimited = true;
        }
        else if (_pathLimited)
            _bitrate = Math.Min(startBitrate, Math.Max(300_000, _bitrate));
        else _bitrate = startBitrate;
        // This is reset on every restart, so the 5 s early-boost window and the 5 s survival test
        // in Finish count from the latest pipeline.
        _captureStartedAt = capabilityStart;
        _rateControl = new AdaptiveVideoBitrate();
        _burstPacing.Reset();
        _delayGuard = new QueueDelayGuard();
        _recentWindowBytes.Clear();
        _encodedThisWindow = 0;
        _bytesThisWindow = 0;
        _media?.ResetWireBudget(); _frameRTT = new FrameRTTWindow();
        _settledRefresh = new SettledFrameRefresh();
        _refinementScheduled = false;

        // Audio starts at a rate derived from the current video budget.
        if (s.Audio && _policy.Audio && !_audioUnavailable)
        {
            try
            {
                var audio = _platform.CreateAudio();
                if (audio != null)
                {
                    audio.SetBitrate(MediaSendBudget.AudioBitrate(_bitrate));
                    audio.OnPacket = packet => _queue.Async(() =>
                    {
                        if (_ended || generation != _captureGeneration) return;
                        _audioSequence++;
                        var datagram = new AudioPacket(_audioSequence, packet).Encode();
                        // Audio falls back to the secure channel when the media link is inactive
                        // or refuses the datagram.
                        if (!_mediaActive || !(_media?.SendAudio(datagram) ?? false))
                            _channel.Send(MsgType.AudioPacket, datagram);
                    });
                    _audio = audio;
                    audio.Start();
                }
            }
            catch (Exception e) { Log.Error("Audio capture: " + e.Message); _audioUnavailable = true; }
        }

        var request = new VideoRequest(displayID, s.Quality, s.FrameRate(_channel.PathDescription),
                                       s.ViewerWidth, s.ViewerHeight, s.Hevc && s.FrameRate(_channel.PathDescription) <= 60, VideoBitrate);

        _platform.StartVideo(request).ContinueWith(task => _queue.Async(() =>
        {
            IVideoPipeline video;
            if (task.IsFaulted || task.IsCanceled)
            {
                // A failure from a superseded start must not clear _captureStarting for the newer
                // one.
                if (generation != _captureGeneration || _ended) return;   // superseded by a newer start
                _captureStarting = false;
                var why = task.Exception?.InnerException?.Message ?? "unknown error";
                RetryCapture("The remote computer couldn't start screen capture: " + why);
                return;
            }
            video = task.Result;
            // A pipeline that finishes starting after a newer start or after the end is never
            // used. It is disposed off the queue because stopping capture can block.
            if (generation != _captureGeneration || _ended) { Task.Run(video.Dispose); return; }
            _captureStarting = false;
            _captureRetries = 0;

            // Only a successful Offer posts a queue hop. TryTake on the queue consumes the pending
            // mark, so a burst of presents leads to at most one Pump per mark rather than a
            // backlog of hops.
            var captureMailbox = new LatestFrameMailbox<bool>();
            video.OnNewFrame = () =>
            {
                if (!captureMailbox.Offer(true)) return;
                // Capture presents at the content's pace. Latest-or-nothing: mark the
                // frame as the one to encode, replacing pending content. Never an
                // unbounded backlog.
                _queue.Async(() =>
                {
                    if (!captureMailbox.TryTake(out _) || _ended || generation != _captureGeneration) return;
                    _latestIsNew = true;
                    _settledRefresh.Changed(Timestamp.Now());
                    ScheduleRefinement(generation);
                    Pump();
                });
            };
            video.OnOutput = output => _queue.Async(() => SendEncoded(output, generation));
            video.OnDropped = () => _queue.Async(() => EncoderSkipped(generation));
            video.OnStop = why => _queue.Async(() =>
            {
                if (generation == _captureGeneration) RetryCapture("Screen sharing stopped: " + why);
            });
            _video = video;
            // A rate decision made while this pipeline was starting must reach the encoder.
            video.SetBitrate(VideoBitrate);
            // A new pipeline always begins with a keyframe, and it is encoded at once without
            // waiting for a present.
            _needKeyframe = true;
            _latestIsNew = true;
            Pump();
        }));
    }

    void RetryCapture(string reason)
    {
        if (_ended) return;
        Log.Error(reason);
        // Up to 30 attempts: long enough to ride out permission prompts and display
        // changes, short enough not to leave a viewer spinning forever when every
        // attempt fails.
        if (++_captureRetries > 30) { Finish(reason, tellViewer: true); return; }
        _platform.Nudge();
        int generation = _captureGeneration;
        // The first two retries wait 0.3 s; later ones wait 2 s.
        _queue.After(_captureRetries <= 2 ? 0.3 : 2, () =>
        {
            if (_ended || generation != _captureGeneration || _settings == null) return;
            // Prefers the display Apply resolved, which falls back to the first display when the
            // requested one is gone.
            RestartCapture(_injector?.DisplayID ?? _settings.DisplayID, _settings);
        });
    }

    // MARK: - Backpressure (queue only)

    void KeyframeRequested()
    {
        // Requests within 0.25 s of the last one are ignored.
        if ((DateTime.UtcNow - _lastKeyframeRequest).TotalSeconds <= 0.25) return;
        _lastKeyframeRequest = DateTime.UtcNow;
        _needKeyframe = true;
        _latestIsNew = true;            // capture may present nothing after a stall
        Pump();
    }

    // MARK: - Media link (queue only)

    void OfferMedia()
    {
        if (_media != null) return;
        if (_mediaListener?.ReadyPort is not { } port) return;
        var link = new HostMediaLink(_mediaListener, port, _queue);
        link.OnFeedback = MediaFeedbackReceived;
        link.OnCapacity = CapacityMeasured;
        _media = link;
        _channel.Send(MsgType.MediaOffer, link.Offer.Encode());
    }

    void UseMedia()
    {
        if (_media == null || _mediaActive) return;
        _mediaActive = true;
        // The acks still pending belong to the other link, so they are dropped. The viewer gets a
        // keyframe on the new path.
        _media.PacingRate = PacingRate;
        _media.Budget = _bitrate;
        // Switching to the media link changes the encoder's budget.
        _video?.SetBitrate(VideoBitrate);
        _unacked.Clear();
        _needKeyframe = true;
        _latestIsNew = true;
        Pump();
    }

    void StopMedia()
    {
        if (!_mediaActive) return;
        _mediaActive = false;
        _media?.Close();
        _media = null;
        _video?.SetBitrate(VideoBitrate);
        _unacked.Clear();
        _needKeyframe = true;
        _latestIsNew = true;
        Pump();
    }

    void MediaFeedbackReceived(MediaFeedback f)
    {
        _lastHeard = DateTime.UtcNow;
        if (f.BurstKbps is { } burst)
        {
            var rate = burst * 1000.0;   // kbit/s → bit/s
            if (_media is { } link)
            {
                // Immediate hard cut only when the observed burst clearly sits below both
                // the pacing rate and the current rate.
                if (rate < link.PacingRate * 8 * 0.85 && rate < _bitrate * 0.85)
                    CapacityMeasured(Math.Max(_bitrate / 2, (int)(rate * 0.85)));
                else if (Timestamp.Now() - _captureStartedAt < 5_000_000 && rate >= _bitrate * 2
                    && _settings?.Quality is { } quality && !QueueGrowing)
                {
                    // Early in the stream, a receiver burst well above the current rate
                    // shows the initial provisional rate was too conservative; raise it
                    // while the queue isn't growing.
                    int boosted = Math.Min(Math.Min(BitrateCeiling(quality), _bitrate * 2), (int)Math.Min(int.MaxValue, rate * 0.5));
                    if (boosted > _bitrate) {
                        _bitrate = boosted; link.Budget = _bitrate; _video?.SetBitrate(VideoBitrate);
                        _audio?.SetBitrate(MediaSendBudget.AudioBitrate(_bitrate));
                    }
                }
                _burstPacing.Observe(rate, link.PacingRate, _bitrate);
                link.PacingRate = PacingRate; link.Budget = _bitrate;
            }
        }
        foreach (var n in f.Acks) Acked(n);
        if (f.Keyframe) KeyframeRequested();
    }

    /// <summary>
    /// A measured path capacity lands only when it is below the current rate; it then
    /// becomes the new rate for the pacer, the encoder and audio.
    /// </summary>
    void CapacityMeasured(int cap)
    {
        _lastMeasuredCapacity = cap;
        // A measurement never raises the rate; it is still recorded for the budget remembered at
        // the end.
        if (cap >= _bitrate) return;
        _bitrate = cap; _pathLimited = true; _rateControl.MeasuredCut(cap);
        if (_media is { } link) { link.PacingRate = PacingRate; link.Budget = _bitrate; }
        _video?.SetBitrate(VideoBitrate);
        _audio?.SetBitrate(MediaSendBudget.AudioBitrate(_bitrate));
    }

    /// <summary>Low Bandwidth, or a pipeline without a known size, uses the quality's own
    /// ceiling; otherwise the ceiling follows the pixel rate.</summary>
    int BitrateCeiling(StreamQuality quality)
    {
        int QualityCeiling = StreamQualities.MaxBitrate(quality);
        // A pipeline reporting no width uses the quality's own ceiling, so the pixel-rate formula
        // never sees zero.
        IVideoPipeline? v = _video; if (quality == StreamQuality.LowBandwidth || v is null || v.PixelWidth <= 0) return QualityCeiling;
        double pixelRate = (double)v.PixelWidth * v.PixelHeight * v.FramesPerSecond;
        return HostRateLimits.Ceiling(quality, pixelRate);
    }

    // Whether the queueing delay clearly exceeds the round trip.
    bool QueueGrowing => _frameRTT.Estimate(Timestamp.Now()) is { } qe && qe.Average > qe.Floor * 1.5 + 0.03;
    double PacingRate => _burstPacing.Rate(_bitrate);

    /// <summary>The encoder's bit rate: the current budget less the media link's parity,
    /// audio and wire overheads.</summary>
    int VideoBitrate
    {
        get
        {
            // Parity, frame-rate overhead and wire overhead are deducted only while the media link
            // carries video.
            return MediaSendBudget.VideoBitrate(_bitrate, _mediaActive ? (_media?.ParityRatio ?? 0) : 0,
                _audio != null, 1, _mediaActive ? TargetFPS : 0,
                _mediaActive ? _media?.WireOverheadBitrate : null);
        }
    }
    /// <summary>
    /// Fallback order: the live pipeline's rate, then the requested rate for this path, then 60.
    /// </summary>
    int TargetFPS => _video?.FramesPerSecond ?? _settings?.FrameRate(_channel.PathDescription) ?? 60;
    int MaxInFlight => _frameRTT.InFlightLimit(TargetFPS, Timestamp.Now());

    /// <summary>The encoder dropped a frame: free its slot, and if nothing else arrives
    /// shortly, ask for the latest frame again.</summary>
    void EncoderSkipped(int generation)
    {
        if (generation != _captureGeneration || _ended) return;
        // Never below zero, even when a drop is reported after the counter was reset.
        _encoding = Math.Max(0, _encoding - 1);
        Pump();
        uint delivered = _frameNumber;
        _queue.After(0.1, () =>
        {
            // This re-arms only if nothing was delivered, nothing is encoding and no present has
            // arrived in the 100 ms since the skip.
            if (_ended || generation != _captureGeneration || _frameNumber != delivered || _encoding != 0 || _latestIsNew) return;
            _latestIsNew = true;
            Pump();
        });
    }

    /// <summary>Whether both delivery and viewer-decoder queues admit another frame.</summary>
    bool VideoFlowAvailable => _unacked.Count < MaxInFlight
        && _channel.PendingBytes <= MediaSendBudget.QueueLimit(_bitrate)
        && (!_mediaActive || (_media?.QueuedBytes ?? 0) <= MediaSendBudget.QueueLimit(_bitrate));

    void Pump()
    {
        // Flow-limited, not throughput-limited: up to MaxEncoding frames in flight so the
        // encoder is never idle waiting for acks. Latest-or-nothing at capture still
        // caps the backlog.
        if (_ended || _encoding >= MaxEncoding || !_latestIsNew || _video == null) return;
        // A slow receiver stops acknowledging; don't queue another frame behind it. The
        // pending present is encoded once flow is available again.
        if (!VideoFlowAvailable) return;
        // The present is consumed and the keyframe flag cleared before the encode call, so a
        // nested Pump can't encode the same present twice.
        _latestIsNew = false;
        _encoding++;
        bool wantKeyframe = _needKeyframe;
        _needKeyframe = false;
        _video.EncodeLatest(forceKeyframe: wantKeyframe);
    }

    /// <summary>Refinement of the last settled picture: while a refresh is pending, check
    /// every 50 ms and, once the encoder is idle and flow allows, encode the latest frame
    /// once more. Any later motion supersedes it.</summary>
    void ScheduleRefinement(int generation)
    {
        // This reschedules itself every 50 ms only while a refresh is pending. A pass that finds
        // nothing pending stops the loop.
        if (_refinementScheduled || !_settledRefresh.Pending) return;
        _refinementScheduled = true;
        _queue.After(0.05, () =>
        {
            if (_ended || generation != _captureGeneration) return;
            _refinementScheduled = false;
            if (_encoding == 0 && !_latestIsNew && VideoFlowAvailable
                && _settledRefresh.Take(Timestamp.Now()))
            {
                _latestIsNew = true;
                Pump();
            }
            ScheduleRefinement(generation);
        });
    }

    void SendEncoded(EncodedFrame? output, int generation)
    {
        if (generation != _captureGeneration || _ended) return;
        _encoding = Math.Max(0, _encoding - 1);
        // No output means the stream can't be continued from the last reference, so the next
        // encode is forced to be a keyframe.
        if (output == null) { _needKeyframe = true; _latestIsNew = true; Pump(); return; }
        _frameNumber++;
        var payload = new VideoPacket
        {
            FrameNumber = _frameNumber, IsKeyframe = output.IsKeyframe,
            Timestamp = Timestamp.Now(), Width = (ushort)output.Width, Height = (ushort)output.Height,
            ParameterSets = output.ParameterSets, Data = output.Data, Codec = output.Codec,
        }.Encode();
        _unacked[_frameNumber] = (Timestamp.Now(), payload.Length);
        _encodedThisWindow++;
        _bytesThisWindow += payload.Length;
        if (_mediaActive && _media is { } m)
        {
            m.SendFrame(_frameNumber, output.IsKeyframe, payload);
        }
        else _channel.Send(MsgType.VideoFrame, payload);
        Pump();
    }

    void Acked(uint n)
    {
        if (!_unacked.Remove(n, out var p)) return;
        // Acks are cumulative: every frame older than n is dropped too. The wrap-safe test (int)(n
        // - k) > 0 keeps this right across the uint rollover; for n = 2 and k = 0xFFFFFFFF, n - k
        // is 3, so k counts as older and is removed.
        foreach (var k in _unacked.Keys.ToList()) if ((int)(n - k) > 0) _unacked.Remove(k);
        ulong now = Timestamp.Now();
        double sample = (now - p.sentAt) / 1e6;
        _frameRTT.Receive(sample, now);
        Pump();
    }

    void Adapt()
    {
        if (_ended) return;
        // 25 s without any message or media feedback ends the session.
        if ((DateTime.UtcNow - _lastHeard).TotalSeconds > 25) { Finish("The viewer stopped responding.", tellViewer: true); return; }
        ulong now = Timestamp.Now();
        // Recover a lost ack (stale for 4 s) so one dropped datagram can't wedge the stream.
        if (_unacked.Count > 0 && now - _unacked.Values.Min(v => v.sentAt) > 4_000_000)
        {
            _unacked.Clear();
            _needKeyframe = true;
            _latestIsNew = true;
            Pump();
        }
        // Nothing heard on the media link while it is live: fall back to the secure
        // channel rather than black-screening behind a broken path.
        if (_mediaActive && _media is { } m && (DateTime.UtcNow - m.LastHeard).TotalSeconds > 3)
            StopMedia();
        if (_settings?.Quality is not { } quality) return;
        if (_video == null) return;

        // Rate control from the round trip, queueing delay, loss and pending bytes of the
        // last window.
        var estimate = _frameRTT.Estimate(now);
        // Loss is only measured on the media link; on the secure channel it counts as 0.
        double lossRate = _mediaActive ? _media?.LossRate ?? 0 : 0;
        int rateBefore = _bitrate;
        _bitrate = _rateControl.Next(_bitrate, BitrateCeiling(quality), _encodedThisWindow,
                                    estimate.Floor, estimate.Average, lossRate,
                                    _channel.PendingBytes, windowSeconds: 0.25,
                                    wireBytes: _bytesThisWindow);
        // Any cut marks the path as limited. That changes how restarts pick their rate and lets
        // Finish remember the budget.
        if (_bitrate < rateBefore) _pathLimited = true;
        // The queue-delay guard looks at the wire rate over the last two seconds.
        _recentWindowBytes.Enqueue(_bytesThisWindow);
        // 8 windows of 0.25 s each make a 2 s horizon.
        if (_recentWindowBytes.Count > 8) _recentWindowBytes.Dequeue();   // 2 s horizon only
        // Mean wire rate in bit/s over the kept windows. For example, 8 windows totalling
        // 1,000,000 bytes give 8,000,000 bits / 2 s = 4,000,000 bit/s.
        double windowed = _recentWindowBytes.Sum() * 8 / (_recentWindowBytes.Count * 0.25);
        if (_delayGuard.Next(_bitrate, estimate.Floor, _frameRTT.Standing(now),
                             (_mediaActive ? _media?.RecentDeliveredRate : null),
                             _encodedThisWindow > 0, elapsed: 0.25, sent: windowed) is int standing)
        {
            // Only a decrease is applied, never below EvidenceFloor, and the adaptive
            // state adopts this exact value.
            int attempt = Math.Max(standing, EvidenceFloor);
            if (attempt < _bitrate) { _bitrate = attempt; _pathLimited = true; _rateControl.MeasuredCut(attempt); }
        }
        if (_media is { } media) {
            double pathRTT = estimate.Average ?? estimate.Floor;
            media.PathRTT = pathRTT; media.PacingRate = PacingRate; media.Budget = _bitrate;
            // Parity follows the observed loss, within a floor set by the path delay and a 50% cap.
            media.ParityRatio = Math.Min(0.50, Math.Max(HostRateLimits.ParityFloor(pathRTT), lossRate * 4));
        }
        _video.SetBitrate(VideoBitrate);
        _audio?.SetBitrate(MediaSendBudget.AudioBitrate(_bitrate));
        _encodedThisWindow = 0; _bytesThisWindow = 0;
    }

    // The lowest rate the queue-delay guard may cut to: higher on the local network,
    // and a low fixed floor under loss.
    int EvidenceFloor
    {
        get
        {
            double loss = _mediaActive ? _media?.LossRate ?? 0 : 0;
            // At 2% loss or more, the floor drops to 128,000 bit/s whatever the path.
            if (loss >= 0.02)
                return 128_000;
            return _channel.PathDescription == "Local network" ? 3_000_000 : 500_000;
        }
    }

    // MARK: - Files

    readonly HashSet<uint> _cancelledRequests = [];

    /// <summary>
    /// The viewer's request to copy a file or folder from this computer: prepared off
    /// the queue, then sent by a FileSender. At most MaxOutgoingTransfers run at once.
    /// </summary>
    void SendRequestedFile(byte[] data)
    {
        var reader = new ByteReader(data);
        uint id = reader.U32();
        string path = _platform.NormalizePath(reader.String(65536));
        if (!_policy.Files) { SendFileResult(id, false, "File transfer is turned off on the remote computer."); return; }
        // Requests still being prepared hold a slot, so a burst can't start more than
        // MaxOutgoingTransfers senders.
        if (_senders.Count + _preparing >= MaxOutgoingTransfers)
        {
            SendFileResult(id, false, $"Only {MaxOutgoingTransfers} files or folders can be copied from this PC at once. Try again when one has finished.");
            return;
        }
        _preparing++;
        Task.Run(() =>
        {
            FileTransfer.Prepared? prepared = null;
            string? error = null;
            if (ProtectedPaths.IsProtected(path)) error = "That file or folder is protected and can't be shared.";
            else
            {
                try { prepared = FileTransfer.Prepare(path); }
                catch (Exception e) { error = e.Message; }
            }
            _queue.Async(() =>
            {
                _preparing--;
                // A FileCancel that arrived while this was being prepared left the id in
                // _cancelledRequests. Remove both reads and clears it.
                bool cancelled = _cancelledRequests.Remove(id);
                if (prepared != null)
                {
                    if (_ended || cancelled)
                    {
                        // A temporary preparation is removed with its whole containing folder.
                        if (prepared.Temporary) try { Directory.Delete(Path.GetDirectoryName(prepared.File)!, true); } catch { }
                        return;
                    }
                    try
                    {
                        var sender = new FileSender(id, prepared.File, prepared.Name, prepared.Temporary, _channel);
                        // Release this sender's slot the moment its own stream resolves.
                        sender.OnFinish = ok =>
                        {
                            _senders.Remove(id);
                            if (ok) OnEvent?.Invoke(ClientName + " copied " + Path.GetFileName(path) + " from this computer.");
                        };
                        _senders[id] = sender;
                        sender.Start();
                    }
                    catch { SendFileResult(id, false, "Couldn't read “" + Path.GetFileName(path) + "” on the remote computer."); }
                }
                else if (!_ended && !cancelled)
                    SendFileResult(id, false, error ?? "Couldn't read the file.");
            });
        });
    }

    /// <summary>The viewer asks to be enrolled as a trusted device; the trusted-device
    /// list decides and the result goes back to the viewer.</summary>
    void EnrollDevice(byte[] data)
    {
        (bool ok, string message, byte[]? key) = TrustedDeviceList.HandleEnrollment(
            TrustStoreProvider?.Invoke(), SignedInByTrust, data, ClientName);
        if (ok && key != null) DeviceKeyHex = Convert.ToHexString(key);
        if (ok) OnEvent?.Invoke(ClientName + " was added as a trusted device.");
        // The result is one byte, 1 for accepted and 0 for refused, followed by the message.
        _channel.Send(MsgType.TrustResult, new ByteWriter(64).U8(ok ? (byte)1 : (byte)0).String(message).ToArray());
    }

    /// <summary>Lists a folder for the viewer, off the queue; protected folders are refused.</summary>
    void ListDirectory(byte[] data)
    {
        var reader = new ByteReader(data);
        uint id = reader.U32(); string path = reader.String(65536);
        if (!_policy.Files) { _channel.Send(MsgType.DirectoryListing, new DirectoryListing(id, path, "File transfer is turned off on the remote computer.", []).Encode()); return; }
        Task.Run(() =>
        {
            var listing = ProtectedPaths.IsProtected(_platform.NormalizePath(path)) ? new DirectoryListing(id, path, "That folder is protected and can't be shared.", []) : _platform.ReadDirectory(_platform.NormalizePath(path), id);
            _queue.Async(() => { if (!_ended) _channel.Send(MsgType.DirectoryListing, listing.Encode()); });
        });
    }

    void SendFileResult(uint id, bool ok, string message)
        => _channel.Send(MsgType.FileResult, new ByteWriter(64).U32(id).Bool(ok).String(message).ToArray());

    void HandleFile(MsgType type, byte[] data)
    {
        if (!_policy.Files) return;
        var reader = new ByteReader(data);
        uint id = reader.U32();
        switch (type)
        {
            case MsgType.FileBegin:
                string name = reader.String(65536); ulong count = reader.U64();
                if (_receiver.Begin(id, name, count) == null) SendFileResult(id, false, "Couldn't save " + name + " on the remote computer.");
                break;
            case MsgType.FileChunk:
                if (_receiver.Chunk(id, reader.Rest()) == FileReceiver.ChunkResult.Failed) SendFileResult(id, false, "The remote computer ran out of space.");
                break;
            case MsgType.FileEnd:
                // The name is read before End, so the failure message can still name the file.
                string received = _receiver.Files.TryGetValue(id, out var r) ? r.Name : "the file";
                if (_receiver.End(id) is { } saved) { SendFileResult(id, true, "Saved to Downloads on the remote computer as " + saved.Name + "."); OnEvent?.Invoke(ClientName + " sent " + saved.Name + " to your Downloads folder."); }
                else SendFileResult(id, false, "The transfer of " + received + " was incomplete.");
                break;
            case MsgType.FileCancel:
                _receiver.Cancel(id);
                if (_senders.Remove(id, out var sender)) sender.Cancel(notifyPeer: false);
                else _cancelledRequests.Add(id);
                break;
        }
    }
}
