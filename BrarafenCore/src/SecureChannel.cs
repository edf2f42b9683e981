namespace Brarafen.Core;

/// <summary>
/// The session once the handshake has finished: every message in it is
/// sealed and can only be read by the other end.
///
/// Not thread-safe - everything here runs on the transport's queue.
/// </summary>
public sealed class SecureChannel
{
    private Action<MsgType, byte[]>? _onMessage;
    private readonly ITransport _transport;
    private readonly RecordCipher _sealer;
    private readonly RecordCipher _opener;
    private bool _closed;

    /// <summary>
    /// Messages that arrive before this is set are held and delivered in
    /// order once it is - so both ends can start talking as soon as the
    /// cryptography is set up, without racing the screen taking shape.
    /// </summary>
    public Action<MsgType, byte[]>? OnMessage
    {
        get => _onMessage;
        set
        {
            _onMessage = value;
            // Anything that arrived before the screen was ready is delivered
            // now, in order, before any new traffic - so a reply that beats the
            // screen up is never lost and never out of order.
            if (value is not null && _early.Count > 0) FlushEarly();
        }
    }
    public Action<string?>? OnClose { get; set; }
    public SerialQueue Queue { get; }
    public int PendingBytes => _transport.PendingBytes;
    public string PathDescription => _transport.PathDescription;
    public ulong BytesSent { get; private set; }
    public ulong BytesReceived { get; private set; }
    /// <summary>
    /// True when the remote side ended the session. Distinct from the session failing: someone who
    /// chose to leave should leave, not be shown a problem.
    /// </summary>
    public bool ClosedByPeer { get; private set; }

    public ITransport Transport => _transport;

    internal SecureChannel(ITransport transport, SerialQueue queue, byte[] sendKey, byte[] receiveKey,
        long bufferLimit = 64L * 1024 * 1024)
    {
        _bufferLimit = bufferLimit;
        _transport = transport;
        Queue = queue;
        _sealer = new RecordCipher(sendKey);
        _opener = new RecordCipher(receiveKey);
        // The channel takes over the transport's handlers, replacing those the probe had cleared.
        transport.OnReceive = Receive;
        transport.OnClose = Finish;
    }

    /// <summary>
    /// Sends a message, splitting anything too large to send in one go.
    /// The final piece is marked accordingly so it can be put back together.
    /// </summary>
    public void Send(MsgType type, byte[]? payload = null)
    {
        if (_closed) return;
        var all = payload ?? Array.Empty<byte>();
        const int maxPiece = 60_000;
        int offset = 0;
        // A do-while loop, so that an empty payload still goes out as one record. For example,
        // 130,000 bytes go out as 60,000, 60,000 and 10,000, flagged 1, 1 and 0.
        do
        {
            int take = Math.Min(maxPiece, all.Length - offset);
            var record = new byte[take + 2];
            record[0] = (byte)type;
            record[1] = (byte)(offset + take < all.Length ? 1 : 0); // more to come
            Buffer.BlockCopy(all, offset, record, 2, take);
            var sealedRecord = _sealer.Seal(record);
            BytesSent += (ulong)sealedRecord.Length;
            _transport.Send(sealedRecord);
            offset += take;
        } while (offset < all.Length);
    }

    private readonly List<(MsgType Type, byte[] Body)> _early = new();
    /// <summary>
    /// Pieces are collected per type byte. Pieces of different types may interleave, but two split
    /// messages of the same type must not.
    /// </summary>
    private readonly Dictionary<byte, MemoryStream> _partial = new();
    private readonly long _bufferLimit;
    private long _bufferedBytes;

