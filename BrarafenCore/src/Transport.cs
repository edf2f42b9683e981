using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace Brarafen.Core;

/// <summary>
/// Carries framed binary messages between two peers.
///
/// Native transport: TCP with length-prefixed frames, a 4-byte network order length then the payload, so messages
/// never shear. Callbacks are delivered on the transport's SerialQueue.
/// </summary>
public interface ITransport
{
    Action OnReady { get; set; }                  // connected (or ready).
    Action<byte[]> OnReceive { get; set; }        // one complete message
    Action<string?> OnClose { get; set; }          // null = clean; non-null = failure reason

    int PendingBytes { get; }

    /// <summary>Human-facing path description, e.g. "Direct".</summary>
    string PathDescription { get; }

    /// <summary>The remote address of the path, when there is one.</summary>
    string? RemoteAddress { get; }

    void Start();
    void Send(byte[] data);
    void Close();
}

/// <summary>
/// One read thread and one write thread per connection; OnReceive, and OnClose reported by a
/// failure, are raised through _queue.
/// </summary>
public sealed class TcpTransport : ITransport
{
    readonly SerialQueue _queue;
    readonly string? _host;
    readonly int _port;
    Socket? _socket;
    /// <summary>
    /// Filled by Send and drained in order by the write thread; after CompleteAdding, frames that
    /// were already queued are still written before the loop ends.
    /// </summary>
    readonly BlockingCollection<byte[]> _outgoing = new();
    bool _finished;
    volatile bool _closing;
    /// <summary>
    /// Bytes queued but not yet fully written, including the 4-byte headers; changed with
    /// Interlocked because Send and the write thread both update it.
    /// </summary>
    int _pending;

    /// <summary>
    /// A header over 64 MiB ends the connection before any buffer is allocated.
    /// </summary>
    const int MaxMessage = 64 * 1024 * 1024;

    public Action? OnReady { get; set; }
    public Action<byte[]>? OnReceive { get; set; }
    public Action<string?>? OnClose { get; set; }
    public int PendingBytes => Volatile.Read(ref _pending);
    public string PathDescription { get; }

    public IPEndPoint? RemoteEndPoint { get; private set; }

    public string? RemoteAddress
    {
        get
        {
            var a = RemoteEndPoint?.Address;
            return a == null ? null : (a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a).ToString();
        }
    }

    /// <summary>Connect out.</summary>
    public TcpTransport(string host, int port, SerialQueue queue, string pathDescription = "Direct")
    {
        _host = host; _port = port; _queue = queue; PathDescription = pathDescription;
    }

    /// <summary>Wrap an already-accepted socket (host).</summary>
    public TcpTransport(Socket accepted, SerialQueue queue, string pathDescription)
    {
        _socket = accepted; _queue = queue; PathDescription = pathDescription;
        RemoteEndPoint = accepted.RemoteEndPoint as IPEndPoint;
    }

