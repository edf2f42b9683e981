/*
 * Keeps a capped, newest-first list of connection sessions in a JSON file, rewriting the whole
 * file through a temporary copy on each change. Begin adds a record, Connected and Finish update
 * only records not yet ended, and Records is replaced after each successful write.
 */
using System.Text.Json;

namespace Brarafen.Core;

public sealed class LocalSessionHistory {
    private readonly string _path;
    private readonly int _limit;
    public IReadOnlyList<LocalSessionRecord> Records { get; private set; }
    public LocalSessionHistory(string path, int limit = 500) {
        _path = path;
        _limit = Math.Max(1, limit);
        // A missing file gives an empty list, while a file holding JSON null throws.
        var records = File.Exists(path) ? JsonSerializer.Deserialize<List<LocalSessionRecord>>(File.ReadAllText(path)) ?? throw new InvalidDataException("Session history is invalid.") : [];
        // Unended records are marked Interrupted only in memory; the file keeps them unchanged
        // until the next save.
        Records = records.Take(_limit).Select(r => r.EndedAt.HasValue ? r : r with { Result = "Interrupted", Reason = "The previous app session ended without a recorded disconnect." }).ToList();
    }
    public Guid Begin(Guid computerID, string name, string route) {
        var id = Guid.NewGuid();
        // The new record goes first, so with the default limit of 500, adding a 501st drops the
        // oldest.
        Save(((List<LocalSessionRecord>)[new(id, computerID, name, route, DateTime.UtcNow, null, null, "Connecting", null), .. Records]).Take(_limit).ToList());
        return id;
    }
    public void Connected(Guid id) => Save(Records.Select(r => r.Id == id && r.EndedAt is null ? r with { ConnectedAt = r.ConnectedAt ?? DateTime.UtcNow, Result = "Connected" } : r).ToList());
    /// <summary>
    /// The result depends on whether Connected ran first, and reasons over 500 characters are cut
    /// to 500.
    /// </summary>
    public void Finish(Guid id, string reason) => Save(Records.Select(r => r.Id == id && r.EndedAt is null ? r with { EndedAt = DateTime.UtcNow, Result = r.ConnectedAt is null ? "Not connected" : "Ended", Reason = reason?.Length > 500 ? reason[..500] : reason } : r).ToList());
    public void Clear() => Save([]);
    public void RemoveComputer(Guid computerID) => Save(Records.Where(r => r.ComputerID != computerID).ToList());
    private void Save(List<LocalSessionRecord> records) {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(records));
        // Records changes only after the move succeeds, so a failed write leaves the in-memory
        // list as it was.
        File.Move(tmp, _path, true);
        Records = records;
    }
}
