/*
 * Moves encrypted media datagrams over UDP between a presenting host and a viewing display. On the
 * viewer side, ViewerMediaLink sends Hello until a HelloAck arrives. It then hands video and
 * parity to a FrameAssembler and audio straight to a callback, and every 5 ms sends feedback
 * carrying NACKs, keyframe requests, delivery and loss reports. On the host side, one
 * MediaListener socket routes incoming datagrams by their cleartext link id onto each
 * HostMediaLink's serial queue, where feedback drives resends and capacity estimates. Outgoing
 * video fragments wait in a queue and are released by a MediaPacer token bucket whose rates come
 * from MediaSendBudget, while receive threads only copy datagrams and post them to the queues.
 */
using System.Net;
using System.Net.Sockets;

namespace Brarafen.Core;

/// <summary>
/// Viewer half of one link: a connected UDP socket to the host whose cipher takes the client: false
/// role, the opposite of the host's.
/// </summary>
public sealed class ViewerMediaLink
{
    public Action? OnReady;
    public Action? OnFailed;
    public Action<VideoPacket>? OnVideo;
    public Action<byte[]>? OnAudio;
    public ulong BytesReceived { get; private set; }
    public bool Active { get; private set; }
    /// <summary>
    /// Reads 0 until the handshake has been acknowledged.
    /// </summary>
    public ulong LastHeardAt => Active ? _lastHeard : 0;
    /// <summary>
    /// Round-trip estimate handed to the assembler on every tick; this class never updates it
    /// itself.
    /// </summary>
    public double Rtt = 0.03;

    private readonly MediaCipher _cipher;
    private readonly SerialQueue _queue;
    private readonly IPEndPoint _endpoint;
    private readonly Socket _socket;
    private readonly FrameAssembler _assembler = new();
    private readonly DatagramLossTracker _lossTracker = new();
    private readonly MediaDeliveryMeter _deliveryMeter = new();
    /// <summary>
    /// Per-frame throughput samples from the assembler, capped at 512 and reduced to a median
    /// whenever a delivery report goes out.
    /// </summary>
    private readonly List<double> _dispersions = new();
    private IDisposable? _timer;
    private int _helloAttempts;
    private ulong _lastHeard, _lastSent, _lastStats;
    private volatile bool _closed;
    /// <summary>
    /// Fraction of incoming datagrams dropped on purpose before decryption, read once from
    /// BRARAFEN_TEST_LOSS; an absent or unparsable value means 0.
    /// </summary>
    private static readonly double TestLoss = double.TryParse(Environment.GetEnvironmentVariable("BRARAFEN_TEST_LOSS"), out var testLoss) ? testLoss : 0;

    public ViewerMediaLink(MediaOffer offer, IPEndPoint endpoint, SerialQueue queue)
    {
        _cipher = new(offer.Key, offer.LinkID, isHost: false);
        _queue = queue; _endpoint = endpoint;
        _socket = new(endpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp)
        {
            ReceiveBufferSize = 4_194_304
        };
        _assembler.OnFrame = Deliver;
        // Each fully assembled frame is acknowledged at once in its own feedback datagram instead
        // of waiting for the next tick.
        _assembler.OnComplete = number => Send(new MediaFeedback { Acks = [number] });
        _assembler.OnDispersion = bps => { if (_dispersions.Count < 512) _dispersions.Add(bps); };
    }

    public int RecoveredByParity => _assembler.RecoveredByParity;
    public int Abandoned => _assembler.Abandoned;

    public void Start()
    {
        // Connecting fixes the remote endpoint, so Send needs no address and Receive only returns
        // that endpoint's datagrams; a failure is posted to the queue so OnFailed runs there like
        // every other callback.
        try { _socket.Connect(_endpoint); }
        catch { _queue.Async(Fail); return; }
        new Thread(ReceiveLoop) { IsBackground = true, Name = "media-recv", Priority = ThreadPriority.AboveNormal }.Start();
        // Tick runs every 5 ms on the queue and drives the handshake, NACK timing, feedback and
        // keepalives.
        _timer = _queue.Every(TimeSpan.Zero, TimeSpan.FromMilliseconds(5), Tick);
    }

