/*
 * Advertises this computer and finds others over multicast DNS, using one UDP socket on port 5353
 * shared by both roles. Advertise and StopAdvertising multicast an announcement (TTL 0 for a
 * goodbye), and any query for the service type gets the announcement again. Browse marks browsing
 * and sends a query. Handle parses responses into _heard (per instance and host ID) and _addresses
 * (A records). Publish lists the entries whose SRV is live and whose target address is known, and
 * raises OnChange when that list changes. Open creates the socket, a receive thread and a
 * one-second timer on the first Advertise or Browse. _lock guards all state, and OnChange is
 * raised outside it.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace Brarafen.Core;

/// <summary>
/// Nearby computers over multicast DNS service discovery (RFC 6762/6763), only as much as Skylight
/// needs: this PC's one service of type <see cref="Skylight.BonjourType"/> (PTR, SRV, TXT "id=" with
/// the host ID, and A records), answers to queries for that type, a goodbye when advertising stops,
/// and a browser whose entries expire with their TTL. OnChange carries the whole list and may be
/// raised on any thread.
/// </summary>
public sealed class Mdns : IDisposable
{
    /// <summary>
    /// Name is the instance label without the service-type suffix; Address is an IPv4 address in
    /// text form.
    /// </summary>
    public sealed record Service(string Name, string HostID, string Address, int Port);

    public Action<IReadOnlyList<Service>>? OnChange;

    const int Port = 5353;
    /// <summary>
    /// Announcements carry a 120-second TTL; the browser asks again every 30 seconds, well before
    /// entries expire.
    /// </summary>
    const uint Ttl = 120;
    /// <summary>
    /// The cache-flush bit is set on the unique records (SRV, TXT and A) but not on the shared PTR
    /// record.
    /// </summary>
    const ushort TypeA = 1, TypePtr = 12, TypeTxt = 16, TypeSrv = 33, ClassIn = 1, CacheFlush = 0x8000;
    /// <summary>
    /// The standard IPv4 multicast group for mDNS.
    /// </summary>
    static readonly IPEndPoint Group = new(IPAddress.Parse("224.0.0.251"), Port);
    static readonly string ServiceType = Skylight.BonjourType + ".local";

    readonly object _lock = new();
    Socket? _socket;
    (string Instance, string Target, int Port, string HostID)? _advertised;
    bool _browsing, _disposed;
    Timer? _timer;
    int _ticks;

    /// <summary>What was heard, by instance name and host ID, so two PCs of one name are both kept; each record keeps its own expiry.</summary>
    readonly Dictionary<(string Instance, string HostID), Heard> _heard = new();
    /// <summary>
    /// Host name to IPv4 address, taken from A records and looked up through each entry's SRV
    /// target.
    /// </summary>
    readonly Dictionary<string, (IPAddress Address, DateTime Expires)> _addresses = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The last list published, so that OnChange fires only on a change.
    /// </summary>
    IReadOnlyList<Service> _last = [];

    sealed class Heard
    {
        /// <summary>
        /// SrvExpires stays at its default until an SRV record is heard for the entry.
        /// </summary>
        public DateTime PtrExpires, SrvExpires;
        public string Target = "";
        public int Port;
        public string Instance = "", HostID = "";
        public IPAddress? Source;
    }

    public void Advertise(string hostName, int port, string hostID)
    {
        lock (_lock)
        {
            // A goodbye for the old name, port or ID goes out before the change; it must come
            // first because Announcement reads _advertised.
            if (_advertised is { } old && (old.Instance != Label(hostName) || old.Port != port || old.HostID != hostID)) Send(Announcement(0));
            // The target host name comes from the host ID, so two PCs with the same name announce
            // different targets.
            _advertised = (Label(hostName), "skylight-" + Label(hostID) + ".local", port, hostID);
            Open();
            Send(Announcement(Ttl));
        }
    }

    public void StopAdvertising()
    {
        lock (_lock)
        {
            if (_advertised == null) return;
            Send(Announcement(0));
            _advertised = null;
        }
    }

    public void Browse()
    {
        lock (_lock)
        {
            _browsing = true;
            Open();
            Send(Query());
        }
    }

    public void StopBrowsing()
    {
        lock (_lock)
        {
            _browsing = false;
            // Clearing raises no OnChange; resetting _last means the next browse publishes its
            // results afresh.
            _heard.Clear();
            _addresses.Clear();
            _last = [];
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            // The goodbye is built before _advertised is cleared and sent before the socket is
            // closed, since Announcement and Send need both.
            if (_advertised != null) Send(Announcement(0));
            _disposed = true;
            _advertised = null;
            _browsing = false;
            _timer?.Dispose();
            _socket?.Close();
            _socket = null;
        }
    }

    /// <summary>A DNS label: at most 63 bytes of UTF-8, without dots.</summary>
    static string Label(string text)
    {
        // Dots would split the label, so "My.PC" becomes "My-PC". Characters are dropped from the
        // end until the text fits in 63 UTF-8 bytes, and an empty result becomes "Skylight".
        var s = text.Replace('.', '-').Trim();
        while (Encoding.UTF8.GetByteCount(s) > 63) s = s[..^1];
        return s.Length == 0 ? "Skylight" : s;
    }

    void Open()
    {
        // If opening fails, _socket stays null, sends do nothing, and the next Advertise or Browse
        // tries again.
        if (_socket != null || _disposed) return;
        try
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Other responders on this computer share the port.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(new IPEndPoint(IPAddress.Any, Port));
            // The group is joined on the default interface chosen by the system.
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(Group.Address, IPAddress.Any));
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);
            // Loopback lets a browser on this computer hear this computer's own announcements.
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, true);
            _socket = socket;
            new Thread(() => ReceiveLoop(socket)) { IsBackground = true, Name = "mdns" }.Start();
            _timer = new Timer(_ => Tick(), null, 1000, 1000);
        }
        catch (Exception e) { Log.Error("mDNS: " + e.Message); }
    }

    void Send(byte[] message)
    {
        // With no socket, sending does nothing.
        try { _socket?.SendTo(message, Group); }
        catch (Exception e) { Log.Error("mDNS send: " + e.Message); }
    }

    /// <summary>Every second: expired entries go; every 30 s the browser asks again, before entries can run out.</summary>
    void Tick()
    {
        lock (_lock)
        {
            if (_disposed) return;
            // _ticks advances only while browsing, so a query goes out on every 30th browsing
            // second.
            if (_browsing && ++_ticks % 30 == 0) Send(Query());
        }
        // Publish runs every second even when nothing arrives, so expired entries disappear on
        // time.
        Publish();
    }

    /// <summary>
    /// Header with ID 0, flags 0 and one question, followed by the PTR question for the service
    /// type in class IN.
    /// </summary>
    static byte[] Query() =>
        Name(new ByteWriter(64).U16(0).U16(0).U16(1).U16(0).U16(0).U16(0), ServiceType).U16(TypePtr).U16(ClassIn).ToArray();

    byte[] Announcement(uint ttl)
    {
        var (instance, target, port, hostID) = _advertised!.Value;
        var full = instance + "." + ServiceType;
        var addresses = LocalAddresses();
        // Flags 0x8400 mark an authoritative response. There are no questions, and the answers are
        // PTR, SRV, TXT and one A record per address.
        var w = new ByteWriter(256).U16(0).U16(0x8400).U16(0).U16((ushort)(3 + addresses.Count)).U16(0).U16(0);
        Name(w, ServiceType).U16(TypePtr).U16(ClassIn).U32(ttl);
        Rdata(w, Name(new ByteWriter(64), full));
        Name(w, full).U16(TypeSrv).U16(ClassIn | CacheFlush).U32(ttl);
        // SRV data: priority 0 and weight 0, then the port, then the target host name.
        Rdata(w, Name(new ByteWriter(64).U16(0).U16(0).U16((ushort)port), target));
        Name(w, full).U16(TypeTxt).U16(ClassIn | CacheFlush).U32(ttl);
        var txt = Encoding.UTF8.GetBytes("id=" + hostID);
        // TXT data is a single length-prefixed string.
        Rdata(w, new ByteWriter(64).U8((byte)txt.Length).Raw(txt));
        foreach (var a in addresses)
        {
            Name(w, target).U16(TypeA).U16(ClassIn | CacheFlush).U32(ttl);
            Rdata(w, new ByteWriter(4).Raw(a.GetAddressBytes()));
        }
        return w.ToArray();
    }

    static ByteWriter Name(ByteWriter w, string name)
    {
        // Labels are written uncompressed, each prefixed by its byte length and ended by a zero
        // byte: "a.local" becomes 1 'a' 5 'local' 0.
        foreach (var label in name.Split('.'))
        {
            var bytes = Encoding.UTF8.GetBytes(label);
            w.U8((byte)bytes.Length).Raw(bytes);
        }
        return w.U8(0);
    }

    static void Rdata(ByteWriter w, ByteWriter data)
    {
        var bytes = data.ToArray();
        // Record data is prefixed by its 16-bit length.
        w.U16((ushort)bytes.Length).Raw(bytes);
    }

    /// <summary>This computer's IPv4 addresses on interfaces that are up; loopback only when there is nothing else.</summary>
    static List<IPAddress> LocalAddresses()
    {
        var all = new List<IPAddress>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                if (nic.OperationalStatus != OperationalStatus.Down)
                    all.AddRange(nic.GetIPProperties().UnicastAddresses.Select(u => u.Address).Where(a => a.AddressFamily == AddressFamily.InterNetwork));
        }
        catch { }
        // Loopback is dropped and duplicates across interfaces are removed; loopback is used only
        // when nothing else remains.
        var outside = all.Where(a => !IPAddress.IsLoopback(a)).Distinct().ToList();
        return outside.Count > 0 ? outside : [IPAddress.Loopback];
    }

    void ReceiveLoop(Socket socket)
    {
        var buffer = new byte[9000];
        while (true)
        {
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            int n;
            try { n = socket.ReceiveFrom(buffer, ref from); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { lock (_lock) if (_socket != socket) return; continue; }
            // The datagram is copied out of the shared buffer. A malformed message is skipped and
            // the loop carries on.
            try { Handle(buffer.AsSpan(0, n).ToArray(), ((IPEndPoint)from).Address); }
            catch (WireException) { }
        }
    }

    void Handle(byte[] m, IPAddress source)
    {
        var p = new Parser(m);
        p.Skip(2);
        // The top bit of the flags word separates responses from queries.
        bool response = (p.U16() & 0x8000) != 0;
        // Answer, authority and additional records are counted together and read as one run of
        // records.
        int questions = p.U16(), answers = p.U16() + p.U16() + p.U16();
        if (!response)
        {
            bool asked = false;
            for (int i = 0; i < questions; i++)
            {
                var name = p.Name();
                var type = p.U16();
                p.Skip(2);
                // Type 255 is a query for any type; the name is compared case-insensitively.
                asked |= (type == TypePtr || type == 255) && string.Equals(name, ServiceType, StringComparison.OrdinalIgnoreCase);
            }
            // The reply is a full multicast announcement, sent only while advertising.
            lock (_lock) if (asked && _advertised != null) Send(Announcement(Ttl));
            return;
        }
        // A question is its name followed by four bytes of type and class.
        for (int i = 0; i < questions; i++) { p.Name(); p.Skip(4); }
        var now = DateTime.UtcNow;
        // An announcement carries its instance's PTR, SRV and TXT together: the host IDs of its TXT
        // records are read first, so that each record goes to the entry of its name and ID.
        var ids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int first = p.Position;
        for (int i = 0; i < answers; i++)
        {
            var name = p.Name();
            ushort type = p.U16();
            // Skips the class and the TTL.
            p.Skip(6);
            int length = p.U16(), end = p.Position + length;
            // The TXT data of our instances is read as a series of length-prefixed strings up to
            // the end of the record.
            while (type == TypeTxt && IsOurs(name) && p.Position < end)
            {
                var entry = Encoding.UTF8.GetString(p.Bytes(p.U8()));
                if (entry.StartsWith("id=", StringComparison.Ordinal)) ids[name] = entry[3..];
            }
            // Jumping to the record's end keeps the parser aligned whatever was read inside it.
            p.Position = end;
        }
        p.Position = first;
        lock (_lock)
        {
            // Responses are ignored while not browsing.
            if (!_browsing) return;
            for (int i = 0; i < answers; i++)
            {
                var name = p.Name();
                ushort type = p.U16();
                p.Skip(2);
                // A goodbye's TTL of 0 makes the record expire at once, so the next Publish drops
                // it.
                var expires = now.AddSeconds(p.U32());
                int length = p.U16(), end = p.Position + length;
                switch (type)
                {
                    case TypePtr when string.Equals(name, ServiceType, StringComparison.OrdinalIgnoreCase):
                        // The PTR data is the instance name; its entry is keyed with the host ID
                        // found in this message's TXT records.
                        Entry(p.Name(), ids).PtrExpires = expires;
                        break;
                    case TypeSrv when IsOurs(name):
                        var srv = Entry(name, ids);
                        p.Skip(4);
                        srv.Port = p.U16();
                        srv.Target = p.Name();
                        srv.SrvExpires = expires;
                        srv.Source = source;
                        break;
                    // Only A records with 4 bytes of data are used.
                    case TypeA when length == 4:
                        var address = new IPAddress(p.Bytes(4));
                        // Of several addresses, the one the answer came from is kept: it is known to reach us.
                        if (!_addresses.TryGetValue(name, out var known) || known.Address.Equals(address) || address.Equals(source) || known.Expires <= now)
                            _addresses[name] = (address, expires);
                        break;
                }
                p.Position = end;
            }
        }
        Publish();
    }

    static bool IsOurs(string name) => name.EndsWith("." + ServiceType, StringComparison.OrdinalIgnoreCase);

    Heard Entry(string instance, Dictionary<string, string> ids)
    {
        // Instances are keyed in lower case. A message without a TXT record gives an empty host
        // ID, which is kept as a separate entry.
        var key = (instance.ToLowerInvariant(), ids.TryGetValue(instance, out var id) ? id : "");
        if (!_heard.TryGetValue(key, out var h)) _heard[key] = h = new Heard { Instance = instance, HostID = key.Item2 };
        return h;
    }

    /// <summary>Drops what has expired and raises OnChange when the resolved list differs from the last one.</summary>
    void Publish()
    {
        IReadOnlyList<Service> list;
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            // An entry goes once its PTR has expired (or was never heard), or once its SRV was
            // heard and has since expired.
            foreach (var gone in _heard.Where(h => h.Value.PtrExpires <= now || h.Value.SrvExpires <= now && h.Value.SrvExpires != default).Select(h => h.Key).ToList())
                _heard.Remove(gone);
            foreach (var gone in _addresses.Where(a => a.Value.Expires <= now).Select(a => a.Key).ToList())
                _addresses.Remove(gone);
            // Only entries with a live SRV record and a known target address are listed, and the
            // service-type suffix is cut from the instance name.
            list = _heard
                .Where(h => h.Value.SrvExpires > now && _addresses.ContainsKey(h.Value.Target))
                .Select(h => new Service(h.Value.Instance[..^(ServiceType.Length + 1)], h.Value.HostID, _addresses[h.Value.Target].Address.ToString(), h.Value.Port))
                .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
            // The records compare by value, so an unchanged list raises nothing.
            if (list.SequenceEqual(_last)) return;
            _last = list;
        }
        OnChange?.Invoke(list);
    }

    /// <summary>Reads DNS messages, following name compression pointers; every bad read throws WireException.</summary>
    sealed class Parser(byte[] m)
    {
        public int Position;

        public byte[] Bytes(int n)
        {
            // Rejects a negative count or a read that would run past the end of the message.
            if (n < 0 || Position + n > m.Length) throw new WireException("Truncated mDNS message.");
            var b = m.AsSpan(Position, n).ToArray();
            Position += n;
            return b;
        }

        public void Skip(int n) => Bytes(n);
        public byte U8() => Bytes(1)[0];
        /// <summary>
        /// DNS fields are big-endian.
        /// </summary>
        public ushort U16() { var b = Bytes(2); return (ushort)(b[0] << 8 | b[1]); }
        public uint U32() { var b = Bytes(4); return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]); }

        public string Name()
        {
            var labels = new List<string>();
            // Allowing at most 16 pointer jumps keeps a pointer loop from running forever.
            int at = Position, jumps = 0;
            bool jumped = false;
            while (true)
            {
                if (at >= m.Length) throw new WireException("Truncated mDNS name.");
                int length = m[at];
                if ((length & 0xC0) == 0xC0)
                {
                    if (at + 1 >= m.Length || ++jumps > 16) throw new WireException("Bad mDNS name pointer.");
                    // Reading resumes after the first pointer's two bytes; later jumps do not move
                    // Position.
                    if (!jumped) Position = at + 2;
                    jumped = true;
                    // A pointer's offset is the low 14 bits of its two bytes.
                    at = (length & 0x3F) << 8 | m[at + 1];
                    continue;
                }
                if (length == 0) { if (!jumped) Position = at + 1; break; }
                if (at + 1 + length > m.Length) throw new WireException("Truncated mDNS label.");
                labels.Add(Encoding.UTF8.GetString(m, at + 1, length));
                at += 1 + length;
            }
            return string.Join(".", labels);
        }
    }
}
