/*
 * Starts two throwaway private-network nodes, signs each in by fetching its login URL, and checks
 * that one sees the other online before shutting both down. Temporary gives each node its own temp
 * folder, and WaitFor polls for each state change, since the nodes move between states on their
 * own.
 */
using System.Net.Http;
using Brarafen.App;
using Brarafen.Core;
using Xunit;

namespace Brarafen.Tests;

// Runs the helper stand-in (stubs/network) that the build puts beside the program.
public class PrivateNetworkTests
{
    static PrivateNetwork Temporary(out string folder)
    {
        // The name, made from eight random bytes, also names the folder, so the two nodes started
        // here get separate folders.
        var name = TemporarySessionConfig.NewName(Rand.Bytes(8));
        folder = Path.Combine(Path.GetTempPath(), name);
        // The a => a() argument runs each action it is handed at once, on the thread that hands it
        // over.
        var network = new PrivateNetwork(a => a(), name, folder);
        network.StartTemporary();
        return network;
    }

    static void WaitFor(Func<bool> condition)
    {
        // Polls up to 100 times, 100 ms apart, so about ten seconds, then asserts by evaluating
        // the condition once more.
        for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
        Assert.True(condition());
    }

    [Fact]
    public void SignsInThroughTheUrlAndSeesTheOtherNodeAsAPeer()
    {
        var a = Temporary(out var folderA);
        var b = Temporary(out var folderB);
        try
        {
            using var http = new HttpClient();
            foreach (var n in new[] { a, b })
            {
                WaitFor(() => n.State == "NeedsLogin" && n.AuthURL != null);
                Assert.Contains("Signed in", http.GetStringAsync(n.AuthURL).Result);
                WaitFor(() => n.IsReady);
            }
            Assert.StartsWith("127.", a.Address);
            WaitFor(() => a.Peers.Any(p => p.Address == b.Address && p.Online));
            Assert.True(a.EverSignedIn);
        }
        finally
        {
            a.ShutdownTemporaryBlocking(TimeSpan.FromSeconds(5));
            b.ShutdownTemporaryBlocking(TimeSpan.FromSeconds(5));
            // Only a is checked: it must end in the Removed state without KilledAtShutdown being
            // set.
            Assert.Equal("Removed", a.State);
            Assert.False(a.KilledAtShutdown);
            Directory.Delete(folderA, true);
            Directory.Delete(folderB, true);
        }
    }
}
