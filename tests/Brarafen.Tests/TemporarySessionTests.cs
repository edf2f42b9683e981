using System.Net.Http;
using Brarafen.App;
using Brarafen.Core;
using Xunit;

namespace Brarafen.Tests;

public class TemporarySessionTests
{
    static void SignIn(PrivateNetwork network, HttpClient http)
    {
        for (int i = 0; i < 100 && network.AuthURL == null && !network.IsReady; i++) Thread.Sleep(100);
        if (!network.IsReady) http.GetStringAsync(network.AuthURL).Wait();
        for (int i = 0; i < 100 && !network.IsReady; i++) Thread.Sleep(100);
        Assert.True(network.IsReady);
    }

    [Fact]
    public void ConnectsByIdReceivesAFileAndLeavesNothingBehind()
    {
        int port = Hosting.FreePort();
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
            controller.CloseSession = viewer.Disconnect;
            viewer.Connect();
            Assert.True(ready.Wait(20000));
            viewer.RequestFile(Path.Combine(share, "handout.txt"), "handout.txt");
            Assert.True(received.Task.Wait(10000));
            Assert.Equal("for the visitor", File.ReadAllText(Path.Combine(controller.ReceivedFolder, "handout.txt")));

            var results = controller.EndAsync().Result;
            Assert.Equal(StepOutcome.Done, results.Single(r => r.Step == CleanupStep.EndRemoteSession).Outcome);
            Assert.Equal(StepOutcome.Done, results.Single(r => r.Step == CleanupStep.RemoveFromTailnet).Outcome);
            Assert.Equal(StepOutcome.Done, results.Single(r => r.Step == CleanupStep.DeleteSessionFolder).Outcome);
            Assert.False(Directory.Exists(controller.Folder));
        }
        finally
        {
            TemporarySessionController.LoggingSuspended = false;
            hostNetwork.SetEnabled(false);
            server.Stop();
            Directory.Delete(share, true);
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
        Assert.Null(afterClosed);
    }
}
