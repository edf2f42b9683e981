using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Brarafen.Core;

// One observation of the locally installed Tailscale client, and the one value the pairing picker is allowed to render. The
// client exists independently of Brarafen; the phone's diagnostic phrases are never reused here, since those concern a route
// the phone could not dial rather than a host that is not running.
public sealed record InstalledTailscaleStatus(string State, string Tailnet, IReadOnlyList<InstalledTailscalePeer> Peers)
{
    /// <summary>
    /// This is an exact, case-sensitive match. Any other state, including empty, reads as not
    /// running.
    /// </summary>
    public bool IsRunning => State == "Running";

    public static InstalledTailscaleStatus Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // Missing or non-string fields read as empty, so only malformed JSON makes Parse throw.
        string Text(JsonElement item, string key) =>
            item.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
        var state = Text(root, "BackendState");
        var tailnet = root.TryGetProperty("CurrentTailnet", out var currentTailnet) && currentTailnet.ValueKind == JsonValueKind.Object
            ? Text(currentTailnet, "Name") : "";

        var peers = new List<InstalledTailscalePeer>();
        // Peer keys are node keys. The published Status model exposes the stable node ID and the device's Tailscale address
        // as fields; that address is the only destination accepted for the receive-file command.
        if (root.TryGetProperty("Peer", out var peerMap) && peerMap.ValueKind == JsonValueKind.Object)
        {
            foreach (var entry in peerMap.EnumerateObject())
            {
                var item = entry.Value;
                if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("TailscaleIPs", out var addresses) ||
                    addresses.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }
                // The first string that passes IsTailscaleAddress is used. A peer with none is
                // dropped entirely.
                var address = addresses.EnumerateArray()
                    .Where(value => value.ValueKind == JsonValueKind.String).Select(value => value.GetString()!)
                    .FirstOrDefault(IsTailscaleAddress);
                if (address is null)
                {
                    continue;
                }
                var id = Text(item, "ID");
                if (id.Length == 0)
                {
                    // Without an ID, the map key stands in so the id is never empty.
                    id = entry.Name;
                }
                var name = Text(item, "HostName");
                if (name.Length == 0)
                {
                    // The trailing root dot is removed, for example "box.example.ts.net." becomes
                    // "box.example.ts.net".
                    name = Text(item, "DNSName").TrimEnd('.');
                }
                // Null means unknown: the field is absent or not a boolean.
                bool? online = item.TryGetProperty("Online", out var reachable) &&
                    reachable.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? reachable.GetBoolean() : null;
                // The address doubles as the name, so the picker never shows an empty label.
                peers.Add(new(id, name.Length > 0 ? name : address, address, Text(item, "OS"), online));
            }
        }
        // Ordinal id breaks ties between equal names, so the order stays stable across refreshes.
        return new(state, tailnet, peers.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.Id, StringComparer.Ordinal).ToList());
    }

    public static bool IsTailscaleAddress(string address)
    {
        if (!IPAddress.TryParse(address, out var ip))
        {
            return false;
        }
        var bytes = ip.GetAddressBytes();
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            return bytes[0] == 100 && bytes[1] is >= 64 and <= 127;
        }
        // IPv4-mapped IPv6 forms start with zero bytes and are rejected.
        return ip.AddressFamily == AddressFamily.InterNetworkV6 &&
               bytes[0] == 0xfd && bytes[1] == 0x7a && bytes[2] == 0x11 && bytes[3] == 0x5c && bytes[4] == 0xa1 && bytes[5] == 0xe0;
    }
}