    private void Receive(byte[] sealedRecord)
    {
        if (_closed) return;
        BytesReceived += (ulong)sealedRecord.Length;
        byte[] record;
        try { record = _opener.Open(sealedRecord); }
        catch
        {
            // A record that does not open means this session no longer
            // matches the other end - it is over, and it is reported as a
            // failure rather than passing for a silent close.
            Fail("The connection was tampered with or corrupted.");
            return;
        }

        if (record.Length < 2) { Fail("Received a malformed record."); return; }
        byte type = record[0];
        bool more = record[1] != 0;

        int pieceLength = record.Length - 2;
        // This is written as a comparison against the remaining room, so the running total is
        // never pushed past the limit before it is checked.
        if (pieceLength > _bufferLimit - _bufferedBytes)
        {
            Fail("Received an oversized message buffer.");
            return;
        }
        _bufferedBytes += pieceLength;

        byte[] body;

        if (more)
        {
            if (!_partial.TryGetValue(type, out var acc))
                _partial[type] = acc = new MemoryStream();
            acc.Write(record, 2, record.Length - 2);
            // 65,536 × 1024 is 64 MiB, the cap for a single reassembled message.
            if (acc.Length > 65_536L * 1024)
                Fail("Received an oversized message.");
            return;
        }

        if (_partial.Remove(type, out var accumulated))
        {
            accumulated.Write(record, 2, record.Length - 2);
            body = accumulated.ToArray();
            accumulated.Dispose();
        }
        else
        {
            body = record[2..];
        }

        if (!MsgTypes.IsKnown(type))
        {
            // From a newer version than this one understands - skip it cleanly
            // rather than treating it as an error.
            _bufferedBytes -= body.Length;
            return;
        }

        var msg = (MsgType)type;
        if (msg == MsgType.Bye)
        {
            ClosedByPeer = true;
            var why = System.Text.Encoding.UTF8.GetString(body);
            Finish(why.Length > 0 ? why : "The remote computer ended the session.");
            return;
        }

        // Messages are delivered directly only when no backlog is waiting, so that a new message
        // never overtakes an older one.
        if (_onMessage is not null && _early.Count == 0)
        {
            // The normal case once the screen is up - delivered straight away.
            _bufferedBytes -= body.Length;
            _onMessage(msg, body);
            return;
        }
        else if (_early.Count < 256)
        {
            // No one is listening yet - the handshake can finish a fraction
            // before the screen does. Hold it; OnMessage being assigned is
            // what releases them, in order.
            _early.Add((msg, body));
            // A handler exists but the backlog has not been flushed yet. This message joins the
            // end of the queue and is released with it.
            if (_onMessage is not null) FlushEarly();
        }
        else
        {
            // Nobody has started listening. Nothing gets held forever.
            Fail("Received too many queued messages.");
        }
    }

    /// <summary>
    /// Delivers anything that arrived before the screen was ready. Run later on the queue, and
    /// checked again when it runs.
    /// </summary>
    private void FlushEarly()
    {
        // Delivery happens in a later queue step rather than inside the setter, which is why the
        // state is checked again when it runs.
        Queue.Async(() =>
        {
            var handler = _onMessage;
            if (_closed || handler is null || _early.Count == 0) return;
            // The backlog is copied and cleared first, so that anything the handler triggers does
            // not change the list being walked.
            var backlog = _early.ToArray();
            _early.Clear();
            foreach (var entry in backlog)
            {
                // A handler may close the channel partway through the backlog.
                if (_closed) break;
                _bufferedBytes -= entry.Body.Length;
                handler(entry.Type, entry.Body);
            }
        });
    }

    /// <summary>Say goodbye, then stop after a short moment in which the message has time to be sent.</summary>
    public void Close(string? reason = null)
    {
        if (_closed) return;
        // Bye is sent before the channel is marked closed, because Send drops everything once it
        // is.
        Send(MsgType.Bye, System.Text.Encoding.UTF8.GetBytes(reason ?? ""));
        _closed = true;
        ClearBuffers();
        var handler = OnClose;
        OnClose = null;
        _onMessage = null;
        var transport = _transport;
        // The transport is closed after 0.3s so that Bye has time to leave.
        Queue.After(0.3, transport.Close);
        handler?.Invoke(null); // a deliberate ending is not reported as a failure
    }

    private void ClearBuffers()
    {
        foreach (var stream in _partial.Values) stream.Dispose();
        _partial.Clear();
        _early.Clear();
        _bufferedBytes = 0;
    }

    private void Fail(string reason)
    {
        // Finish runs first so that OnClose gets this reason. The close that the transport then
        // reports is ignored, because the channel is already closed.
        Finish(reason);
        _transport.Close();
    }

    private void Finish(string? reason)
    {
        if (_closed) return;
        _closed = true;
        ClearBuffers();
        var handler = OnClose;
        OnClose = null;
        _onMessage = null;
        handler?.Invoke(reason);
    }

    /// <summary>
    /// A bare type-and-payload record, without the sealing or splitting
    /// above - for anything that has to pack a message before there is a
    /// connection to send it through.
    /// </summary>
    internal static byte[] PlainRecord(MsgType type, byte[] payload)
    {
        // This uses a one-byte header with no continuation flag, unlike the two-byte sealed
        // records.
        var o = new byte[payload.Length + 1];
        o[0] = (byte)type;
        Buffer.BlockCopy(payload, 0, o, 1, payload.Length);
        return o;
    }

    // A record with a type this version does not know is from newer software,
    // so it is skipped rather than treated as corruption.
    internal static (MsgType Type, byte[] Payload)? SplitRecord(byte[] d)
        => d.Length == 0 || !MsgTypes.IsKnown(d[0]) ? null : ((MsgType)d[0], d[1..]);
}
