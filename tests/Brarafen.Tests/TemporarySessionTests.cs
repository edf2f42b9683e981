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