    public void Close()
    {
        if (_closed) return;
        _closed = true;
        _timer?.Dispose(); _timer = null;
        try { _socket.Dispose(); } catch { }
        // Clearing the callbacks stops work already posted to the queue from calling back into the
        // owner after close.
        OnReady = null; OnFailed = null; OnVideo = null; OnAudio = null;
    }

    /// <summary>
    /// A frame this client asked to be repaired over the reliable stream; retire the request
    /// rather than timing out into an abandon.
    /// </summary>
    public void DeliveredOverTcp(uint frame) => _assembler.Skip(frame);

    public volatile bool RequestRecovery = false;

    /// <summary>
    /// ConnectionReset, which UDP can raise after an ICMP error, is skipped; any other error,
    /// including the socket disposed by Close, ends the loop.
    /// </summary>
    private void ReceiveLoop()
    {
        var buffer = new byte[2048];
        while (!_closed)
        {
            int n;
            try { n = _socket.Receive(buffer); }
            catch (SocketException se) when (se.SocketErrorCode == SocketError.ConnectionReset) { continue; }
            catch { break; }
            if (n <= 0) continue;
            // The range copies into a fresh array, needed because buffer is overwritten by the
            // next Receive before the queued Handle runs.
            var datagram = buffer[..n];
            _queue.Async(() => Handle(datagram));
        }
    }

    private void Handle(byte[] datagram)
    {
        if (_closed) return;
        if (TestLoss > 0 && Random.Shared.NextDouble() < TestLoss) return;
        // Datagrams that fail to authenticate are dropped before they can refresh liveness or
        // count toward bytes and loss.
        if (_cipher.Open(datagram) is not var (kind, counter, body)) return;
        var now = Timestamp.Now();
        _lastHeard = now;
        BytesReceived += (ulong)datagram.Length;
        // The sealed counter feeds the loss tracker, so every authenticated kind, keepalives
        // included, counts toward loss statistics.
        _lossTracker.Receive(counter);
        _deliveryMeter.Receive(datagram.Length, now);
        switch (kind)
        {
            case MediaKind.HelloAck:
                // The first HelloAck sets Active and fires OnReady once; duplicates do nothing.
                if (!Active) { Active = true; OnReady?.Invoke(); }
                break;
            case MediaKind.Video:
            case MediaKind.Parity:
                // Media arriving before the handshake completes is ignored.
                if (Active) _assembler.Receive(kind, body, now);
                break;
            case MediaKind.Audio:
                if (Active) OnAudio?.Invoke(body);
                break;
        }
    }

    private void Deliver(uint number, byte[] data)
    {
        VideoPacket packet;
        try { packet = VideoPacket.Decode(data); } catch { return; }
        OnVideo?.Invoke(packet);
    }

