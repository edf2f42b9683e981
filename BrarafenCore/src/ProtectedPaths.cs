using System.Runtime.InteropServices;

namespace Brarafen.Core;

/// <summary>
/// Library half of the settings invariant "secrets cannot be shared by accident".
/// The UI layer owns persistence, wording, and enforcement at a capture call.
/// </summary>
public static class ProtectedPaths
{
    public const string Message = "That folder is protected and can't be shared.";

    /// <summary>
    /// Default roots: credential stores, browser profiles, password managers
    /// and this app's own data on this machine.
    /// </summary>
    public static IReadOnlyList<string> DefaultRoots()
    {
        var h = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        List<string> paths =
        [
            Path.Combine(h, ".ssh"),
            Path.Combine(h, ".gnupg"),
            Path.Combine(h, ".aws"),
            Path.Combine(h, ".azure"),
            Path.Combine(h, ".kube"),
            Path.Combine(h, ".docker"),
            Path.Combine(roaming, "Microsoft", "Credentials"),
            Path.Combine(roaming, "Microsoft", "Protect"),
            Path.Combine(local, "Microsoft", "Credentials"),
            // This app's own per-user data root.
            // Without it a client guest can copy the host's own
            // credential out of app data by drag.
            Path.Combine(roaming, "Brarafen"),
            // Browsers can't be excluded by data classification: profiles
            // are arbitrarily named and new browsers appear. Blocking the
            // roots covers past profiles and installs too.
            Path.Combine(local, "Google", "Chrome", "User Data"),
            Path.Combine(local, "Microsoft", "Edge", "User Data"),
            Path.Combine(roaming, "Mozilla", "Firefox", "Profiles"),
            Path.Combine(local, "BraveSoftware"),
            Path.Combine(local, "Opera Software"),
            Path.Combine(roaming, "Opera Software"),
            Path.Combine(local, "Vivaldi"),
            Path.Combine(local, "Arc"),
            // Cloud CLIs keep long-lived credentials in data roots, not just
            // dotdirs. %APPDATA%\gcloud is where `gcloud auth login` writes.
            Path.Combine(roaming, "gcloud"),
            Path.Combine(h, ".git-credentials"),
            // PowerShell history holds commands pasted interactively,
            // including account and infrastructure names.
            Path.Combine(roaming, "Microsoft", "Windows", "PowerShell", "PSReadLine"),
            // Password managers hold the vault itself. Their database is
            // encrypted, but these are the roots users store keys and exports in.
            Path.Combine(roaming, "Bitwarden"),
            Path.Combine(local, "1Password"),
            Path.Combine(roaming, "KeePass"),
        ];

        // Drops entries whose special folder came back empty. Those leave a relative path like
        // ".ssh" that is not rooted. Length > 3 keeps a bare drive root such as "C:\" from
        // protecting the whole drive.
        var roots = paths.Where(r => Path.IsPathRooted(r) && r.Length > 3).ToList();

        // Arc's Microsoft Store package folder name varies, so match it by prefix.
        try
        {
            // A missing Packages folder or a failed listing only means no Arc package roots are
            // added.
            roots.AddRange(Directory.EnumerateDirectories(
                Path.Combine(local, "Packages"), "TheBrowserCompany.Arc_*"));
        }
        catch { }

        return roots;
    }

    /// <summary>
    /// roots is a test seam; by default the real roots of this machine are checked.
    /// </summary>
    public static bool IsProtected(string path, IEnumerable<string>? roots = null)
    {
        // Device and UNC paths can't be checked reliably, so they count as protected.
        if (HasDeviceOrUncPrefix(path)) return true;
        // Both the link-resolved path and the path as spelled are checked. A match through either
        // one protects the path, and any failure to resolve counts as protected.
        string abs, raw;
        try { abs = Resolve(path); raw = Path.GetFullPath(path); }
        catch { return true; }
        // A root that fails to resolve is skipped rather than blocking every path.
        foreach (var root in roots ?? DefaultRoots())
        {
            try
            {
                if (IsInside(abs, Resolve(root)) || IsInside(raw, Path.GetFullPath(root)))
                    return true;
            }
            catch { }
        }
        return false;
    }

    /// <summary>
    /// Catches "\\server\share", "//server" and device prefixes like "\\?\" and "\\.\", which all
    /// start with two separators.
    /// </summary>
    public static bool HasDeviceOrUncPrefix(string path) =>
        path.Length >= 2 && (path[0] is '/' or '\\') && (path[1] is '/' or '\\');

