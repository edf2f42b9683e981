namespace Brarafen.Core;

/// <summary>
/// The answer to one ListDirectory request: the folder's entries, or an error to show instead.
/// Wire layout: U32 request ID, String path, Bool has-error, [String error], U32 count, then per
/// entry String name, U8 flags (1 directory, 2 package), U64 size, U64 modified (UTC ticks).
/// </summary>
public sealed record DirectoryListing(uint RequestID, string Path, string? Error, IReadOnlyList<RemoteFileEntry> Entries)
{
    public byte[] Encode()
    {
        var w = new ByteWriter(64 + Entries.Count * 48).U32(RequestID).String(Path).Bool(Error != null);
        if (Error != null) w.String(Error);
        w.U32((uint)Entries.Count);
        foreach (var e in Entries)
            w.String(e.Name).U8((byte)((e.IsDirectory ? 1 : 0) | (e.IsPackage ? 2 : 0))).U64(e.Size)
             .U64((ulong)e.Modified.ToUniversalTime().Ticks);
        return w.ToArray();
    }

    public static DirectoryListing Decode(byte[] data)
    {
        var r = new ByteReader(data);
        uint id = r.U32();
        string path = r.String(65536);
        string? error = r.Bool() ? r.String(65536) : null;
        uint count = r.U32();
        var entries = new List<RemoteFileEntry>();
        for (int i = 0; i < count; i++)
        {
            string name = r.String(65536);
            byte flags = r.U8();
            ulong size = r.U64();
            ulong ticks = r.U64();
            if (ticks > (ulong)DateTime.MaxValue.Ticks) throw new WireException("Invalid modification time.");
            var modified = new DateTime((long)ticks, DateTimeKind.Utc);
            entries.Add(new RemoteFileEntry(name, (flags & 1) != 0, (flags & 2) != 0, size, modified));
        }
        return new DirectoryListing(id, path, error, entries);
    }
}

/// <summary>Reads a folder of this computer for the remote file browser.</summary>
public static class Directories
{
    /// <summary>Folders first, then files, each by name; a folder that can't be read gives an error listing instead of throwing.</summary>
    public static DirectoryListing Read(string path, uint requestID)
    {
        try
        {
            var folder = new DirectoryInfo(path);
            if (!folder.Exists) return new DirectoryListing(requestID, path, "That folder no longer exists.", []);
            var entries = new List<RemoteFileEntry>();
            foreach (var item in folder.EnumerateFileSystemInfos())
            {
                bool isDirectory = item is DirectoryInfo;
                entries.Add(new RemoteFileEntry(item.Name, isDirectory, false,
                    isDirectory ? 0 : (ulong)((FileInfo)item).Length, item.LastWriteTimeUtc));
            }
            return new DirectoryListing(requestID, path, null,
                entries.OrderBy(e => !e.IsDirectory).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList());
        }
        catch (UnauthorizedAccessException) { return new DirectoryListing(requestID, path, "You don't have permission to open that folder.", []); }
        catch (Exception e) { return new DirectoryListing(requestID, path, e.Message, []); }
    }
}