    private void Tick()
    {
        if (_closed) return;
        var now = Timestamp.Now();
        if (!Active)
        {
            // Hello repeats every 100_000 timestamp units (0.1 s, as the pacer scales per-second
            // rates by 1e6); after 30 tries, about 3 s, the link fails.
            if (_helloAttempts >= 30) { Fail(); return; }
            if (_helloAttempts == 0 || now - _lastSent >= 100_000)
            {
                _helloAttempts++;
                _lastSent = now;
                Transmit(_cipher.Seal(MediaKind.Hello, default));
            }
            return;
        }
        // Once active, 1.5 s without any authenticated datagram fails the link.
        if (now - _lastHeard > 1_500_000) { Fail(); return; }

        var feedback = new MediaFeedback();
        (feedback.Nacks, feedback.Keyframe) = _assembler.Tick(now, Rtt);
        // Recovery is asked for only together with a keyframe request, and only when
        // RequestRecovery is set and the assembler can recover.
        feedback.Recoverable = feedback.Keyframe && RequestRecovery && _assembler.CanRecover;
        feedback.Delivery = _deliveryMeter.Report(now);
        if (feedback.Delivery is not null)
        {
            if (_dispersions.Count > 0)
            {
                // Median sample: with five values sorted, index 5 / 2 = 2 is taken, divided by
                // 1000 into kbps and clamped to 1..4_000_000; samples are cleared only when a
                // delivery report is sent, so each median spans one report interval.
                _dispersions.Sort();
                feedback.BurstKbps = (uint)Math.Clamp(_dispersions[_dispersions.Count / 2] / 1000, 1, 4_000_000);
            }
            _dispersions.Clear();
        }
        // Loss statistics ride along at most every 0.5 s.
        if (now - _lastStats >= 500_000)
        {
            _lastStats = now;
            feedback.Stats = _lossTracker.Report();
        }
        // Sending feedback updates _lastSent, so the keepalive below fires only after 0.25 s with
        // nothing to report.
        if (!feedback.IsEmpty) { Send(feedback); return; }
        // The now >= _lastSent check keeps the unsigned subtraction from wrapping if the clock
        // reads earlier than the last send.
        if (now >= _lastSent && now - _lastSent >= 250_000)
        {
            // Keep NAT mapped when we ask for nothing.
            _lastSent = now;
            Transmit(_cipher.Seal(MediaKind.Keepalive, default));
        }
    }

    private void Send(MediaFeedback feedback)
    {
        _lastSent = Timestamp.Now();
        Transmit(_cipher.Seal(MediaKind.Feedback, feedback.Encode()));
    }

    private void Transmit(byte[] datagram)
    {
        try { _socket.Send(datagram); } catch { }
    }

    private void Fail()
    {
        if (_closed) return;
        // OnFailed is captured first because Close clears it.
        var cb = OnFailed;
        Close();
        cb?.Invoke();
    }
}

/// <summary>
/// One UDP server for all displays. Datagrams resolve to links by their cleartext id; the
/// container protects the body, so a mismatch or a stranger simply fails to authenticate.
/// </summary>
public sealed class MediaListener
{
    /// <summary>
    /// One lock guards the link table, socket and port, which the receive thread reads while link
    /// queues register and send.
    /// </summary>
    private readonly object _lock = new();
    private readonly Dictionary<uint, HostMediaLink> _links = new();
    private Socket? _socket;
    private int _port;

    /// <summary>
    /// Null while no socket is bound, including after a failed Start.
    /// </summary>
    public ushort? ReadyPort { get { lock (_lock) return _port == 0 ? null : (ushort)_port; } }

