/*
 * Tests drive the app from outside through three paths: AppModel built twice over the same saved
 * state, the main window built on the shared window thread from Hosting, and the built executable
 * started under mono with a netsh directory put first on PATH. The firewall tests read the lines
 * that netsh logs, counting only the lines added by this run.
 */
using System.Diagnostics;
using System.Windows.Forms;
using Brarafen.App;
using Brarafen.UI;
using Xunit;

namespace Brarafen.Tests;

public class AppTests
{
    [Fact]
    public void ModelKeepsSettingsAndSecretsAcrossRestarts()
    {
        var ui = new SynchronizationContext();
        var first = new AppModel(ui);
        // A new model already holds a nine-character host ID, and the second model must read the
        // same ID back.
        Assert.Equal(9, first.Settings.HostID.Length);
        // The random suffix makes the name differ from any earlier run's, so the second model can
        // match it only by reading what the first one kept.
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

    [Fact]
    public void SearchingSavedComputersReplacesEveryRow()
    {
        var model = new AppModel(new SynchronizationContext());
        for (int i = 0; i < 4; i++) model.Settings.Computers.Add(new SavedComputer { Name = "Office " + i, Address = $"127.0.0.{i + 2}" });
        Hosting.OnWindowThread(() =>
        {
            // The form is built and searched on the window thread, which owns every test window;
            // OnWindowThread needs a value back, hence the return true.
            using var main = new MainForm(model);
            var rows = Hosting.Descendants(main).OfType<TableLayoutPanel>().ToList();
            Assert.Equal(4, rows.Count);
            // Setting Text is enough to run the search: the old rows must be disposed, not just
            // hidden, and one panel must remain for "Office 2".
            Hosting.Descendants(main).OfType<TextBox>().Single(box => box.AccessibleName == "Search saved computers").Text = "Office 2";
            Assert.All(rows, row => Assert.True(row.IsDisposed));
            Assert.Single(Hosting.Descendants(main).OfType<TableLayoutPanel>());
            return true;
        });
        model.Stop();
    }
}

public class FirewallTests
{
    /// <summary>Skylight.exe as the firewall prompt starts it, with the netsh stand-in first on PATH.</summary>
    static int AllowFirewall(string port)
    {
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "Skylight.exe")}\" {Firewall.AllowArgument} {port}") { UseShellExecute = false };
        // Five folders up from the test output is the repository root; putting stubs/firewall
        // first on PATH makes its netsh the one the program finds.
        var netsh = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "firewall"));
        start.EnvironmentVariables["PATH"] = netsh + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        using var process = Process.Start(start)!;
        // A process that hangs fails the test after a minute instead of blocking the run.
        Assert.True(process.WaitForExit(60000));
        return process.ExitCode;
    }

    [Fact]
    public void AllowFirewallAsksNetshForTheRulesAndRefusesABadPort()
    {
        var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Brarafen", "netsh.log");
        // The log grows across runs, so only lines after the earlier count belong to this call.
        int before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
        Assert.Equal(0, AllowFirewall("47800"));
        var asked = File.ReadAllLines(log).Skip(before).ToList();
        // The first thing asked for is removing the old inbound rules, before any rule is added.
        Assert.StartsWith("advfirewall firewall delete rule name=all dir=in", asked[0]);
        foreach (var name in Firewall.RuleNames(47800))
            Assert.Single(asked, line => line.StartsWith($"advfirewall firewall add rule name={name} dir=in action=allow"));

        // 70000 is above the highest port, 65535, so the program exits with 1 and the log gains no
        // lines.
        Assert.Equal(1, AllowFirewall("70000"));
        Assert.Equal(before + asked.Count, File.ReadAllLines(log).Length);
    }
}
