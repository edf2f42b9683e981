/*
 * Implements the host platform on Windows by handing each capability to a matching capture, input,
 * cursor, clipboard or keep-awake type. It also normalises file paths and builds an OS description
 * from the registry. The clipboard sync gets the synchronization context that was current when the
 * host was constructed.
 */
using Brarafen.Core;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Brarafen.Platform;

/// Concrete host platform for Windows.
public sealed class WindowsHost : IHostPlatform
{
    public string OSDescription { get; } = Describe();
    /// <summary>The thread that created the host, which owns the clipboard.</summary>
    readonly SynchronizationContext? _ui = SynchronizationContext.Current;

    public IReadOnlyList<DisplayInfo> Displays()
    {
        return Brarafen.Platform.Displays.List()
            .Select(monitor => Brarafen.Platform.Displays.Info(monitor))
            .ToList();
    }

    public Task<IVideoPipeline> StartVideo(VideoRequest request) => Brarafen.Video.ScreenPipeline.Start(request);

    public IAudioSource CreateAudio() => new AudioCapture();
    public IInputInjector CreateInjector(uint displayID) => new InputInjector(displayID);
    public ICursorMonitor CreateCursorMonitor(uint displayID) => new CursorMonitor(displayID);
    public IClipboardSync CreateClipboard() => new ClipboardSync(_ui);
    /// <summary>
    /// The system is nudged once, then the display is held on until the returned object is
    /// disposed.
    /// </summary>
    public IDisposable KeepDisplayAwake() { KeepAwake.Nudge(); return new KeepAwake(displayOn: true); }
    public void Nudge() => KeepAwake.Nudge();
    public string InputProblem => InputDiagnosis.Message(InputDiagnosis.Check());
    public static bool IsElevated
    {
        get
        {
            // Any failure to read the identity is reported as not elevated.
            try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }
    }

    public DirectoryListing ReadDirectory(string path, uint requestID) => Brarafen.Core.Directories.Read(path, requestID);

    public string NormalizePath(string path)
    {
        // A null or empty path maps to the user's profile folder.
        if (string.IsNullOrEmpty(path)) return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // A bare drive such as "C:" becomes "C:/". Otherwise GetFullPath would resolve it to the
        // current directory on that drive rather than the drive root.
        if (path.Length == 2 && path[1] == ':') path += "/";
        // Forward slashes become the platform separator. A path that GetFullPath rejects is
        // returned as given.
        try { return System.IO.Path.GetFullPath(path.Replace('/', System.IO.Path.DirectorySeparatorChar)); }
        catch { return path; }
    }

    public static string Describe()
    {
        string edition;
        string version;
        int build;
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            edition = key?.GetValue("EditionID") as string ?? "";
            version = key?.GetValue("DisplayVersion") as string ?? "";
            build = Environment.OSVersion.Version.Build;
            // Windows 10 and 11 share major version 10, so the build number
            // is what tells them apart.
            string product = build >= 22000 ? "Windows 11" : "Windows 10";
            // Any edition outside these four adds no suffix.
            string flavor = edition switch
            {
                "Professional" => " Pro",
                "Core" => " Home",
                "Enterprise" => " Enterprise",
                "Education" => " Education",
                _ => ""
            };
            // When the version or suffix is empty, a double space is left behind. Replace and Trim
            // collapse it. Any registry or parsing failure falls back to plain "Windows".
            return $"{product}{flavor} {version} (build {build})".Replace("  ", " ").Trim();
        }
        catch { return "Windows"; }
    }
}
