using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Brarafen.Core;
using Brarafen.Platform;
using Xunit;

// One test at a time: they share this process's window thread, clipboard (a temporary session clears
// it as it ends) and screen, and Mono's first loading of a type on several threads at once is not
// reliable ("Method has zero rva").
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brarafen.Tests;

/// <summary>
/// What the hosting tests share: a free loopback port, and a host joined as AppModel joins it: the
/// program's own WindowsHost, made on the tests' one window thread (which owns the clipboard), with
/// remote access covered. Every window of the tests lives on that thread: Mono marshals every
/// window thread's context through one control, made on the first thread that needs one.
/// </summary>
static class Hosting
{
    static readonly Lazy<(WindowsHost Platform, SynchronizationContext Ui)> Window = new(() =>
    {
        (WindowsHost, SynchronizationContext)? made = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            made = (new WindowsHost(), SynchronizationContext.Current!);
            ready.Set();
            Application.Run();
        }) { IsBackground = true, Name = "host window" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return made!.Value;
    });

    /// <summary>Runs <paramref name="action"/> on the host's window thread.</summary>
    public static T OnWindowThread<T>(Func<T> action)
    {
        T result = default!;
        Window.Value.Ui.Send(_ => result = action(), null);
        return result;
    }

    /// <summary>Every control inside <paramref name="parent"/>, for the tests that drive the program's windows.</summary>
    public static IEnumerable<Control> Descendants(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => Descendants(child).Prepend(child));

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static HostServer Start(int port, string hostID = "123456789", bool approval = false, byte[]? totp = null,
        TrustedDeviceList? trusted = null, Ed25519Key? identity = null)
    {
        var server = new HostServer(new HostServer.Settings(true, "Test PC", hostID, "secret", approval, new HostPolicy(), port, totp, trusted),
            Window.Value.Platform, identity ?? new Ed25519Key()) { Limiter = new AttemptLimiter(), RemoteAccessCovered = () => true };
        server.Start();
        Assert.Equal(HostServer.LinkState.Running, server.State);
        return server;
    }
}
