using System.Text.Json;

namespace Brarafen.Core;

// One bounded connection to this host, by TASK-2310. ConnectedAt remains the session's two-second observation; EndedAt is
// the exact connection close, so the wall clock cannot overwrite one with the other or exchange their identities.
public sealed record LocalSessionRecord(
    Guid Id,
    Guid ComputerID,
    string Name,
    string? Route,
    DateTime StartedAt,
    DateTime? ConnectedAt,
    DateTime? EndedAt,
    string? Result,
    string? Reason);
