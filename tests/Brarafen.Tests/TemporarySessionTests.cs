/*
 * Runs a temporary session end to end against a local host that has joined the private network
 * under a random ID: once through TemporarySessionController directly, and once through the tray
 * and its window. SignIn brings a network to ready by fetching its login URL if it isn't ready
 * already. The first test resolves the host by ID, downloads a file into the session's received
 * folder, and checks that ending the session reports each cleanup step as done and removes the
 * folder. The second test fills in the window's controls on the window thread. RemovalTests checks
 * that the install-folder step refuses a folder that isn't an install.
 */
using System.Net.Http;
using System.Windows.Forms;
using Brarafen.App;
using Brarafen.UI;
using Brarafen.Core;
using Xunit;

namespace Brarafen.Tests;

public class TemporarySessionTests
{
    static void SignIn(PrivateNetwork network, HttpClient http)
    {
        // Waits up to about ten seconds for either a login URL or readiness. Only a network that
        // is still not ready has its URL fetched, and then there are up to ten more seconds for it
        // to become ready.
        for (int i = 0; i < 100 && network.AuthURL == null && !network.IsReady; i++) Thread.Sleep(100);
        if (!network.IsReady) http.GetStringAsync(network.AuthURL).Wait();
        for (int i = 0; i < 100 && !network.IsReady; i++) Thread.Sleep(100);
        Assert.True(network.IsReady);
    }

