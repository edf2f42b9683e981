/*
 * Tunnels a connection through a local bridge: a TCP link to loopback sends a JSON hello with the
 * token, host and port, waits for one JSON reply, then passes bytes straight through. Finish is
 * the single exit for bridge errors, the timeout and local close, and it reports the reason once.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brarafen.Core;

public sealed class VpnTransport : ITransport
{
    private readonly TcpTransport _inner;
    private readonly VpnBridgeEndpoint _bridge;
    private readonly string _host;
    private readonly int _port;
    private readonly SerialQueue _queue;

    public string PathDescription => "Private network";
    public Action? OnReady { get; set; }
    public Action<byte[]>? OnReceive { get; set; }
    public Action<string?>? OnClose { get; set; }
    public int PendingBytes => _inner.PendingBytes;
    public string? RemoteAddress => null;

    private bool _ready, _finished;

    public VpnTransport(string host, int port, VpnBridgeEndpoint bridge, SerialQueue queue)
    {
        _host = host; _port = port; _bridge = bridge; _queue = queue;
        _inner = new TcpTransport("127.0.0.1", bridge.Port, queue, "Direct");
    }

    public void Start()
    {
        _inner.OnReady = () =>
        {
            var hello = JsonSerializer.SerializeToUtf8Bytes(new
            {
                token = _bridge.Token, host = _host, port = _port
            });
            _inner.Send(hello);
        };
        _inner.OnReceive = OnBridgeReply;
        _inner.OnClose = reason => Finish(reason);
        _inner.Start();
        // If the bridge hasn't answered ready by the time this delayed check runs, the attempt
        // ends with a timeout reason.
        _queue.After(20,
            () => { if (!_ready && !_finished) Finish("The private connection timed out. Check both computers are signed in and online."); });
    }

    private void OnBridgeReply(byte[] data)
    {
        if (_finished) return;
        if (_ready) { OnReceive?.Invoke(data); return; }
        // The bridge's single reply, then nothing until our payload.
        JsonNode? reply = null;
        // A reply over 4096 bytes or unparsable JSON leaves reply null, and the check below treats
        // that as failure, using the bridge's error text when there is one.
        try { if (data.Length <= 4096) reply = JsonNode.Parse(data); }
        catch { /* treat as failure */ }
        if (reply?["ready"]?.GetValue<bool>() != true)
        {
            Finish(reply?["error"]?.GetValue<string>() ?? "The private network could not connect.");
            return;
        }
        _ready = true;                        // sockets cross 1:1 from here on
        OnReady?.Invoke();
    }

    /// <summary>
    /// Data sent before the bridge's ready reply is dropped.
    /// </summary>
    public void Send(byte[] data) { if (_ready && !_finished) _inner.Send(data); }

    public void Close() => Finish(null);

    private void Finish(string? reason)
    {
        if (_finished) return;
        _finished = true;
        _inner.OnClose = null;
        _inner.Close();
        var closed = OnClose;
        // The handlers are cleared before the close callback runs, so nothing reaches the owner
        // after it is told of the close.
        OnReady = null;
        OnReceive = null;
        OnClose = null;
        closed?.Invoke(reason);
    }
}