    public void Start(int port)
    {
        // A restart drops any previous socket first.
        Stop();
        try
        {
            // Dual-mode IPv6 takes both address families on one socket.
            var socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp)
            {
                DualMode = true
            };
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            if (OperatingSystem.IsWindows())
                // Windows reports ICMP port-unreachable against a UDP socket as ConnectionReset.
                socket.IOControl(unchecked((int)0x9800000C), new byte[4], null);
            socket.SendBufferSize = 4_194_304;
            socket.ReceiveBufferSize = 1 << 20;
            socket.Bind(new IPEndPoint(IPAddress.IPv6Any, port));
            // The port is published only after Bind succeeds.
            lock (_lock) { _socket = socket; _port = port; }
            new Thread(() => ReceiveLoop(socket)) { IsBackground = true, Name = "media-listen",
                Priority = ThreadPriority.AboveNormal }.Start();
        }
        catch (Exception e)
        {
            Log.Error($"UDP listener on {port}: {e.Message}");
        }
    }

    public void Stop()
    {
        Socket? socket;
        lock (_lock) { socket = _socket; _socket = null; _port = 0; }
        // Disposal runs off the caller's thread; closing the socket makes the blocked ReceiveFrom
        // throw, which ends that socket's receive loop.
        if (socket is not null) Task.Run(() => { try { socket.Dispose(); } catch { } });
    }

    internal void Register(HostMediaLink link)
    {
        // A later link with the same id replaces the earlier entry.
        lock (_lock) _links[link.LinkID] = link;
    }

    internal void Unregister(HostMediaLink link)
    {
        // Removes the entry only if it still points at this instance, so a closing link cannot
        // evict another registered under its id.
        lock (_lock) if (_links.TryGetValue(link.LinkID, out var current) && current == link) _links.Remove(link.LinkID);
    }

    internal uint NewLinkID()
    {
        lock (_lock)
        {
            uint id;
            // Draws nonzero random ids until one is unused; the id is not reserved until Register.
            do id = Rand.U32NonZero(); while (_links.ContainsKey(id));
            return id;
        }
    }

    internal void SendTo(byte[] datagram, EndPoint to)
    {
        Socket? socket;
        lock (_lock) socket = _socket;
        try { socket?.SendTo(datagram, to); } catch { }
    }

    private void ReceiveLoop(Socket socket)
    {
        var buffer = new byte[2048];
        EndPoint from = new IPEndPoint(IPAddress.IPv6Any, 0);
        while (true)
        {
            int n;
            // Windows reports a datagram larger than the buffer as MessageSize; that datagram is
            // dropped and the loop goes on.
            try { n = socket.ReceiveFrom(buffer, ref from); }
            catch (SocketException se) when (se.SocketErrorCode is SocketError.ConnectionReset or SocketError.MessageSize) { continue; }
            catch { break; }
            // Peek reads the cleartext link id without decrypting; malformed datagrams and unknown
            // ids are dropped here, and authentication happens in the link.
            if (MediaWire.Peek(buffer.AsSpan(0, n)) is not var (_, linkId)) continue;
            HostMediaLink? link;
            lock (_lock) _links.TryGetValue(linkId, out link);
            if (link is null) continue;
            // Payload and endpoint are both copied because the buffer and from are reused by the
            // next ReceiveFrom before the queued handler runs.
            var datagram = buffer[..n];
            var copy = (IPEndPoint)from;
            var peer = new IPEndPoint(copy.Address, copy.Port);
            link.Queue.Async(() => link.Received(datagram, peer));
        }
    }
}

/// <summary>
/// Sender half of one display's link. Frames arrive whole and leave at the pacing rate.
/// </summary>
public sealed class HostMediaLink
{
    public Action? OnReady;
    public Action<MediaFeedback>? OnFeedback;
    public Action<int>? OnCapacity;

    public uint LinkID { get; }
    public SerialQueue Queue { get; }
    public MediaOffer Offer { get; }
    /// The viewer's solo measurement and when it was taken.
    public (double Bps, ulong At)? BurstRate { get; private set; }
    /// Rate the receiver reported having actually gotten.
    public double? RecentDeliveredRate =>
        Timestamp.Now() - _capacity.LastReport < 600_000 ? _capacity.RecentDeliveredRate : null;
    public DateTime LastHeard { get; private set; } = DateTime.UtcNow;
    public double PathRTT = 0.03;
    public double LossRate { get; private set; }
    public ulong BytesSent { get; private set; }
    public int QueuedBytes { get; private set; }
    /// <summary>
    /// Current budget, passed to the capacity estimator with each delivery report.
    /// </summary>
    public int Budget = 8_000_000;
    /// Congestion-controlled ceiling on Budget, fed by receiver delivery reports.
    private readonly DeliveryCapacity _capacity = new();
    private readonly VideoWireBudget _videoWireBudget = new();
    public double WireExpansion => _videoWireBudget.Expansion;
    public int? WireOverheadBitrate => _videoWireBudget.OverheadBitrate;
    public void ResetWireBudget() => _videoWireBudget.Reset();
    public double ParityRatio = 0.06;
    /// <summary>
    /// Token refill rate in bytes per second; MediaSendBudget.PacingRate derives it from a bit
    /// budget.
    /// </summary>
    public double PacingRate = 4_000_000;
    private readonly MediaCipher _cipher;
    private readonly MediaListener _listener;
    private IPEndPoint? _peer;
    /// <summary>
    /// Index of the next pending fragment; entries before it have been sent and are trimmed in
    /// batches by Flush.
    /// </summary>
    private int _head;
    private readonly List<(MediaKind Kind, byte[] Body)> _pending = new();
    private readonly VideoRepairQueue _urgent = new();
    private readonly MediaPacer _pacer = new();
    /// <summary>
    /// Video fragments of recent frames by number, kept to answer NACKs; parity fragments are not
    /// stored.
    /// </summary>
    private readonly Dictionary<uint, List<byte[]>> _history = new();
    private readonly Queue<uint> _historyOrder = new();
    private IDisposable? _keepalive;
    private bool _closed;
    private bool _flushScheduled;
    private ulong _lastSent;

