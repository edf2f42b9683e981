// Stand-in for brarafen-network.exe, the Tailscale node bundled with Skylight. The real helper is a
// Tailscale node with its coordination server; this one only does what Skylight asks of it, on
// this machine alone. It speaks PrivateNetwork's protocol (see PrivateNetwork.cs): a config line on
// stdin, status lines on stdout, commands on stdin. Sign-in is a visit to a local URL; the node's
// address is in 127.0.0.0/8; its peers are the other helpers running on this machine, found through
// a shared folder; its bridge forwards a connection for a peer to that peer's Skylight port. No
// other address is ever used. It exits when stdin closes.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brarafen.Network;

static class Program
{
    static readonly object Gate = new();
    static readonly string Registry = Path.Combine(Path.GetTempPath(), "brarafen-network");
    static JsonNode Config = new JsonObject();
    static string State = "Starting", Address = "", Login = "";
    static string? AuthUrl;
    static int BridgePort;
    static TcpListener? SignIn;

    static string SignedInFile => Path.Combine((string)Config["stateDir"]!, "signed-in");
    /// <summary>The current one-time sign-in URL, where a person can read it, as the real helper prints it.</summary>
    static string LoginUrlFile => Path.Combine((string)Config["stateDir"]!, "login-url.txt");

    static int Main()
    {
        var line = Console.In.ReadLine();
        if (line == null) return 1;
        Config = JsonNode.Parse(line)!;
        Directory.CreateDirectory((string)Config["stateDir"]!);
        Directory.CreateDirectory(Registry);
        var bridge = new TcpListener(IPAddress.Loopback, 0);
        bridge.Start();
        BridgePort = ((IPEndPoint)bridge.LocalEndpoint).Port;
        new Thread(() => Accept(bridge)) { IsBackground = true }.Start();
        new Thread(Heartbeat) { IsBackground = true }.Start();
        lock (Gate) { if (File.Exists(SignedInFile)) Running(); else NeedsLogin(); }

        while ((line = Console.In.ReadLine()) != null)
        {
            string? command = null;
            try { command = (string?)JsonNode.Parse(line)?["cmd"]; } catch (JsonException) { }
            lock (Gate)
            {
                if (command == "login" && State != "Running") NeedsLogin();
                else if (command == "logout") { File.Delete(SignedInFile); Unregister(); NeedsLogin(); }
                else if (command == "shutdown")
                {
                    Unregister();
                    // An ephemeral node is deleted from the network as it goes.
                    if ((bool?)Config["ephemeral"] == true) { File.Delete(SignedInFile); State = "Removed"; Report(); }
                    return 0;
                }
            }
        }
        Unregister();
        return 0;
    }

