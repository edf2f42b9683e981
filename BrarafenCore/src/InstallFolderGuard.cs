namespace Brarafen.Core;

/// <summary>
/// Whether the program folder may be deleted.
///
/// The folder must be a full local path that is not a drive root, a link or a protected folder, must hold only the
/// files the installer puts there, and must be the folder the running program was started from.
/// </summary>
public static class InstallFolderGuard
{
    public const string MainExe = "Skylight.exe";
    public const string HelperExe = "brarafen-network.exe";

    /// <summary>
    /// The names the installer puts at the top of the folder. A folder holding anything else is not deleted.
    /// </summary>
    public static readonly IReadOnlyCollection<string> ShippedEntries = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        MainExe, HelperExe, "skylight-build.txt", "README.txt", "PrivateNetwork-NOTICES.txt",
    };

    /// <summary>
    /// Characters that are refused before anything else, because they change what a command line means.
    ///
    /// `%` is read by the command interpreter as the start of a variable even inside quotation marks, and path names
    /// may contain it. `&`, `|`, `<`, `>` and `^` join or redirect commands, `!` is expanded when delayed expansion is
    /// on, and a line break cuts the command in two.
    /// </summary>
    public static readonly char[] Blocked = new[] { '"', '%', '&', '|', '<', '>', '^', '!', '\r', '\n', '\0' };

    /// <summary>Null when the folder is acceptable, otherwise the reason it is not.</summary>
    /// <param name="runningExe">The path of the running program, or null if it could not be read, which is refused.</param>
    /// <param name="protectedFolders">Folders that must never be named, compared without regard to letter case and with trailing backslashes ignored.</param>
    /// <param name="isReparsePoint">Whether the folder is a reparse point; a link is refused.</param>
    public static string? Check(
        string? folder,
        IEnumerable<string> topLevelEntries,
        string? runningExe,
        IEnumerable<string> protectedFolders,
        bool isReparsePoint = false)
    {
        if (string.IsNullOrWhiteSpace(folder)) return "No folder.";
        // Runs on the text as given, before Normalize or any other test.
        if (folder!.IndexOfAny(Blocked) >= 0) return "The folder name has characters that are not safe to pass to a command.";

        string path = Normalize(folder);
        // Normalize has already turned '/' into '\', so "//server/share" is caught here as well.
        if (path.StartsWith(@"\\", StringComparison.Ordinal)) return "The folder is on a network share.";
        // Only "X:\…" passes; a relative path or "C:folder" is refused.
        if (path.Length < 3 || !char.IsAsciiLetter(path[0]) || path[1] != ':' || path[2] != '\\') return "The folder is not a full path.";
        // Normalize keeps a root at exactly three characters, so "C:\\" arrives here as "C:\".
        if (path.Length == 3) return "The folder is a drive root.";
        // A "." or ".." segment would make the protected-folder and running-program comparisons
        // below test different text from the folder that is actually meant.
        if (path.Contains(@"\..\", StringComparison.Ordinal) || path.EndsWith(@"\..") ||
            path.Contains(@"\.\", StringComparison.Ordinal) || path.EndsWith(@"\.")) return "The folder path is not in its simplest form.";
        if (isReparsePoint) return "The folder is a link.";
        foreach (var protectedFolder in protectedFolders)
        {
            if (string.IsNullOrWhiteSpace(protectedFolder)) continue;
            string p = Normalize(protectedFolder);
            if (p.Length == 0) continue;
            if (string.Equals(path, p, StringComparison.OrdinalIgnoreCase)) return "The folder is a system or personal folder.";
            // The added backslash limits matches to whole segments: "C:\Us" must not count as
            // containing a protected "C:\Users".
            if (p.StartsWith(path + @"\", StringComparison.OrdinalIgnoreCase)) return "The folder contains a system or personal folder.";
        }

        var entries = topLevelEntries.ToList();
        var names = new HashSet<string>(entries, StringComparer.OrdinalIgnoreCase);
        // Both executables must be present, not just a subset of the shipped names.
        if (!names.Contains(MainExe) || !names.Contains(HelperExe)) return "The folder doesn't look like a Skylight install.";
        // Entries are top-level names, compared without regard to letter case.
        string? strange = entries.FirstOrDefault(e => !ShippedEntries.Contains(e));
        if (strange != null) return $"The folder also contains “{strange}”, which Skylight didn't put there.";

        // The program's own parent folder must equal the folder exactly, ignoring case.
        if (runningExe is null || !string.Equals(ParentOf(Normalize(runningExe)), path, StringComparison.OrdinalIgnoreCase))
            return "Skylight isn't running from this folder.";
        return null;
    }

    static string ParentOf(string path)
    {
        int i = path.LastIndexOf('\\');
        // With no backslash, or only a leading one, the result is "", which never equals an
        // accepted folder.
        return i > 0 ? path[..i] : "";
    }

    /// <summary>Changed to backslashes and stripped of trailing ones, leaving a drive root intact.</summary>
    public static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        string s = path.Replace('/', '\\');
        while (s.Length > 3 && s.EndsWith('\\')) s = s[..^1];
        return s;
    }

    /// <summary>
    /// A command line that waits a few seconds, then tries up to five times, a couple of seconds apart, to remove the
    /// folder if it still exists.
    /// </summary>
    public static string DeleteCommand(string folder, string pingExe)
    {
        // Both values are placed inside quotation marks in the command, so a quotation mark or any
        // other Blocked character would break out of them.
        if (folder.IndexOfAny(Blocked) >= 0) throw new ArgumentException("Unsafe folder name.", nameof(folder));
        if (pingExe.IndexOfAny(Blocked) >= 0) throw new ArgumentException("Unsafe program path.", nameof(pingExe));

        // `ping` to the loopback address is used as the wait between attempts.
        var steps = new List<string> { $"\"{pingExe}\" -n 4 127.0.0.1 >nul" };
        // Five removal attempts with four waits between them; no wait follows the last attempt.
        for (int i = 0; i < 5; i++)
        {
            steps.Add($"if exist \"{folder}\" rmdir /s /q \"{folder}\" 2>nul");
            // ping sends its echoes one second apart, so "-n 3" waits about two seconds and "-n 4"
            // about three.
            if (i < 4) steps.Add($"\"{pingExe}\" -n 3 127.0.0.1 >nul");
        }
        // " & " runs every step whatever the previous one returned, so a failed rmdir does not
        // stop later attempts.
        return string.Join(" & ", steps);
    }
}
