/*
 * OperationsMonitor sends its requests through a handler that records each one and answers 200.
 * The test enrols the monitor and checks the signed report. It then checks that a refused
 * reconfiguration leaves the enrolment and key as they were, that a restarted monitor continues
 * the sequence, and that Disable ends the enrolment.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Brarafen.App;
using Brarafen.Core;
using Xunit;

namespace Brarafen.Tests;

public class OperationsTests
{
    /// <summary>Takes the requests the monitor sends, and accepts them.</summary>
    sealed class Workspace : HttpMessageHandler
    {
        /// <summary>
        /// The report is sent from another thread; the BlockingCollection lets the test wait up to
        /// 15 seconds for it.
        /// </summary>
        public readonly BlockingCollection<(Uri Uri, byte[] Body)> Requests = new();
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            Requests.Add((request.RequestUri!, await request.Content!.ReadAsByteArrayAsync()));
            return new HttpResponseMessage(HttpStatusCode.OK);
        }
    }

    [Fact]
    public void EnrolledMonitorSendsASignedReportAndBadInputKeepsTheEnrolment()
    {
        var workspace = new Workspace();
        var monitor = new OperationsMonitor(workspace) { HostState = () => (true, 2) };
        // Disabling first clears any enrolment left from an earlier run, so Enrolled becoming true
        // comes from this Configure.
        monitor.Disable();
        var key = Convert.FromBase64String(monitor.PublicKey());
        Guid org = Guid.NewGuid(), device = Guid.NewGuid();
        monitor.Configure("https://localhost", org.ToString(), device.ToString());
        Assert.True(monitor.Enrolled);

        Assert.True(workspace.Requests.TryTake(out var report, 15000));
        Assert.Equal("https://localhost/operations/v1/reports", report.Uri.ToString());
        // The signature covers the envelope's bytes up to its own member.
        var text = Encoding.UTF8.GetString(report.Body);
        int at = text.LastIndexOf(",\"signature\":", StringComparison.Ordinal);
        // Cutting at the last signature member and closing the brace rebuilds the signed bytes:
        // {"a":1,"signature":"x"} becomes {"a":1}.
        var signed = Encoding.UTF8.GetBytes(text.Substring(0, at) + "}");
        var json = JsonDocument.Parse(text).RootElement;
        Assert.True(Ed25519Key.Verify(key, signed, Convert.FromBase64String(json.GetProperty("signature").GetString()!)));
        Assert.Equal(device.ToString(), json.GetProperty("device_id").GetString());
        Assert.Equal(org.ToString(), json.GetProperty("org_id").GetString());
        var metrics = json.GetProperty("metrics");
        // HostState returned (true, 2), so host_ready is 1 and active_sessions is 2.
        Assert.Equal(1, metrics.GetProperty("host_ready").GetInt64());
        Assert.Equal(2, metrics.GetProperty("active_sessions").GetInt64());
        foreach (var name in new[] { "cpu_percent", "memory_percent", "disk_free_bytes", "uptime_seconds" })
            Assert.True(metrics.TryGetProperty(name, out _), name);

        // Another port is not a bare HTTPS origin: refused, and the enrolment stands.
        Assert.ThrowsAny<Exception>(() => monitor.Configure("https://localhost:8443", org.ToString(), device.ToString()));
        Assert.True(monitor.Enrolled);
        Assert.Equal(key, Convert.FromBase64String(monitor.PublicKey()));

        // Restarted, the sequence goes on from where it was.
        monitor.Stop();
        // A new monitor on the same saved state must find the enrolment without another Configure.
        var again = new OperationsMonitor(workspace);
        again.Start();
        Assert.True(again.Enrolled);
        Assert.True(workspace.Requests.TryTake(out var next, 15000));
        Assert.Equal(json.GetProperty("sequence").GetInt64() + 1, JsonDocument.Parse(next.Body).RootElement.GetProperty("sequence").GetInt64());
        again.Disable();
        Assert.False(again.Enrolled);
    }
}
