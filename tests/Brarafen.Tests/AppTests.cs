using Brarafen.App;
using Xunit;

namespace Brarafen.Tests;

public class AppTests
{
    [Fact]
    public void ModelKeepsSettingsAndSecretsAcrossRestarts()
    {
        var ui = new SynchronizationContext();
        var first = new AppModel(ui);
        Assert.Equal(9, first.Settings.HostID.Length);
        var name = "Test PC " + Guid.NewGuid().ToString("N").Substring(0, 6);
        first.Settings.HostName = name;
        first.SetPassword("persisted-" + name);
        first.Stop();

        var second = new AppModel(ui);
        Assert.Equal(name, second.Settings.HostName);
        Assert.Equal(first.Settings.HostID, second.Settings.HostID);
        Assert.Equal("persisted-" + name, second.Password);
        second.Stop();
    }
}
