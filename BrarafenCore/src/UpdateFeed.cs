using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Brarafen.Core;

/// <summary>
/// What the update service publishes: the current version, plus one installer (and one archive) per
/// architecture. Each entry lists its size, SHA-256 and detached signature, so a download needs nothing
/// but HTTPS to be trusted: the hash pins the bytes, and the signature makes them exactly the ones we
/// shipped. Numbers and URLs are data, so changing them never needs a new build.
/// </summary>
public sealed record UpdateFeed(string Version, long Build, IReadOnlyDictionary<string, UpdatePackage> Packages)
{
    /// <summary>The feed every install asks, the same global answer everywhere.</summary>
    public const string FeedUrl = "https://updates.example/updates/windows.json";

    /// <summary>The only API the app talks to, so a log line can say exactly who it contacted.</summary>
    public const string Host = "updates.example";

    /// <summary>64 MiB is comfortably more than the installer is, and small enough to matter.</summary>
    public const long MaxPackageBytes = 64L * 1024 * 1024;

    /// <summary>Where the build stamp lives inside a release zip (a bare number, not an exe resource).</summary>
    public const string BuildEntry = "Skylight/skylight-build.txt";

    /// <summary>
    /// The most an archive may unpack to. Skylight.exe alone is about 50 MB and everything together
    /// under 100, so 400 MiB dwarfs a real release while a crafted archive can't fill the disk with
    /// zeros.
    /// </summary>
    public const long MaxExpandedBytes = 400L * 1024 * 1024;

    /// <summary>The same instinct as the size cap: no release has a tenth this many files.</summary>
    public const int MaxEntries = 4_000;

    /// <summary>
    /// The pinned release signing key, raw 32-byte Ed25519. It lives here, in reviewed source, because a
    /// key fetched from the same server as the package proves nothing to an attacker who owns that
    /// server.
    /// </summary>
    public static readonly byte[] PublicKey = Convert.FromBase64String("xlGS9nbBB4o8rwuLZ1BPnXmyGCG1HdRfS6M/UchsbTk=");

    /// <summary>
    /// The package for this architecture, if this feed has one and it's newer than `currentBuild`. A
    /// match on version alone would refuse a newer build of the same version; a match on build alone
    /// would refuse nothing until the build number shows up.
    /// </summary>
    public UpdatePackage? Newer(long currentBuild, string arch) =>
        currentBuild > 0 && Build > currentBuild && Packages.TryGetValue(arch, out var p) ? p : null;