    /// <summary>Serves a one-time sign-in page on loopback; visiting it signs the node in.</summary>
    static void NeedsLogin()
    {
        SignIn?.Stop();
        var listener = SignIn = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Login = Guid.NewGuid().ToString("N");
        AuthUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/login/{Login}";
        File.WriteAllText(LoginUrlFile, AuthUrl + "\n");
        State = "NeedsLogin";
        Report();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    using var client = listener.AcceptTcpClient();
                    var stream = client.GetStream();
                    var request = new StreamReader(stream).ReadLine() ?? "";
                    bool ok;
                    lock (Gate)
                    {
                        ok = request.Contains("/login/" + Login) && State == "NeedsLogin";
                        if (ok) { File.WriteAllText(SignedInFile, DateTime.UtcNow.ToString("O")); Running(); }
                    }
                    var body = Encoding.UTF8.GetBytes(ok ? "Signed in. You can close this page." : "This sign-in link has expired.");
                    var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {(ok ? "200 OK" : "404 Not Found")}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(body, 0, body.Length);
                    if (ok) { listener.Stop(); return; }
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }) { IsBackground = true }.Start();
    }

    static void Running()
    {
        AuthUrl = null;
        File.Delete(LoginUrlFile);
        // One address a node: 127.100.x.y from the node's name and state folder.
        uint hash = 2166136261;
        foreach (char c in (string)Config["hostname"]! + (string)Config["stateDir"]!) hash = (hash ^ c) * 16777619;
        Address = $"127.100.{hash >> 8 & 255}.{(hash & 254) + 1}";
        State = "Running";
        Register();
        Report();
    }

    /// <summary>The peer file: who this node is and where its Skylight listens, renewed every two seconds while running.</summary>
    static void Register()
    {
        var entry = new JsonObject
        {
            ["hostID"] = (string?)Config["hostID"] ?? "", ["name"] = (string)Config["hostname"]!, ["address"] = Address,
            ["localPort"] = (int?)Config["localPort"] ?? 0, ["provider"] = (string?)Config["provider"] ?? "tailscale",
            ["seen"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
        File.WriteAllText(Path.Combine(Registry, Address + ".json"), entry.ToJsonString());
    }

    static void Unregister()
    {
        if (Address.Length > 0) File.Delete(Path.Combine(Registry, Address + ".json"));
        Address = "";
    }

    static List<JsonNode> Peers()
    {
        var peers = new List<JsonNode>();
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var file in Directory.GetFiles(Registry, "*.json"))
        {
            try
            {
                var p = JsonNode.Parse(File.ReadAllText(file))!;
                if ((string)p["address"]! == Address || (string?)p["provider"] != ((string?)Config["provider"] ?? "tailscale")) continue;
                long age = now - (long)p["seen"]!;
                // Gone for five minutes: no longer listed at all.
                if (age > 300_000) continue;
                p["online"] = age < 10_000;
                peers.Add(p);
            }
            catch (Exception e) when (e is IOException or JsonException or InvalidOperationException) { }
        }
        return peers;
    }

    static void Heartbeat()
    {
        string last = "";
        while (true)
        {
            Thread.Sleep(2000);
            lock (Gate)
            {
                if (State != "Running") continue;
                Register();
                var peers = string.Join(",", Peers().Select(p => p.ToJsonString()));
                if (peers != last) { last = peers; Report(); }
            }
        }
    }

    static void Report()
    {
        var status = new JsonObject
        {
            ["state"] = State, ["authURL"] = AuthUrl, ["address"] = State == "Running" ? Address : null,
            ["bridgePort"] = BridgePort,
            ["peers"] = new JsonArray(State == "Running" ? Peers().Select(p => (JsonNode?)p.DeepClone()).ToArray() : []),
        };
        Console.Out.WriteLine(status.ToJsonString());
        Console.Out.Flush();
    }

    /// <summary>
    /// The loopback bridge. A connection opens with one length-prefixed JSON hello (token, host,
    /// port, udp) and gets one length-prefixed JSON reply; a stream then carries bytes both ways to
    /// the peer's Skylight port, and a UDP request gets a relay port instead.
    /// </summary>
    static void Accept(TcpListener bridge)
    {
        while (true)
        {
            var client = bridge.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            JsonNode? hello = null;
            try { hello = JsonNode.Parse(ReadFrame(stream)); } catch (Exception e) when (e is IOException or JsonException) { return; }
            string host = (string?)hello?["host"] ?? "";
            JsonNode? peer;
            lock (Gate) peer = State == "Running" && (string?)hello?["token"] == (string)Config["token"]! ? Peers().FirstOrDefault(p => (string)p["address"]! == host || (string)p["name"]! == host) : null;
            if (peer == null || (bool)peer["online"]! == false)
            {
                WriteFrame(stream, new JsonObject { ["ready"] = false, ["error"] = peer == null ? $"{host} isn't on your private network." : $"{host} is offline." });
                return;
            }
            var target = new IPEndPoint(IPAddress.Loopback, (int)peer["localPort"]!);
            if ((bool?)hello!["udp"] == true) { Relay(stream, target); return; }
            using var upstream = new TcpClient();
            try { upstream.Connect(target); }
            catch (SocketException) { WriteFrame(stream, new JsonObject { ["ready"] = false, ["error"] = $"Skylight isn't answering on {host}." }); return; }
            WriteFrame(stream, new JsonObject { ["ready"] = true });
            var back = new Thread(() => Copy(upstream.GetStream(), stream, client)) { IsBackground = true };
            back.Start();
            Copy(stream, upstream.GetStream(), upstream);
            back.Join();
        }
    }

    /// <summary>Datagrams from the local side go to the peer's port, and the peer's answers come back, until the control connection closes.</summary>
    static void Relay(NetworkStream control, IPEndPoint target)
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        IPEndPoint? local = null;
        WriteFrame(control, new JsonObject { ["ready"] = true, ["udpPort"] = ((IPEndPoint)udp.Client.LocalEndPoint).Port });
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    var datagram = udp.Receive(ref from);
                    if (from.Equals(target)) { if (local != null) udp.Send(datagram, datagram.Length, local); }
                    else { local = from; udp.Send(datagram, datagram.Length, target); }
                }
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
        }) { IsBackground = true }.Start();
        try { while (control.Read(new byte[256], 0, 256) > 0) { } } catch (IOException) { }
    }

    static void Copy(Stream from, Stream to, TcpClient toClient)
    {
        var buffer = new byte[65536];
        try { int n; while ((n = from.Read(buffer, 0, buffer.Length)) > 0) to.Write(buffer, 0, n); }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        try { toClient.Client.Shutdown(SocketShutdown.Send); } catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
    }

    static byte[] ReadFrame(Stream s)
    {
        var header = ReadExactly(s, 4);
        int length = header[0] << 24 | header[1] << 16 | header[2] << 8 | header[3];
        if (length is < 0 or > 4096) throw new IOException("The hello is too long.");
        return ReadExactly(s, length);
    }

    static byte[] ReadExactly(Stream s, int count)
    {
        var data = new byte[count];
        for (int got = 0, n; got < count; got += n)
            if ((n = s.Read(data, got, count - got)) == 0) throw new IOException("The connection closed.");
        return data;
    }

    static void WriteFrame(Stream s, JsonNode reply)
    {
        var body = Encoding.UTF8.GetBytes(reply.ToJsonString());
        s.Write([(byte)(body.Length >> 24), (byte)(body.Length >> 16), (byte)(body.Length >> 8), (byte)body.Length], 0, 4);
        s.Write(body, 0, body.Length);
    }
}
