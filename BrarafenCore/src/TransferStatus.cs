namespace Brarafen.Core;

/// <summary>One moment of a file transfer: how far it has got, and which stage it is in.</summary>
/// <param name="Id">the transfer's own number.</param>
/// <param name="Name">what the file is called.</param>
/// <param name="Incoming">true for a file the peer sent us, false for one we send.</param>
/// <param name="Progress">0–1 of the bytes.</param>
/// <param name="Phase">which stage the pipeline is in.</param>
/// <param name="Message">the failure's text; empty otherwise.</param>
/// <param name="SavedPath">where an incoming file landed; null by default.</param>
public sealed record TransferStatus(
    uint Id,
    string Name,
    bool Incoming,
    double Progress,
    TransferPhase Phase,
    string Message = "",
    string SavedPath = null) { }

/// <summary>The viewer's picture statistics.</summary>
/// <param name="Fps">frames per second.</param>
/// <param name="MegabitsPerSecond">throughput in megabits per second.</param>
/// <param name="RoundTripMs">control round trip in milliseconds.</param>
/// <param name="Width">decoded width.</param>
/// <param name="Height">decoded height.</param>
/// <param name="Path">how frame bytes reached us.</param>
/// <param name="Udp">whether UDP is in use.</param>
public sealed record ViewerStats(
    int Fps,
    double MegabitsPerSecond,
    double RoundTripMs,
    int Width,
    int Height,
    string Path,
    bool Udp);