    /// <summary>
    /// True when path is the folder itself or anything beneath it,
    /// compared case-insensitively.
    /// </summary>
    public static bool IsInside(string path, string folder)
    {
        // Trailing separators are trimmed so "C:\a\" equals "C:\a". The separator check after the
        // prefix keeps "C:\ab" from counting as inside "C:\a".
        var p = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var f = folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!p.StartsWith(f, StringComparison.OrdinalIgnoreCase)) return false;
        return p.Length == f.Length || p[f.Length] == Path.DirectorySeparatorChar
                                    || p[f.Length] == Path.AltDirectorySeparatorChar;
    }

    /// <summary>
    /// Resolves links so that a symlinked or differently spelled path is
    /// compared by the object it reaches. On Windows the nearest existing
    /// ancestor is resolved by the system and the rest appended; elsewhere
    /// each component's link is followed, up to eight levels deep.
    /// </summary>
    public static string Resolve(string path) => Resolve(path, 0);

    private static string Resolve(string path, int depth)
    {
        // Counts nested link hops. Going past 8 throws, which IsProtected treats as protected.
        if (depth > 8) throw new IOException("Too many links.");
        var full = Path.GetFullPath(path);
        if (OperatingSystem.IsWindows()) return ResolveWindows(full);

        var root = Path.GetPathRoot(full) ?? "";
        var acc = root;
        // Components are walked left to right, so a link in any ancestor is followed before later
        // parts are appended to its target.
        foreach (var part in full[root.Length..]
                     .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                            StringSplitOptions.RemoveEmptyEntries))
        {
            acc = Path.Combine(acc, part);
            System.IO.FileSystemInfo info = Directory.Exists(acc)
                ? new DirectoryInfo(acc) : new FileInfo(acc);
            FileSystemInfo? link = null;
            try
            {
                // Components that don't exist, or whose link can't be read, stay as spelled.
                if (info.Exists) link = info.ResolveLinkTarget(true);
            }
            catch { }
            // The target may itself contain links, so it is resolved again one level deeper.
            if (link is not null) acc = Resolve(link.FullName, depth + 1);
        }

        return acc;
    }

    private static string ResolveWindows(string full)
    {
        var existing = full;
        var tail = new Stack<string>();
        // Climbs to the nearest existing ancestor. The stack reappends the missing tail in its
        // original order. If no ancestor exists, the path is returned unresolved.
        while (!Path.Exists(existing))
        {
            var parent = Path.GetDirectoryName(existing);
            if (parent is null) return full;
            tail.Push(Path.GetFileName(existing));
            existing = parent;
        }

        // A failed lookup throws, so callers treat it as protected or skip that root.
        var acc = FinalPath(existing) ?? throw new IOException("Couldn't resolve the path.");
        while (tail.Count > 0) acc = Path.Combine(acc, tail.Pop());
        return acc;
    }

    private static string? FinalPath(string path)
    {
        // -1 = INVALID_HANDLE_VALUE.
        var h = CreateFileW(path, 0, 7 /* FILE_SHARE_ALL */, nint.Zero,
            3 /* OPEN_EXISTING */, 0x0200_0000 /* FILE_FLAG_BACKUP_SEMANTICS: incl. dirs */, nint.Zero);
        if (h == (nint)(-1)) return null;
        try
        {
            var buffer = new System.Text.StringBuilder(1024);
            var n = GetFinalPathNameByHandleW(h, buffer, (uint)buffer.Capacity, 0);
            // A result at or above capacity means the buffer was too small and n is the size
            // needed, so it is treated as a failure.
            if (n == 0 || n >= buffer.Capacity) return null;
            var text = buffer.ToString();
            // Strips the long-path prefix so the result matches GetFullPath spelling. For example,
            // "\\?\UNC\srv\share" becomes "\\srv\share".
            if (text.StartsWith(@"\\?\UNC\", StringComparison.Ordinal))
                return @"\\" + text[8..];
            return text.StartsWith(@"\\?\", StringComparison.Ordinal) ? text[4..] : text;
        }
        finally { CloseHandle(h); }
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateFileW(string name, uint access, uint share,
        nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandleW(nint handle,
        System.Text.StringBuilder buffer, uint length, uint flags);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);
}
