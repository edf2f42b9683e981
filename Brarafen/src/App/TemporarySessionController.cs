/*
 * Runs one throwaway remote-desktop session: a randomly named folder under the temp path, a
 * private network set up for it, and a note of the clipboard at the start. Start makes the folder,
 * keeps a lock file in it open and suspends logging. Resolve turns typed text into a target using
 * the network's live peers. EndAsync, or EndBlocking when waiting isn't possible, tears things
 * down in this order: close the remote session, shut down the network, delete the folder, clear
 * the clipboard. SweepStale removes folders from earlier sessions that no live process still
 * locks.
 */
using System.Diagnostics;
using System.Windows.Forms;
using Brarafen.Core;
using Brarafen.Platform;

namespace Brarafen.App;

/// <summary>
/// Mutations route through the UI thread while network I/O and delays can continue off it.
/// </summary>
internal sealed class TemporarySessionController
{
    /// <summary>Set by <see cref="Start"/>: a one-time session doesn't record its own
    /// comings and goings in the log it is about to throw away on purpose.</summary>
    public static bool LoggingSuspended { get => Log.Suspended; set => Log.Suspended = value; }
    /// <summary>
    /// Clipboard sequence number taken at construction; ClearClipboard compares it with the current
    /// one to decide whether the session changed the clipboard.
    /// </summary>
    private readonly uint _clipboardAtStart;
    private bool _started;
    /// <summary>
    /// Opened with FileShare.None. While this handle is open, SweepStale in another instance can't
    /// open the lock file and so leaves this folder alone.
    /// </summary>
    private FileStream? _lock;
    private const string LockName = ".session-lock";

    public static bool MayOfferRemoval(AppModel model) => TemporarySessionPlan.MayOfferRemoval(
        model.Settings.SetupDone, model.Settings.Computers.Count,
        model.Settings.HostEnabled, model.Settings.CodeSetupOffered);

    public string Name { get; }
    public string Folder { get; }
    public string ReceivedFolder => Path.Combine(Folder, "Received");
    public PrivateNetwork Network { get; }
    public bool IsEnding { get; private set; }
    public bool IsEnded { get; private set; }
    /// <summary>Closes the remote desktop running through this private network.</summary>
    public Action? CloseSession;

    public TemporarySessionController(AppModel model)
    {
        // The name comes from 8 random bytes. The folder sits directly in the temp path, which
        // SafeToDelete later requires.
        Name = TemporarySessionConfig.NewName(Rand.Bytes(8));
        Folder = Path.Combine(Path.GetTempPath(), Name);
        Network = new PrivateNetwork(model.Ui, Name, Folder);
        _clipboardAtStart = Native.GetClipboardSequenceNumber();
    }

    public void Start()
    {
        // A second call does nothing, so the folder and lock are created only once.
        if (_started)
        {
            return;
        }

        _started = true;
        LoggingSuspended = true;
        Directory.CreateDirectory(Folder);
        try
        {
            // If this fails the session still runs without a lock. SweepStale then deletes the
            // folder once it is over two minutes old.
            _lock = new FileStream(Path.Combine(Folder, LockName), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None, 1, FileOptions.None);
        }
        catch
        {
            // A later emergency sweep then requires proving the session has aged out.
        }
        Network.StartTemporary();
    }

