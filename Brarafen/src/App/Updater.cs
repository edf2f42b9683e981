using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using Brarafen.Core;

namespace Brarafen.App;

/// <summary>
/// Updates: the feed at <see cref="UpdateFeed.FeedUrl"/> is checked an hour after start and every
/// six hours, and on demand. A newer package is downloaded within the feed's size caps and must
/// pass <see cref="UpdateFeed.VerifyPackage"/> (length, SHA-256, the pinned Ed25519 key and the
/// build inside it). A verified package waits until nobody is connected, then the new Skylight.exe
/// is started from a temporary folder with <see cref="UpdateArguments.Flag"/> to replace the install
/// folder's files once this process has exited (<see cref="Finish"/>), and relaunch.
/// </summary>
public sealed class Updater : IDisposable
{
    /// <summary>The feed's JSON: version, build, and packages by architecture (url, length, sha256, edSignature).</summary>
    sealed record FeedDocument(string Version, long Build, Dictionary<string, UpdatePackage> Packages);

    const long MaxFeedBytes = 1024 * 1024;
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public static string CurrentVersion => typeof(Updater).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>This install's build number, from skylight-build.txt beside the program; 0 (never updated) without one.</summary>
    public static long CurrentBuild => ReadBuild(AppDomain.CurrentDomain.BaseDirectory);

    /// <summary>Whether an update may be installed now: nobody is connected.</summary>
    public Func<bool>? MayInstall;
    /// <summary>Asked before this process exits for an update, e.g. to stop the host cleanly.</summary>
    public Action? BeforeExit;
    public string Status { get; private set; } = "";

    readonly HttpClient _http;
    readonly System.Threading.Timer _timer;
    readonly SemaphoreSlim _busy = new(1, 1);
    /// <summary>The window thread, where installing asks who is connected, stops the model and exits.</summary>
    readonly SynchronizationContext? _ui = SynchronizationContext.Current;
    (byte[] Zip, UpdatePackage Package, long Build)? _ready;

    public Updater() : this(new HttpClientHandler()) { }