    public HostMediaLink(MediaListener listener, ushort port, SerialQueue queue)
    {
        _listener = listener;
        Queue = queue;
        LinkID = listener.NewLinkID();
        // A fresh 32-byte key per link, given to the viewer through Offer.
        var key = Rand.Bytes(32);
        Offer = new MediaOffer(LinkID, key, port);
        _cipher = new MediaCipher(key, LinkID, isHost: true);
        listener.Register(this);
        // Don't let the viewer age the path out between frames.
        _keepalive = queue.Every(TimeSpan.FromSeconds(0.25), TimeSpan.FromSeconds(0.25), () =>
        {
            // Fires only once a peer is known and nothing has gone out for 200_000 units (0.2 s).
            if (_peer is not null && Timestamp.Now() - _lastSent > 200_000)
                Transmit(MediaKind.Keepalive, []);
        });
    }

    public void Close()
    {
        if (_closed) return;
        _closed = true;
        _keepalive?.Dispose();
        _listener.Unregister(this);
        _peer = null;
        _pending.Clear(); _urgent.Clear(); _history.Clear(); QueuedBytes = 0;
        OnReady = null; OnFeedback = null; OnCapacity = null;
    }

    internal void Received(byte[] datagram, IPEndPoint from)
    {
        // An authenticated datagram moves _peer to its source, so the link follows the viewer if
        // its address changes; unauthenticated ones change nothing.
        if (_closed || _cipher.Open(datagram) is not var (kind, _, body)) return;
        LastHeard = DateTime.UtcNow;
        _peer = from;
        switch (kind)
        {
            case MediaKind.Hello:
                // Every Hello is answered and OnReady fires each time, since the viewer repeats
                // Hello until an ack gets through.
                Transmit(MediaKind.HelloAck, []);
                OnReady?.Invoke();
                break;
            case MediaKind.Feedback:
                var feedback = MediaFeedback.Decode(body);
                if (feedback.Stats is var (received, lost))
                {
                    double window = (double)received + lost;
                    // Windows under 20 datagrams are ignored; otherwise the rate moves halfway to
                    // the sample, e.g. 0.02 with 90 received and 10 lost gives 0.01 + 0.05 = 0.06.
                    if (window >= 20) LossRate = LossRate * 0.5 + lost / window * 0.5;
                }
                foreach (var nack in feedback.Nacks) Resend(nack);
                if (feedback.BurstKbps is { } burst) BurstRate = (burst * 1000d, Timestamp.Now());
                if (feedback.Delivery is var (deliveredRate, newsLost))
                {
                    // The estimator gets half and full path RTT plus the current Budget; when it
                    // returns a ceiling, OnCapacity receives it.
                    if (_capacity.Observe(deliveredRate, newsLost, Timestamp.Now(), PathRTT / 2,
                                          PathRTT, Budget) is { } clamp)
                        OnCapacity?.Invoke(clamp);
                }
                OnFeedback?.Invoke(feedback);
                break;
        }
    }