    /// <summary>Accepts a Skylight ID of a computer on the network, or a computer
    /// name/address the network can route.</summary>
    public ConnectTarget? Resolve(string text, out SavedComputer computer, out string? problem)
    {
        // Filled with the trimmed text first, so every failure path still returns a usable
        // computer.
        computer = new SavedComputer { Name = text.Trim(), Address = text.Trim() };
        problem = null;
        if (Network.Bridge is not { } bridge || !Network.IsReady)
        {
            problem = "Sign in to Tailscale first.";
            return null;
        }

        var target = ConnectTarget.Parse(text);
        if (target is null)
        {
            problem = "That isn't a Skylight ID or an address.";
            return null;
        }

        PrivateNetwork.Peer? live = null;
        if (target is ConnectTarget.ById byId)
        {
            live = Network.Peers.FirstOrDefault(p => p.HostID == byId.Id);
            if (live is null)
            {
                problem = "No Skylight computer with that ID is on this Tailscale account right now.";
                return null;
            }
        }
        else if (target is ConnectTarget.Direct direct)
        {
            // A direct host matches a peer by exact address or by name, ignoring case.
            live = Network.Peers.FirstOrDefault(p =>
                p.Address == direct.Host
                || string.Equals(p.Name, direct.Host, StringComparison.OrdinalIgnoreCase));
            if (live is null)
            {
                // A direct host that matches no peer is passed through with the port that was
                // typed.
                return new ConnectTarget.PrivateNetwork(direct.Host, direct.Port, bridge);
            }
        }

        // Reached with a matched peer, and the saved computer takes the peer's own name, address
        // and host ID.
        computer = new SavedComputer { Name = live!.DisplayName, Address = live.Address, HostID = live.HostID };
        // A matched peer is always reached at its listed address on the default port, whatever
        // port was typed.
        return new ConnectTarget.PrivateNetwork(live.Address, Skylight.DefaultPort, bridge);
    }

    public void ShowReceivedFiles()
    {
        try
        {
            Directory.CreateDirectory(ReceivedFolder);
            // With UseShellExecute off, ArgumentList passes the folder as one argument, so spaces
            // in the path need no quoting.
            Process.Start(new ProcessStartInfo("explorer.exe")
            {
                UseShellExecute = false,
                ArgumentList = { ReceivedFolder },
            });
        }
        catch
        {
            // Having nothing to show here is not an error.
        }
    }

    /// <summary>
    /// Each step records its own outcome, and a failure doesn't stop the steps after it. A second
    /// call, or a call made after EndBlocking has started, returns an empty list.
    /// </summary>
    public async Task<List<StepResult>> EndAsync()
    {
        var results = new List<StepResult>();
        if (IsEnding || IsEnded)
        {
            return results;
        }

        IsEnding = true;
        try
        {
            CloseSession?.Invoke();
            CloseSession = null;
            results.Add(new StepResult(CleanupStep.EndRemoteSession, StepOutcome.Done));
        }
        catch (Exception ex)
        {
            results.Add(new StepResult(CleanupStep.EndRemoteSession, StepOutcome.Failed, ex.Message));
        }

        try
        {
            // The network is shut down before the folder is deleted because the network was given
            // this folder.
            await Network.ShutdownTemporaryAsync(TemporarySessionPlan.HelperWait);
            results.Add(TemporarySessionPlan.TailnetResult(
                Network.State, Network.EverSignedIn, Network.SawMachineAuth, Network.KilledAtShutdown));
        }
        catch (Exception ex)
        {
            results.Add(new StepResult(CleanupStep.RemoveFromTailnet, StepOutcome.Failed, ex.Message));
        }

        results.Add(await DeleteSessionFolderAsync());
        results.Add(ClearClipboard());
        results.Add(new StepResult(CleanupStep.ClearMemory, StepOutcome.Done));
        IsEnded = true;
        return results;
    }

    /// <summary>
    /// Same order as EndAsync, but it blocks, caps the network shutdown at four seconds, ignores
    /// every error and returns an empty list.
    /// </summary>
    public List<StepResult> EndBlocking()
    {
        var results = new List<StepResult>();
        if (IsEnding || IsEnded)
        {
            return results;
        }

        IsEnding = true;
        try
        {
            CloseSession?.Invoke();
            CloseSession = null;
        }
        catch { }
        try
        {
            Network.ShutdownTemporaryBlocking(TimeSpan.FromSeconds(4));
        }
        catch { }
        ReleaseLock();
        // At most three tries, stopping once the folder is gone. Only a throw waits 300 ms; when
        // SafeToDelete is false the loop simply runs out.
        for (var attempt = 0; attempt < 3 && Directory.Exists(Folder); attempt++)
        {
            try
            {
                if (SafeToDelete())
                {
                    Directory.Delete(Folder, true);
                }
            }
            catch
            {
                Thread.Sleep(300);
            }
        }

        try
        {
            ClearClipboard();
        }
        catch { }
        IsEnded = true;
        return results;
    }

