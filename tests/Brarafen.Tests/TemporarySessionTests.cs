using System.Net.Http;
using Brarafen.App;
using Brarafen.Core;
using Xunit;

namespace Brarafen.Tests;

public class TemporarySessionTests
{
    [Fact]
    public void EndingRemovesTheNodeAndTheFolderAndReportsEachStep()
    {
        var controller = new TemporarySessionController(new AppModel(new SynchronizationContext()));
        try
        {
            controller.Start();
            Assert.True(Directory.Exists(controller.Folder));
            var network = controller.Network;
            for (int i = 0; i < 100 && network.AuthURL == null; i++) Thread.Sleep(100);
            using (var http = new HttpClient()) http.GetStringAsync(network.AuthURL).Wait();
            for (int i = 0; i < 100 && !network.IsReady; i++) Thread.Sleep(100);
            Assert.True(network.IsReady);

            var results = controller.EndAsync().Result;
            Assert.Equal(StepOutcome.Done, results.Single(r => r.Step == CleanupStep.EndRemoteSession).Outcome);
            Assert.Equal(StepOutcome.Done, results.Single(r => r.Step == CleanupStep.RemoveFromTailnet).Outcome);
            Assert.Equal(StepOutcome.Done, results.Single(r => r.Step == CleanupStep.DeleteSessionFolder).Outcome);
            Assert.False(Directory.Exists(controller.Folder));
            Assert.True(controller.IsEnded);
        }
        finally { TemporarySessionController.LoggingSuspended = false; }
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
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "BrarafenCore.dll")));
    }
}
