using Brarafen.Core;
using Microsoft.Win32;

namespace Brarafen.App;

/// <summary>Skylight's per-user files, settings, sign-in tokens, and chosen device
/// name — all of it under this one user's profile, so removing it never touches
/// any other Windows account on this PC.</summary>
internal static class SkylightRemoval
{
    /// <summary>
    /// Local (non-roaming) app data, unlike Store.Folder, which is under roaming ApplicationData.
    /// </summary>
    private static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>
    /// Returns a single step. The flag only adds a note about the Tailscale device.
    /// </summary>
    public static List<StepResult> DeleteData(bool privateConnectionWasSignedIn)
    {
        var failures = new List<string>();

        // Both locations are checked every time.
        string[] dataFolders = { Store.Folder, Path.Combine(Local, "Skylight", "Connection Tests") };
        foreach (var folder in dataFolders)
        {
            try
            {
                if (!Directory.Exists(folder))
                {
                    continue;
                }
                // A running instance elsewhere can hold a file for a moment.
                for (var attempt = 0; ; attempt++)
                {
                    try
                    {
                        Directory.Delete(folder, recursive: true);
                        break;
                    }
                    catch when (attempt < 4)
                    {
                        Thread.Sleep(400);
                    }
                }
            }
            catch (Exception ex)
            {
                failures.Add($"{folder}: {ex.Message}");
            }
        }

        // Only when empty: deleting a shared folder that other programs also
        // store things in would surprise far more than it helps.
        foreach (var shared in new[]
        {
            Path.Combine(Local, "Skylight"),
            Path.Combine(Local, "Brarafen"),
        })
        {
            try
            {
                // Only the top level is listed, and a non-recursive Directory.Delete throws if
                // anything appeared in between.
                if (Directory.Exists(shared)
                    && !Directory.EnumerateFileSystemEntries(shared).Any())
                {
                    Directory.Delete(shared);
                }
            }
            catch
            {
            }
        }

        var note = privateConnectionWasSignedIn
            ? " This PC's regular Skylight device stays in your Tailscale account until you delete it in the admin console."
            : "";
        return new List<StepResult>
        {
            failures.Count == 0
                ? new StepResult(CleanupStep.DeleteAppData, StepOutcome.Done, note.Trim())
                : new StepResult(CleanupStep.DeleteAppData, StepOutcome.Failed, string.Join(" ", failures) + note),
        };
    }

    public static StepResult RemoveStartup()
    {
        var removed = 0;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run", writable: true);
            var value = key?.GetValue("Skylight") as string;
            var expected = Environment.ProcessPath;
            // Only an entry naming this running executable is removed. A Run value for another
            // copy stays.
            if (value is not null
                && expected is { Length: > 0 }
                && value.Contains(expected, StringComparison.OrdinalIgnoreCase))
            {
                key!.DeleteValue("Skylight", throwOnMissingValue: false);
                removed++;
            }
        }
        catch (Exception ex)
        {
            return new StepResult(CleanupStep.RemoveRunAtLogin, StepOutcome.Failed, ex.Message);
        }