    private void ReleaseLock()
    {
        try
        {
            _lock?.Dispose();
        }
        catch
        {
        }
        _lock = null;
    }

    /// <summary>
    /// Two checks: the folder name must pass the session-name test, and its parent must be the temp
    /// path. For example, temp "C:\Temp\" is trimmed to "C:\Temp", which equals the parent of
    /// "C:\Temp\&lt;name&gt;".
    /// </summary>
    private bool SafeToDelete()
    {
        var temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd('\\', '/');
        var parent = Path.GetDirectoryName(Path.GetFullPath(Folder))?.TrimEnd('\\', '/');
        return TemporarySessionConfig.IsSessionName(Path.GetFileName(Folder))
            && string.Equals(parent, temp, StringComparison.OrdinalIgnoreCase);
    }

    private async Task<StepResult> DeleteSessionFolderAsync()
    {
        // This process's own open lock file would otherwise stop the folder from being deleted.
        ReleaseLock();
        if (!SafeToDelete())
        {
            return new StepResult(CleanupStep.DeleteSessionFolder, StepOutcome.Failed,
                "The session folder was not where expected, so nothing was deleted.");
        }
        Exception? last = null;
        // Five tries 400 ms apart, so a file held briefly by the network shutting down can still
        // be cleared.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                if (!Directory.Exists(Folder))
                {
                    return new StepResult(CleanupStep.DeleteSessionFolder, StepOutcome.Done);
                }

                // For a reparse point only the link itself is removed, so nothing in the place it
                // points to is deleted.
                if (new DirectoryInfo(Folder).Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    Directory.Delete(Folder);
                    return new StepResult(CleanupStep.DeleteSessionFolder, StepOutcome.Done);
                }

                Directory.Delete(Folder, recursive: true);
                return new StepResult(CleanupStep.DeleteSessionFolder, StepOutcome.Done);
            }
            catch (Exception ex)
            {
                last = ex;
                await Task.Delay(400);
            }
        }

        return new StepResult(CleanupStep.DeleteSessionFolder, StepOutcome.Failed,
            last?.Message + " Delete " + Folder + " yourself.");
    }

    private StepResult ClearClipboard()
    {
        var sequenceNow = Native.GetClipboardSequenceNumber();
        if (!TemporarySessionPlan.ShouldClearClipboard(_clipboardAtStart, sequenceNow))
        {
            return new StepResult(CleanupStep.ClearClipboard, StepOutcome.Skipped, "The clipboard hadn't changed.");
        }

        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                // Clearing throws while another process has the clipboard open, so it is retried
                // five times, 100 ms apart.
                Clipboard.Clear();
                return new StepResult(CleanupStep.ClearClipboard, StepOutcome.Done);
            }
            catch
            {
                Thread.Sleep(100);
            }
        }

        return new StepResult(CleanupStep.ClearClipboard, StepOutcome.Failed,
            "Windows would not let Skylight clear it. Copy something else to replace what is there.");
    }

    /// <summary>Removes session folders left by a prior crash. Each carries an open
    /// lock file, so one another live instance still holds is left untouched.</summary>
    public static void SweepStale()
    {
        try
        {
            // The wildcard only narrows the list; IsSessionName makes the real decision.
            foreach (var folder in Directory.EnumerateDirectories(Path.GetTempPath(), "skylight-temp-*"))
            {
                if (!TemporarySessionConfig.IsSessionName(Path.GetFileName(folder)))
                {
                    continue;
                }
                try
                {
                    var info = new DirectoryInfo(folder);
                    // Folders under two minutes old are skipped because Start creates the folder
                    // before it opens the lock, so a new session may not hold its lock yet.
                    if (info.Attributes.HasFlag(FileAttributes.ReparsePoint)
                        || DateTime.UtcNow - info.CreationTimeUtc < TimeSpan.FromMinutes(2))
                    {
                        continue;
                    }
                    var lockPath = Path.Combine(folder, LockName);
                    using FileStream? held = File.Exists(lockPath)
                        ? new FileStream(lockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)
                        : null;
                    // The handle is closed before deleting so that this process's own handle
                    // doesn't block Directory.Delete.
                    held?.Dispose();
                    Directory.Delete(folder, true);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }
}
