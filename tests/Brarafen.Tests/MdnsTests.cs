/*
 * Three Mdns instances run in one process: two advertise the same name with different ports and
 * IDs, and the third browses and gathers every list it reports. The test waits until both
 * advertisements are heard, then stops one and waits for a list without it.
 */
using System.Collections.Concurrent;
using Brarafen.Core;
using Xunit;

namespace Brarafen.Tests;

// Multicast: run only inside ../shared/loopback-only, as the README's test command does.
public class MdnsTests
{
    [Fact]
    public void OneInstanceFindsAnothersAdvertisementUntilItStopsAndTwoOfOneNameBoth()
    {
        using var host = new Mdns();
        using var twin = new Mdns();
        using var browser = new Mdns();
        var lists = new BlockingCollection<IReadOnlyList<Mdns.Service>>();
        browser.OnChange = lists.Add;
        host.Advertise("Alpha PC", 47811, "111222333");
        twin.Advertise("Alpha PC", 47812, "444555666");
        browser.Browse();

        IReadOnlyList<Mdns.Service> heard = [];
        while (heard.Count(s => s.Name == "Alpha PC") < 2 && lists.TryTake(out var list, 10000)) heard = list;
        var found = heard.FirstOrDefault(s => s.HostID == "111222333");
        Assert.NotNull(found);
        Assert.Equal("Alpha PC", found!.Name);
        Assert.Equal(47811, found.Port);
        Assert.True(System.Net.IPAddress.TryParse(found.Address, out _));
        // Another PC of the same name is kept apart by its ID.
        Assert.Equal(47812, Assert.Single(heard, s => s.HostID == "444555666").Port);

        host.StopAdvertising();
        bool gone = false;
        while (!gone && lists.TryTake(out var list, 10000)) gone = list.All(s => s.HostID != "111222333");
        Assert.True(gone);
    }
}