    [Fact]
    public void ConnectsByIdReceivesAFileAndLeavesNothingBehind()
    {
        int port = Hosting.FreePort();
        // Next(10_000_000, 99_999_999) gives eight digits, so the ID has nine digits and starts
        // with 7, for example 712345678.
        var hostID = "7" + new Random().Next(10_000_000, 99_999_999);
        var server = Hosting.Start(port, hostID);
        var hostNetwork = new PrivateNetwork(a => a(), false);
        var share = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "share-" + Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(share, "handout.txt"), "for the visitor");
        var controller = new TemporarySessionController(new AppModel(new SynchronizationContext()));
        using var http = new HttpClient();
        try
        {
            hostNetwork.Configure(hostID, port);
            hostNetwork.SetEnabled(true);
            SignIn(hostNetwork, http);
            controller.Start();
            SignIn(controller.Network, http);
            // Waits up to about ten seconds for the host to appear online under its ID among the
            // session network's peers, before the ID is resolved through that network.
            for (int i = 0; i < 100 && !controller.Network.Peers.Any(p => p.HostID == hostID && p.Online); i++) Thread.Sleep(100);

            // By its ID, through the session's own network, as the window connects.
            var target = Assert.IsType<ConnectTarget.PrivateNetwork>(controller.Resolve(hostID, out var computer, out var problem));
            Assert.Null(problem);
            var ready = new ManualResetEventSlim();
            var received = new TaskCompletionSource<TransferStatus>();
            var viewer = new ViewerConnection(target, "secret", "Visitor", a => a())
            {
                DownloadsFolder = controller.ReceivedFolder,
                OnSessionInfo = (_, _) => ready.Set(),
                OnTransfer = t => { if (t.Phase is TransferPhase.Done or TransferPhase.Failed) received.TrySetResult(t); },
            };
            // The controller is given the viewer's Disconnect as the way to close the session when
            // EndAsync runs its steps.
            controller.CloseSession = viewer.Disconnect;
            viewer.Connect();
            Assert.True(ready.Wait(20000));
            viewer.RequestFile(Path.Combine(share, "handout.txt"), "handout.txt");
            Assert.True(received.Task.Wait(10000));
            Assert.Equal("for the visitor", File.ReadAllText(Path.Combine(controller.ReceivedFolder, "handout.txt")));

            // EndAsync returns one result per cleanup step. Each of the three is looked up with
            // Single, so a step reported twice or not at all also fails.
            var results = controller.EndAsync().Result;
            Assert.Equal(StepOutcome.Done, results.Single(r => r.Step == CleanupStep.EndRemoteSession).Outcome);
            Assert.Equal(StepOutcome.Done, results.Single(r => r.Step == CleanupStep.RemoveFromTailnet).Outcome);
            Assert.Equal(StepOutcome.Done, results.Single(r => r.Step == CleanupStep.DeleteSessionFolder).Outcome);
            Assert.False(Directory.Exists(controller.Folder));
        }
        finally
        {
            // LoggingSuspended is static, so it is set back to false whatever the session left it
            // as.
            TemporarySessionController.LoggingSuspended = false;
            hostNetwork.SetEnabled(false);
            server.Stop();
            Directory.Delete(share, true);
        }
    }

    [Fact]
    public void WindowConnectsThroughTheTrayAndItsReceivedFilesButtonWorks()
    {
        int port = Hosting.FreePort();
        var hostID = "7" + new Random().Next(10_000_000, 99_999_999);
        var server = Hosting.Start(port, hostID);
        var hostNetwork = new PrivateNetwork(a => a(), false);
        using var http = new HttpClient();
        // WinForms controls belong to the thread that created them, so the tray and window are
        // built on Hosting's window thread. Single requires exactly one TemporarySessionForm to be
        // open.
        var (tray, window) = Hosting.OnWindowThread(() =>
        {
            var context = new TrayContext(background: true);
            context.StartTemporarySession();
            return (context, Application.OpenForms.OfType<TemporarySessionForm>().Single());
        });
        try
        {
            hostNetwork.Configure(hostID, port);
            hostNetwork.SetEnabled(true);
            SignIn(hostNetwork, http);
            // The window's own device signs in as a person would: at the URL its helper writes down.
            var folder = new DirectoryInfo(Path.GetTempPath()).GetDirectories(TemporarySessionConfig.Prefix + "*").OrderBy(d => d.CreationTimeUtc).Last();
            var login = Path.Combine(folder.FullName, "login-url.txt");
            for (int i = 0; i < 100 && !File.Exists(login); i++) Thread.Sleep(100);
            http.GetStringAsync(File.ReadAllText(login).Trim()).Wait();
            var peers = Hosting.OnWindowThread(() => Hosting.Descendants(window).OfType<ListBox>().Single());
            // Waits up to about ten seconds for the window's single ListBox to show at least one
            // entry before connecting.
            for (int i = 0; i < 100 && Hosting.OnWindowThread(() => peers.Items.Count) == 0; i++) Thread.Sleep(100);

            var received = Hosting.OnWindowThread(() =>
            {
                var controls = Hosting.Descendants(window).ToList();
                // Controls are found by placeholder text, by the password flag and by button text,
                // each with Single, so a second match also fails the test.
                controls.OfType<TextBox>().Single(box => box.PlaceholderText == "Skylight ID or address").Text = hostID;
                controls.OfType<TextBox>().Single(box => box.UseSystemPasswordChar).Text = "secret";
                controls.OfType<Button>().Single(button => button.Text == "Connect").PerformClick();
                var button = controls.OfType<Button>().Single(button => button.Text == "Show Received Files");
                button.PerformClick();
                return button;
            });
            // After Show Received Files is clicked, the button must still be visible and enabled,
            // and a Received folder must exist in the session folder.
            Assert.True(Hosting.OnWindowThread(() => received.Visible && received.Enabled));
            Assert.True(Directory.Exists(Path.Combine(folder.FullName, "Received")));
        }
        finally
        {
            // EndBlocking runs on the test thread before the window is closed and the tray's
            // thread is told to exit.
            window.EndBlocking();
            Hosting.OnWindowThread(() => { window.Close(); tray.ExitThread(); return true; });
            TemporarySessionController.LoggingSuspended = false;
            hostNetwork.SetEnabled(false);
            server.Stop();
        }
    }
}

public class RemovalTests
{
    [Fact]
    public void InstallFolderThatIsNotASkylightInstallIsLeftAlone()
    {
        // The tests' own folder holds far more than the installer puts there: the guard refuses it.
        var (result, afterClosed) = SkylightRemoval.PrepareInstallFolderDelete();
        Assert.Equal(CleanupStep.DeleteInstallFolder, result.Step);
        Assert.Equal(StepOutcome.Skipped, result.Outcome);
        Assert.Contains("yourself", result.Detail);
        // No action comes back to run after closing, since nothing is to be deleted.
        Assert.Null(afterClosed);
    }
}
