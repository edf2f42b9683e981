using System.Collections.Concurrent;
using Brarafen.Core;
using Xunit;

namespace Brarafen.Tests;

// Multicast: run only inside ../shared/loopback-only, as the README's test command does.
public class MdnsTests
{
    [Fact]
    public void OneInstanceFindsAnothersAdvertisementUntilItStops()
    {
        using var host = new Mdns();
        using var browser = new Mdns();
        var lists = new BlockingCollection<IReadOnlyList<Mdns.Service>>();
        browser.OnChange = lists.Add;
        host.Advertise("Alpha PC", 47811, "111222333");
        browser.Browse();

        Mdns.Service? found = null;
        while (found == null && lists.TryTake(out var list, 10000)) found = list.FirstOrDefault(s => s.HostID == "111222333");
        Assert.NotNull(found);
        Assert.Equal("Alpha PC", found!.Name);
        Assert.Equal(47811, found.Port);
        Assert.True(System.Net.IPAddress.TryParse(found.Address, out _));

        host.StopAdvertising();
        bool gone = false;
        while (!gone && lists.TryTake(out var list, 10000)) gone = list.All(s => s.HostID != "111222333");
        Assert.True(gone);
    }
}
