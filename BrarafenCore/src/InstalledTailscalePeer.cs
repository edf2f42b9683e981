namespace Brarafen.Core;


// One other device on the installed Tailscale client. The client's receive-file commands address a peer by node name, which
// is shorter, mixed-case, and easier to misread than the address it answers on; the address is the only proof of that answer.
public sealed record InstalledTailscalePeer(
    string Id,
    string Name,
    string Address,
    string OS,
    bool? Online);
