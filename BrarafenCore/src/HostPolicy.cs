namespace Brarafen.Core;

/// <summary>Which features a viewer may use.</summary>
public sealed record HostPolicy(
    bool Audio = true,
    bool Clipboard = true,
    bool Files = true,
    bool Control = true);
