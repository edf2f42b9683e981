using System.IO.Compression;

namespace Brarafen.Core;

/// <summary>Zip + save logic for file and folder transfer.</summary>
public static class FileTransfer
{
    public const long MaxFolderBytes = 4L * 1024 * 1024 * 1024;
    public const long SpareBytes = 1024L * 1024 * 1024;

    /// <summary>Null if the folder can be prepared; otherwise the reason it can't (over the limit or not enough free space).</summary>
    public static string? CheckFolderSize(long folderBytes, long freeBytes)
    {
        if (folderBytes > MaxFolderBytes) return "That folder is larger than 4 GB, which is too big to send.";
        // Keeps 1 GB spare. With 3 GB free, up to 2 GB is allowed; with under 1 GB free, every
        // folder is refused.
        if (folderBytes > freeBytes - SpareBytes) return "This PC doesn't have enough free space to prepare that folder.";
        return null;
    }

    /// <summary>Either the path itself, or a temporary zip the caller MUST delete after the transfer.</summary>
    public sealed record Prepared(string File, string Name, bool Temporary);

    /// <summary>Prepare a file or folder for sending. Folders are zipped into a fresh per-attempt
    /// directory; <see cref="Prepared.Temporary"/> tells the caller to clean it up afterwards.</summary>
    public static Prepared Prepare(string path, IEnumerable<string>? protectedRoots = null)
    {
        var protectedList = (protectedRoots ?? ProtectedPaths.DefaultRoots()).ToList();
        if (ProtectedPaths.IsProtected(path, protectedList))
            throw new IOException("That folder is protected and can't be shared.");

        // Single files are sent in place and must not be deleted afterwards.
        if (File.Exists(path)) return new Prepared(path, Path.GetFileName(path), false);
        if (!Directory.Exists(path)) throw new IOException("“" + Path.GetFileName(path) + "” no longer exists.");

        var folderName = new DirectoryInfo(path).Name;
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true, IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };
        var entries = new List<(string Source, string Entry, long Bytes)>();
        var totalBytes = 0L;
        var fullPath = Path.GetFullPath(path);
        foreach (var file in new DirectoryInfo(fullPath).EnumerateFiles("*", options))
        {
            // Protected folders nested inside the shared folder are left out of the zip.
            if (protectedList.Any(root => ProtectedPaths.IsInside(file.FullName, Path.GetFullPath(root)))) continue;
            totalBytes += file.Length;
            // Stops enumerating once over the limit. The total then exceeds MaxFolderBytes, so
            // CheckFolderSize refuses the folder.
            if (totalBytes > MaxFolderBytes) break;
            // Entry names sit under the folder name with forward slashes, e.g. "Photos/2x/a.jpg".
            entries.Add((file.FullName, folderName + "/" + Path.GetRelativePath(fullPath, file.FullName).Replace('\\', '/'), file.Length));
        }

        // A fresh directory under the temp folder for each attempt.
        var outDir = Path.Combine(Path.GetTempPath(), "SkylightOut-" + Guid.NewGuid().ToString("N"));
        long? tempFree;
        try { tempFree = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Path.GetTempPath()))!).AvailableFreeSpace; }
        catch { tempFree = long.MaxValue; }
        if (CheckFolderSize(totalBytes, tempFree!.Value) is { } reason)
            throw new IOException(reason);
        Directory.CreateDirectory(outDir);
        var zipPath = Path.Combine(outDir, folderName + ".zip");
        try
        {
            using var stream = new FileStream(zipPath, FileMode.CreateNew, FileAccess.Write);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Create);
            foreach (var (source, entry, _) in entries)
            {
                try
                {
                    archive.CreateEntryFromFile(source, entry, CompressionLevel.Fastest);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        catch
        {
            // Partial output is removed before the error is reported.
            try { Directory.Delete(outDir, true); } catch { }
            throw new IOException("Couldn't compress “" + folderName + "”.");
        }
        return new Prepared(zipPath, Path.GetFileName(zipPath), true);
    }

    /// <summary>Strip path components and characters Windows rejects in file names.</summary>
    public static string SafeName(string name)
    {
        var last = name.Replace('\\', '/').Split('/').Last();
        var candidate = Path.GetFileName(last);
        foreach (var character in Path.GetInvalidFileNameChars().Concat([':', '*', '?', '"', '<', '>', '|']))
            candidate = candidate.Replace(character, '-');
        // Leading dots would make hidden or relative-looking names; Windows drops trailing spaces
        // and dots.
        candidate = candidate.TrimStart('.').TrimEnd(' ', '.');
        // An empty result falls back to a fixed name; length is capped at 200 characters.
        return candidate.Length == 0 ? "Received file" : candidate[..Math.Min(candidate.Length, 200)];
    }

    /// <summary>Never overwrite — append " 2", " 3", … if the name exists.</summary>
    public static string UniquePath(string folder, string name)
    {
        var candidate = Path.Combine(folder, name);
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        var index = 2;
        while (System.IO.File.Exists(candidate) || Directory.Exists(candidate))
        {
            // "report.pdf" becomes "report 2.pdf", then "report 3.pdf", and so on.
            candidate = Path.Combine(folder, $"{stem} {index}{extension}");
            index++;
        }
        return candidate;
    }

    public static string DownloadsFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
}