    public void SendFrame(uint number, bool keyframe, byte[] payload)
    {
        if (_closed) return;
        var fragments = FrameFragmenter.Fragments(number, keyframe, payload, ParityRatio);
        // Each fragment counts its body, fixed overheads of 13 and 16 bytes and IP/UDP, so the
        // wire budget learns how much a frame grows on the wire.
        int wireBytes = fragments.Sum(fragment => fragment.Body.Length + MediaWire.HeaderSize +
                                                 16 + MediaPacer.IpUdpOverhead);
        _videoWireBudget.Record(payload.Length, wireBytes, Timestamp.Now());
        _history[number] = fragments.Where(f => f.Kind == MediaKind.Video).Select(f => f.Body).ToList();
        _historyOrder.Enqueue(number);
        while (_historyOrder.Count > 120) _history.Remove(_historyOrder.Dequeue());
        foreach (var fragment in fragments)
        {
            _pending.Add((fragment.Kind, fragment.Body));
            QueuedBytes += fragment.Body.Length;
        }
        Flush();
    }

    /// <summary>False when the link is closed, has no peer yet, or the packet is too large.</summary>
    public bool SendAudio(byte[] packet)
    {
        // Audio skips the pending queue and leaves at once, but Transmit still charges it to the
        // pacer, so it delays queued video.
        if (_closed || _peer is null || packet.Length > 1100) return false;
        Transmit(MediaKind.Audio, packet);
        return true;
    }

    private void Resend(FrameAssembler.Nack nack)
    {
        if (!_history.TryGetValue(nack.Frame, out var fragments)) return;
        // A NACK without indices asks for every stored fragment of the frame; indices past the
        // count are ignored, and QueuedBytes grows only when the repair queue accepts a fragment.
        foreach (var index in (IEnumerable<int>?)nack.Indices?.Select(i => (int)i) ?? Enumerable.Range(0, fragments.Count))
            if (index < fragments.Count && _urgent.Offer(nack.Frame, index, fragments[index]))
                QueuedBytes += fragments[index].Length;
        Flush();
    }

    private void Flush()
    {
        if (_peer is null || _closed) return;
        var now = Timestamp.Now();
        _pacer.Refill(now, PacingRate);
        // Sends while tokens are positive, so one datagram may overdraw the bucket; Delay then
        // waits out the debt.
        while (_pacer.CanSendVideo)
        {
            (MediaKind Kind, byte[] Body) next;
            // Repairs go ahead of fresh fragments and leave under the Parity kind.
            if (_urgent.Count > 0) next = (MediaKind.Video, _urgent.Take());
            else if (_head < _pending.Count) next = _pending[_head++];
            else break;
            QueuedBytes -= next.Body.Length;
            Transmit(next.Kind, next.Body);
        }
        // Consumed entries are trimmed in one batch once over 256 are spent and they exceed half
        // the list, instead of shifting the list on every send.
        if (_head > 256 && _head * 2 > _pending.Count) { _pending.RemoveRange(0, _head); _head = 0; }
        if (_head >= _pending.Count) { _pending.Clear(); _head = 0; }
        // At most one retry timer is pending; it clears the flag and calls Flush after the pacer's
        // delay.
        if ((_urgent.Count > 0 || _head < _pending.Count) && !_flushScheduled)
        {
            _flushScheduled = true;
            Queue.After(_pacer.Delay(PacingRate), () => { _flushScheduled = false; Flush(); });
        }
    }

    private int Transmit(MediaKind kind, byte[] body)
    {
        if (_peer is not { } peer) return 0;
        var datagram = _cipher.Seal(kind, body);
        BytesSent += (ulong)datagram.Length;
        _lastSent = Timestamp.Now();
        // Cumulative bytes with the send time feed the capacity estimator.
        _capacity.RecordSent(BytesSent, _lastSent);
        _pacer.Charge(datagram.Length, _lastSent, PacingRate);
        _listener.SendTo(datagram, peer);
        return datagram.Length;
    }
}