    /// <summary>
    /// No send delay, TCP keepalives and 4 MB socket buffers.
    /// </summary>
    public static void Configure(Socket s)
    {
        s.NoDelay = true;
        s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
        try
        {
            // First probe after 10 seconds idle, then every 5 seconds, with 4 probes, so a silent
            // peer is noticed after about 30 seconds. Platforms that refuse these options throw;
            // the catch keeps plain keepalive.
            s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 10);
            s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 5); // keepalive interval (s)
            s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 4);   // keepalive probes
        }
        catch { }
        s.SendBufferSize = 4 * 1024 * 1024;
        s.ReceiveBufferSize = 4 * 1024 * 1024;
    }

    public void Start()
    {
        // An accepted socket starts at once, on the caller's thread; an outbound one connects in
        // the background.
        if (_socket != null) { Begin(); return; }
        _ = ConnectAsync();
    }

    async Task ConnectAsync()
    {
        try
        {
            // One 12-second budget covers the name lookup and every connection attempt together.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            IPAddress[] addresses = IPAddress.TryParse(_host, out var literal)
                ? new[] { literal! }
                : await Dns.GetHostAddressesAsync(_host!, cts.Token);
            // IPv4 addresses are tried first.
            addresses = addresses.OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).ToArray();

            Exception? lastFailure = null;
            foreach (var address in addresses)
            {
                var s = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    await s.ConnectAsync(new IPEndPoint(address, _port), cts.Token);
                    _queue.Async(() =>
                    {
                        // If the transport was closed while connecting, the new socket is
                        // discarded instead of started.
                        if (_finished) { s.Dispose(); return; }
                        _socket = s;
                        RemoteEndPoint = s.RemoteEndPoint as IPEndPoint;
                        Begin();
                    });
                    return;
                }
                catch (Exception ex)
                {
                    lastFailure = ex;
                    s.Dispose();
                    // Once the budget is spent, the remaining addresses are not tried.
                    if (cts.IsCancellationRequested) break;
                }
            }
            // lastFailure is null only when the lookup returned no addresses.
            var reason = lastFailure == null ? "That address could not be found." : Describe(lastFailure);
            _queue.Async(() => Finish(reason));
        }
        catch (Exception e)
        {
            _queue.Async(() => Finish(Describe(e)));
        }
    }

    public static string Describe(Exception e) => e switch
    {
        OperationCanceledException => "The connection timed out.",
        SocketException se => se.SocketErrorCode switch
        {
            SocketError.ConnectionRefused => "The remote computer refused the connection. Check that Skylight is running and remote access is on.",
            SocketError.TimedOut => "The connection timed out.",
            SocketError.ConnectionReset => "The connection was reset.",
            SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData => "That address could not be found.",
            SocketError.NetworkUnreachable or SocketError.HostUnreachable => "The remote computer can't be reached from this network.",
            _ => se.Message,
        },
        _ => e.Message,
    };

    void Begin()
    {
        Configure(_socket!);
        // A plain thread per direction: these are blocking socket calls and
        // the thread is the cleanest way to do that; only the application
        // callbacks are marshalled onto the SerialQueue.
        new Thread(ReadLoop) { IsBackground = true, Name = "tcp-read" }.Start();
        new Thread(WriteLoop) { IsBackground = true, Name = "tcp-write" }.Start();
        // Runs on whichever thread called Begin: the queue for an outbound connection, or the
        // caller of Start for an accepted one.
        OnReady?.Invoke();
    }

    void ReadLoop()
    {
        var s = _socket!;
        var header = new byte[4];
        try
        {
            while (true)
            {
                // A zero-byte read means the peer closed the connection; this is reported as a
                // close with no reason.
                if (!ReadExactly(s, header, 4)) { _queue.Async(() => Finish(null)); return; }
                uint len = BinaryPrimitives.ReadUInt32BigEndian(header);
                // Read as unsigned, so a header with the high bit set cannot become a negative
                // size.
                if (len > MaxMessage) { _queue.Async(() => Finish("Received an oversized message.")); return; }
                var body = new byte[(int)len];
                // A zero length is a valid empty message and needs no further read.
                if (len > 0 && !ReadExactly(s, body, (int)len)) { _queue.Async(() => Finish(null)); return; }
                // Messages still queued when the transport finishes are dropped.
                _queue.Async(() => { if (!_finished) OnReceive?.Invoke(body); });
            }
        }
        catch (Exception e)
        {
            // _closing is set by Teardown, so an error caused by this side tearing the socket down
            // is not reported.
            if (!_closing) _queue.Async(() => Finish(Describe(e)));
        }
    }

    static bool ReadExactly(Socket s, byte[] buffer, int count)
    {
        int got = 0;
        while (got < count)
        {
            // Receive may return fewer bytes than asked for.
            int n = s.Receive(buffer, got, count - got, SocketFlags.None);
            if (n == 0) return false;
            got += n;
        }
        return true;
    }

    void WriteLoop()
    {
        var s = _socket!;
        try
        {
            foreach (var frame in _outgoing.GetConsumingEnumerable())
            {
                int sent = 0;
                while (sent < frame.Length)
                    sent += s.Send(frame, sent, frame.Length - sent, SocketFlags.None);
                // Decremented only after the whole frame is written, so PendingBytes includes
                // frames that are partly written.
                Interlocked.Add(ref _pending, -frame.Length);
            }
        }
        catch (Exception e)
        {
            if (!_closing) _queue.Async(() => Finish(Describe(e)));
        }
    }

    public void Send(byte[] data)
    {
        if (_finished || _closing) return;
        // The header and payload share one buffer, so each frame is queued and written as one
        // unit.
        var frame = new byte[data.Length + 4];
        BinaryPrimitives.WriteUInt32BigEndian(frame, (uint)data.Length);
        Buffer.BlockCopy(data, 0, frame, 4, data.Length);
        Interlocked.Add(ref _pending, frame.Length);
        try { _outgoing.Add(frame); } catch (InvalidOperationException) { }
    }

    public void Close()
    {
        // Closing by request: no failure reason. Only a failure path reports why, and tearing
        // the socket down here wakes the read loop, which must not then misread it as a fault.
        if (_finished) return;
        _finished = true;
        Teardown();
        var c = OnClose;
        ClearCallbacks();
        c?.Invoke(null);
    }

    void Finish(string? reason)
    {
        // Close and Finish share _finished, so OnClose fires at most once; callbacks are cleared
        // first, so nothing else is raised after it.
        if (_finished) return;
        _finished = true;
        Teardown();
        var c = OnClose;
        ClearCallbacks();
        c?.Invoke(reason);
    }

    void Teardown()
    {
        _closing = true;
        // Lets the write thread send what is already queued and then exit.
        _outgoing.CompleteAdding();
        if (_socket is { } s)
            // Allow a short grace period for the writer to flush what was queued before teardown, so a final message
            // is not cut short by Close being called right after it.
            Task.Run(async () =>
            {
                // Waits at most 20 × 15 ms, about 300 ms, for queued bytes to drain before
                // shutting the socket down.
                for (int i = 0; i < 20 && Volatile.Read(ref _pending) > 0; i++) await Task.Delay(15);
                try { s.Shutdown(SocketShutdown.Both); } catch { }
                s.Dispose();
            });
    }

    void ClearCallbacks()
    {
        OnClose = null; OnReceive = null; OnReady = null;
    }
}
