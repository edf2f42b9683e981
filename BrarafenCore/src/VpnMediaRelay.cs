using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brarafen.Core;

/// A control connection to the bridge that asks it to open a UDP relay
/// toward a peer; the bridge answers with the loopback port media is then
/// sent to.
internal sealed class VpnMediaRelay
{
    private readonly TcpTransport _control;
    private Action<IPEndPoint?>? _completion;

    /// <summary>
    /// Same loopback hello as the data path, plus udp = true to ask for a relay.
    /// </summary>
    public VpnMediaRelay(VpnBridgeEndpoint bridge, string host, int port, SerialQueue queue)
    {
        _control = new TcpTransport("127.0.0.1", bridge.Port, queue, "Direct");
        _control.OnReady = () =>
        {
            var hello = JsonSerializer.SerializeToUtf8Bytes(new
            {
                token = bridge.Token, host = host, port = port, udp = true,
            });
            _control.Send(hello);
        };
        _control.OnReceive = data =>
        {
            JsonNode? reply = null;
            try { reply = JsonNode.Parse(data); }
            catch { /* treated as failure */ }
            // A missing "udpPort" reads as 0, which then fails the range check.
            var udpPort = reply?["udpPort"]?.GetValue<int>() ?? 0;
            // Success needs "ready": true and a port from 1 to 65535.
            if (reply?["ready"]?.GetValue<bool>() == true && udpPort is > 0 and < 65536)
                Done(new IPEndPoint(IPAddress.Loopback, udpPort));
            else { Done(null); _control.Close(); }
        };
        // A close before any reply reports null. After a reply the completion is already cleared,
        // so this does nothing.
        _control.OnClose = _ => Done(null);
    }

    public void Open(Action<IPEndPoint?> completion)
    {
        _completion = completion;
        _control.Start();
    }

    public void Close()
    {
        // Cleared first, so a deliberate close never calls the completion.
        _completion = null;
        _control.Close();
    }

    private void Done(IPEndPoint? endpoint)
    {
        // Taken and cleared, so the completion runs at most once.
        var completion = _completion;
        _completion = null;
        completion?.Invoke(endpoint);
    }
}