/// <summary>The per-node budget every transmitter uses.</summary>
internal static class MediaSendBudget
{
    /// <summary>
    /// For 8_000_000 this gives 1_000_000, clamped to 128_000, so the reservation is 160_000.
    /// </summary>
    public static int AudioBitrate(int budget) => Math.Clamp(budget / 8, 16_000, 128_000);
    public static int AudioReservation(int budget) => AudioBitrate(budget) + 32_000;
    public static int VideoBitrate(int budget, double parity, bool audio, double wireExpansion = 1,
                                   int framesPerSecond = 0, int? wireOverheadBitrate = default)
    {
        // Example: 8_000_000 with audio leaves 7_840_000; at parity 0.06 with no measured overhead
        // that becomes 7_840_000 / 1.06 ≈ 7_396_226 before the wire ceiling, and never below
        // 32_000.
        int envelope = Math.Max(32_000, budget - (audio ? AudioReservation(budget) : 0));
        // A measured overhead bitrate, when given, is subtracted instead of dividing by the
        // expansion factor.
        int measured = wireOverheadBitrate is { } overhead
            ? envelope - Math.Min(envelope, Math.Max(0, overhead))
            : (int)(envelope / Math.Max(1 + Math.Clamp(parity, 0, 0.5), wireExpansion));
        int wireCeiling = VideoWireBudget.Bitrate(envelope, Math.Clamp(parity, 0, 0.5), framesPerSecond);
        return Math.Max(32_000, Math.Min(measured, wireCeiling));
    }
    /// <summary>
    /// Bytes per second with 12% headroom: 8_000_000 gives 1_120_000.
    /// </summary>
    public static double PacingRate(int budget) => Math.Max(128_000, budget) * 1.12 / 8;
    /// <summary>
    /// 8_000_000 gives 150_000 bytes, three-twentieths of a second of the budget; never below
    /// 6_000.
    /// </summary>
    public static int QueueLimit(int budget) => Math.Max(6_000, budget * 3 / (8 * 20));
}

/// <summary>Token bucket enforcing the nominal rate on the wire.</summary>
internal sealed class MediaPacer
{
    /// <summary>
    /// Charged per datagram on top of its length.
    /// </summary>
    public const int IpUdpOverhead = 48;
    public double Tokens { get; private set; }

    /// Burstier links need a larger allowance or a nominal 8 Mb/s path would transmit at much less.
    public static double Burst(double rate) => Math.Min(28_800, Math.Max(2_400, rate * 0.002));

    private ulong? _lastRefill;
    /// <summary>
    /// Cap example: 1_120_000 bytes/s gives max(2_400, 2_240) = 2_400, while 4_000_000 gives 8_000.
    /// </summary>
    public void Refill(ulong now, double rate)
    {
        double burst = Burst(rate);
        // The first call fills the bucket; later calls add rate × elapsed units / 1e6 up to the
        // cap, a clock reading earlier than the last adds nothing, and a zero rate still refills
        // at 1 per second.
        _lastRefill = _lastRefill is { } last
            ? (Tokens = Math.Min(burst, Tokens + Math.Max(1, rate) * (now >= last ? now - last : 0) / 1e6), now).now
            : (Tokens = burst, now).now;
    }

    public void Charge(int bytes, ulong now, double rate)
    {
        Refill(now, rate);
        // Tokens may go negative here; that deficit is what Delay waits out.
        Tokens -= bytes + IpUdpOverhead;
    }

    /// <summary>
    /// After a charge leaves -1_500 tokens at 1_120_000 bytes/s, Delay returns about 0.00134 +
    /// 0.0005 s.
    /// </summary>
    public bool CanSendVideo => Tokens > 0;

    /// Time to clear the current deficit, never less than half a millisecond.
    public double Delay(double rate) => Math.Max(0.0005, -Tokens / Math.Max(1, rate) + 0.0005);
}