        // Shortcuts aimed at where this copy runs from. One already aimed at a
        // different build is left alone: removing a copy is not the same as
        // removing Skylight.
        try
        {
            if (Environment.ProcessPath is { } self)
            {
                var places = new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                };
                foreach (var folder in places)
                {
                    if (!Directory.Exists(folder))
                    {
                        continue;
                    }
                    foreach (var shortcut in Directory.EnumerateFiles(folder, "*.lnk", SearchOption.TopDirectoryOnly))
                    {
                        var name = Path.GetFileName(shortcut);
                        // Shortcuts are filtered by name first, so unrelated shortcuts are never
                        // read.
                        if (!name.StartsWith("Skylight", StringComparison.OrdinalIgnoreCase)
                            && !name.StartsWith("Brarafen", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        var info = new FileInfo(shortcut);
                        // Files over 16 KB are skipped rather than read whole.
                        if (info.Length <= 16 * 1024 && PointsAt(File.ReadAllBytes(shortcut), self))
                        {
                            File.Delete(shortcut);
                            removed++;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            return new StepResult(CleanupStep.RemoveRunAtLogin, StepOutcome.Failed, ex.Message);
        }

        return new StepResult(CleanupStep.RemoveRunAtLogin, StepOutcome.Done,
            removed == 0 ? "There was nothing to remove." : "");
    }

    /// <summary>
    /// A plain byte search of the shortcut, with no parsing of the .lnk format.
    /// </summary>
    private static bool PointsAt(byte[] lnk, string exe) =>
        // The path is stored both as UTF-16 and in the system code page.
        Contains(lnk, System.Text.Encoding.Unicode.GetBytes(exe))
        || Contains(lnk, System.Text.Encoding.Default.GetBytes(exe));

    private static bool Contains(byte[] haystack, byte[] needle) =>
        haystack.AsSpan().IndexOf(needle) >= 0;

    /// <summary>A running program's own folder cannot be removed while it runs,
    /// so a helper is asked to delete it after exit.</summary>
    public static (StepResult Result, Action AfterClosed) PrepareInstallFolderDelete()
    {
        try
        {
            // BaseDirectory ends in a separator. Trimming it lets the folder compare equal to the
            // protected paths.
            var folder = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('\\', '/');
            var root = new DirectoryInfo(folder);
            var verdict = InstallFolderGuard.Check(folder,
                root.EnumerateFileSystemInfos().Select(entry => entry.Name).ToList(),
                Environment.ProcessPath,
                ProtectedFolders(),
                root.Attributes.HasFlag(FileAttributes.ReparsePoint));
            // A non-null verdict is the reason to skip. Nothing is scheduled on that path.
            if (verdict is not null)
            {
                return (new StepResult(CleanupStep.DeleteInstallFolder, StepOutcome.Skipped,
                    verdict + " Delete the folder " + folder + " yourself."), null)!;
            }

            var system = Environment.SystemDirectory;
            // Full paths under the system directory, so neither ping nor cmd is found through PATH
            // or the current directory.
            var command = InstallFolderGuard.DeleteCommand(folder, Path.Combine(system, "PING.EXE"));
            return (new StepResult(CleanupStep.DeleteInstallFolder, StepOutcome.Done,
                    "It is deleted a few seconds after Skylight closes."),
                AfterClosed: () =>
                {
                    // While this process is alive nothing can be removed, so the
                    // helper's own wait is the one place its sleep belongs.
                    try
                    {
                        // /d skips cmd AutoRun commands, and /s with /c strips only the outer
                        // quotes, keeping the quoting inside the command.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                            Path.Combine(system, "cmd.exe"))
                        {
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                            WorkingDirectory = system,
                            Arguments = "/d /s /c \"" + command + "\"",
                        });
                    }
                    catch
                    {
                    }
                });
        }
        catch (Exception ex)
        {
            return (new StepResult(CleanupStep.DeleteInstallFolder, StepOutcome.Failed, ex.Message), null)!;
        }
    }

    /// <summary>Never what "remove its settings" can reach: the user's own
    /// folders, a drive or Windows themselves, or anything the installer put
    /// somewhere shared such as Program Files.</summary>
    private static IEnumerable<string> ProtectedFolders()
    {
        // Every special folder is included. Ones that don't exist here come back as an empty
        // string and are skipped.
        foreach (var folder in Enum.GetValues<Environment.SpecialFolder>())
        {
            string path;
            try
            {
                // Some enum values can throw on this platform; those are skipped rather than
                // ending the list.
                path = Environment.GetFolderPath(folder);
            }
            catch
            {
                continue;
            }
            if (path.Length > 0)
            {
                yield return path;
            }
        }
        // Named explicitly as well, in case a special folder points elsewhere, such as a
        // redirected Documents.
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        foreach (var part in new[] { "Downloads", "Documents", "Desktop", "OneDrive",
                                     "AppData", "AppData\\Local", "AppData\\Roaming" })
        {
            yield return Path.Combine(profile, part);
        }
        yield return Path.GetTempPath();
        yield return Environment.GetEnvironmentVariable("SystemDrive") + "\\";
        yield return Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows";
        yield return Environment.GetEnvironmentVariable("ProgramFiles") ?? @"C:\Program Files";
        yield return Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? @"C:\Program Files (x86)";
        yield return Environment.GetEnvironmentVariable("ProgramData") ?? @"C:\ProgramData";
        // The profile's parent covers the folder that holds every account's profile.
        yield return Path.GetDirectoryName(profile) ?? @"C:\Users";
    }
}
