namespace Brarafen.Core;

/// <summary>Какие фичи разрешено использовать.</summary>
public sealed record HostPolicy(
    bool Audio = true,
    bool Clipboard = true,
    bool Files = true,
    bool Control = true);