    /// <summary>
    /// True when the downloaded bytes are the exact ones the feed vouches for. The size check is a cheap
    /// first cut; the SHA-256 and the signature are what make it trustworthy.
    /// </summary>
    public static bool Verify(UpdatePackage p, byte[] data, byte[]? publicKey = null)
    {
        // The length check rejects a wrong-sized download before any hashing is done.
        if (data.Length != p.Length) return false;
        // Convert.ToHexString produces uppercase hex, so the comparison ignores case and the feed
        // may publish either case.
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(data)), p.Sha256,
                StringComparison.OrdinalIgnoreCase)) return false;

        // A signature that isn't valid Base64 counts as a failed check and returns false instead
        // of throwing.
        byte[] signature;
        try { signature = Convert.FromBase64String(p.EdSignature); }
        catch (FormatException) { return false; }
        // Passing a key replaces the pinned one; null always means the pinned PublicKey.
        return Ed25519Key.Verify(publicKey ?? PublicKey, data, signature);
    }

    /// <summary>
    /// The build number a release zip claims. Kept apart from the comparison so the tests can reach it:
    /// a build number that can't be read must never look older than the running one, because that's
    /// exactly the downgrade the check exists to refuse.
    /// </summary>
    public static long ReadPackageBuild(byte[] zipData)
    {
        using var zip = new ZipArchive(new MemoryStream(zipData), ZipArchiveMode.Read);
        return ReadBuild(zip);
    }

    /// <summary>Requires an exact number with nothing else around it: a stamp that cannot be trusted never authorizes an install.</summary>
    private static long ReadBuild(ZipArchive zip)
    {
        // The match is on the exact, case-sensitive full name, and only the first such entry is
        // read.
        var entry = zip.Entries.FirstOrDefault(e => e.FullName == BuildEntry)
            ?? throw new InvalidDataException("The update doesn't say which build it is.");
        // The declared length is checked before opening, so at most 32 bytes are read; an empty
        // stamp is refused.
        if (entry.Length is > 32 or 0) throw new InvalidDataException("The update's build number is unreadable.");
        using var reader = new StreamReader(entry.Open());
        // NumberStyles.None refuses signs, separators and inner spaces once the ends are trimmed.
        // For example, "1234\n" reads as 1234, while "+1234", "1,234" and "0" all throw.
        return long.TryParse(reader.ReadToEnd().Trim(), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var b) && b > 0
            ? b : throw new InvalidDataException("The update's build number is unreadable.");
    }

    /// <summary>
    /// True only when the archive is what the feed vouches for AND it carries the build number the feed
    /// advertised, and that build is genuinely newer. Without this the signed bytes are whatever the
    /// package claims to be: a mirror built from an old signed release still verifies, and would
    /// immortalize that version as "Up to date". `currentBuild` is the floor it must clear.
    /// </summary>
    public static bool VerifyPackage(UpdatePackage p, byte[] data, long feedBuild, long currentBuild, byte[]? publicKey = null)
    {
        if (!Verify(p, data, publicKey)) return false;
        long is_build;
        // An InvalidDataException keeps its own message. Any other failure while reading the zip
        // is rewrapped, so callers only need to catch one exception type.
        try { is_build = ReadPackageBuild(data); }
        catch (InvalidDataException) { throw; }
        catch (Exception e) { throw new InvalidDataException("The update isn't a readable package: " + e.Message); }
        // The zip's build must equal the feed's and be strictly above the current one. With feed
        // 120, zip 120 and current 119 this returns true; with current 120 it throws. A bad hash
        // or signature returns false, but build problems throw.
        return is_build == feedBuild
            ? is_build > currentBuild
                ? true
                : throw new InvalidDataException("The update is not newer than this version.")
            : throw new InvalidDataException("The update's build doesn't match the update feed.");
    }

    /// <summary>
    /// Every file in the update archive as its path under the folder and its bytes. The archive was
    /// checked against its signature and build before this is called; the per-file path check is what
    /// keeps a tampered-but-framed entry (zip-slip) from writing outside the folder.
    /// </summary>
    public static List<(string Path, byte[] Bytes)> ReadFiles(byte[] zipData)
    {
        using var zip = new ZipArchive(new MemoryStream(zipData), ZipArchiveMode.Read);
        // The entry count is checked before any entry is decompressed.
        if (zip.Entries.Count > MaxEntries) throw new InvalidDataException("The update has too many files.");
        long totalExpanded = 0;
        var files = new List<(string Path, byte[] Bytes)>();
        foreach (var entry in zip.Entries)
        {
            // Directory entries carry no bytes and are skipped.
            if (entry.FullName.EndsWith('/')) continue;
            if (!entry.FullName.StartsWith("Skylight/", StringComparison.Ordinal))
                throw new InvalidDataException("The update has files outside its folder.");
            // For example, "Skylight/bin/a.dll" becomes "bin/a.dll".
            var rel = entry.FullName["Skylight/".Length..];
            // This refuses backslashes, drive or colon syntax, rooted paths, empty segments, "."
            // and "..". A path like "bin/../../x" therefore never gets through.
            if (rel.Length == 0 || rel.Contains('\\') || rel.Contains(':') || Path.IsPathRooted(rel)
                || rel.Split('/').Any(part => part is "" or "." or ".."))
                throw new InvalidDataException("The update has an unsafe file path.");
            // The running total uses declared lengths and is checked before this entry is
            // decompressed.
            totalExpanded += entry.Length;
            if (totalExpanded > MaxExpandedBytes) throw new InvalidDataException("The update is larger than expected.");

            using var ms = new MemoryStream();
            using (var stream = entry.Open()) stream.CopyTo(ms);
            // The bytes actually read must equal the declared length that the cap counted.
            if (ms.Length != entry.Length) throw new InvalidDataException("The update is damaged.");
            files.Add((rel, ms.ToArray()));
        }
        // Skylight.exe must sit directly under the folder; a copy in a subfolder doesn't count.
        if (!files.Any(f => f.Path == "Skylight.exe")) throw new InvalidDataException("The update is missing Skylight.exe.");
        return files;
    }
}