    /// <summary>Feed and packages are fetched through <paramref name="handler"/>.</summary>
    public Updater(HttpMessageHandler handler)
    {
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(5) };
        _timer = new System.Threading.Timer(_ => _ = Check(false), null, TimeSpan.FromHours(1), TimeSpan.FromHours(6));
    }

    static long ReadBuild(string folder)
    {
        try { return long.TryParse(File.ReadAllText(Path.Combine(folder, "skylight-build.txt")).Trim(), out var b) ? b : 0; }
        catch (IOException) { return 0; }
    }

    static string Architecture => Environment.Is64BitOperatingSystem ? "x64" : "x86";

    /// <summary>Checks now; interactively, the outcome is shown. Returns what happened.</summary>
    public async Task<string> Check(bool interactive)
    {
        await _busy.WaitAsync();
        try
        {
            Status = await CheckOnce();
        }
        catch (Exception e)
        {
            Log.Error("Update check: " + e.GetBaseException().Message);
            Status = "Skylight couldn't check for updates: " + e.GetBaseException().Message;
        }
        finally { _busy.Release(); }
        if (interactive) MessageBox.Show(Status, "Skylight Updates");
        if (_ready != null)
        {
            // A timer's check finishes on a pool thread: the install step runs on the window thread.
            void InstallIfFree() { if (MayInstall?.Invoke() ?? false) Install(); }
            if (_ui != null) _ui.Post(_ => InstallIfFree(), null); else InstallIfFree();
        }
        return Status;
    }

    async Task<string> CheckOnce()
    {
        if (_ready != null) return "An update is ready and installs when nobody is connected.";
        var feedBytes = await Fetch(UpdateFeed.FeedUrl, MaxFeedBytes);
        var document = JsonSerializer.Deserialize<FeedDocument>(feedBytes, Json) ?? throw new InvalidDataException("The update feed is empty.");
        var feed = new UpdateFeed(document.Version, document.Build, document.Packages ?? []);
        long current = CurrentBuild;
        if (feed.Newer(current, Architecture) is not { } package) return $"Skylight {CurrentVersion} is up to date.";
        if (package.Length is <= 0 or > UpdateFeed.MaxPackageBytes) throw new InvalidDataException("The update is larger than expected.");
        var zip = await Fetch(package.Url, package.Length);
        // The Core's own checks decide: the pinned key, the hash, the length and the build inside.
        if (!UpdateFeed.VerifyPackage(package, zip, feed.Build, current))
            return $"Skylight {feed.Version} was downloaded but not installed: its signature could not be verified.";
        _ready = (zip, package, feed.Build);
        return $"Skylight {feed.Version} is ready and installs when nobody is connected.";
    }

    /// <summary>A download that stops at <paramref name="limit"/> bytes whatever the server says.</summary>
    async Task<byte[]> Fetch(string url, long limit)
    {
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > limit) throw new InvalidDataException("The download is larger than expected.");
        using var stream = await response.Content.ReadAsStreamAsync();
        var data = new MemoryStream();
        var buffer = new byte[81920];
        int n;
        while ((n = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
        {
            if (data.Length + n > limit) throw new InvalidDataException("The download is larger than expected.");
            data.Write(buffer, 0, n);
        }
        return data.ToArray();
    }

    /// <summary>Hands the verified package to a new Skylight.exe in a temporary folder, which finishes once this process exits.</summary>
    void Install()
    {
        var (zip, package, build) = _ready!.Value;
        var folder = Path.Combine(Path.GetTempPath(), "skylight-update-" + build);
        Directory.CreateDirectory(folder);
        var zipPath = Path.Combine(folder, "update.zip");
        File.WriteAllBytes(zipPath, zip);
        foreach (var (path, bytes) in UpdateFeed.ReadFiles(zip).Where(f => !f.Path.Contains('/')))
            File.WriteAllBytes(Path.Combine(folder, path), bytes);
        var install = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
        Process.Start(new ProcessStartInfo(Path.Combine(folder, InstallFolderGuard.MainExe),
            $"{UpdateArguments.Flag} \"{install}\" {Process.GetCurrentProcess().Id} \"{zipPath}\" {build} {package.Sha256} {package.EdSignature} --background")
        { UseShellExecute = false });
        BeforeExit?.Invoke();
        Application.Exit();
    }

    /// <summary>
    /// The start's <see cref="UpdateArguments.Flag"/> step: waits for the old process, checks the
    /// package again with the Core's checks, replaces the files, and starts Skylight again, whatever
    /// was decided: the old process has already quit for the update. Returns the message of a
    /// refusal, or null.
    /// </summary>
    public static string? Finish(UpdateArguments a)
    {
        try { Process.GetProcessById(a.Pid).WaitForExit(30_000); }
        catch (ArgumentException) { }
        try
        {
            if (a.IsLegacy) return null;
            byte[] zip;
            try
            {
                zip = File.ReadAllBytes(a.Zip!);
                var package = new UpdatePackage("", zip.Length, a.Sha256!, a.Signature!);
                if (!UpdateFeed.VerifyPackage(package, zip, a.Build, ReadBuild(a.Install)))
                    return "The update's signature could not be verified, so Skylight was not changed.";
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                return $"The update could not be read ({e.Message}), so Skylight was not changed.";
            }
            foreach (var (path, bytes) in UpdateFeed.ReadFiles(zip))
            {
                var target = Path.Combine(a.Install, path.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.WriteAllBytes(target, bytes);
            }
            return null;
        }
        finally
        {
            Process.Start(new ProcessStartInfo(Path.Combine(a.Install, InstallFolderGuard.MainExe), a.Background ? "--background" : "") { UseShellExecute = false });
        }
    }

    public void Dispose()
    {
        _timer.Dispose();
        _http.Dispose();
    }
}
