/*
 * Drives a viewer against a local host on a free port through sign-in, password lockout, a
 * time-based verification code, host approval and trusted devices, and then, once connected,
 * through file transfer, sound and the clipboard. Viewer wraps a ViewerConnection and turns its
 * callbacks into a queue of states and one-shot results. Its Final call connects and blocks until
 * the attempt either connects or disconnects. Each test starts its own host and stops it at the
 * end, and SessionMediaTests reaches the host's clipboard through Hosting's window thread.
 */
using System.Collections.Concurrent;
using System.Windows.Forms;
using Brarafen.Core;
using Brarafen.Video;
using Concentus;
using Xunit;

namespace Brarafen.Tests;

/// <summary>A viewer whose states, session info and video are collected as they arrive.</summary>
sealed class Viewer
{
    public readonly ViewerConnection Connection;
    /// <summary>
    /// Final takes states from here, so each state is consumed once; Seen keeps a copy of every
    /// state for checks made afterwards, such as whether AwaitingApproval went by.
    /// </summary>
    public readonly BlockingCollection<ViewerConnection.State> States = new();
    public readonly ConcurrentQueue<ViewerConnection.State> Seen = new();
    /// <summary>
    /// TrySetResult keeps only the first session info and the first video packet; later ones are
    /// dropped without throwing.
    /// </summary>
    public readonly TaskCompletionSource<SessionInfo> Info = new();
    public readonly TaskCompletionSource<VideoPacket> Video = new();

    public Viewer(int port, string password)
    {
        Connection = new ViewerConnection(new ConnectTarget.Direct("127.0.0.1", port), password, "Viewer", a => a())
        {
            OnSessionInfo = (info, _) => Info.TrySetResult(info),
            OnVideo = v => Video.TrySetResult(v),
        };
        // Set after the initializer; every state goes into Seen first and then into States.
        Connection.OnState = s => { Seen.Enqueue(s); States.Add(s); };
    }

    public ViewerConnection.State Final()
    {
        Connection.Connect();
        // Each wait allows 20 seconds for the next state. States other than Connected and
        // Disconnected, such as AwaitingApproval, are passed over, and a 20-second gap with no
        // state throws.
        while (States.TryTake(out var s, 20000))
            if (s is ViewerConnection.Connected or ViewerConnection.Disconnected) return s;
        throw new TimeoutException("No final state.");
    }
}

public class SignInTests
{
    [Fact]
    public void ViewerSignsInAndGetsSessionInfoAndThePicture()
    {
        // Every test gets its own host on a free port, stopped at the end.
        int port = Hosting.FreePort();
        var server = Hosting.Start(port);
        var viewer = new Viewer(port, "secret");
        Assert.IsType<ViewerConnection.Connected>(viewer.Final());
        Assert.True(viewer.Info.Task.Wait(10000));
        var display = viewer.Info.Task.Result.Displays[0];
        Assert.Equal("Main display", display.Name);
        Assert.True(viewer.Video.Task.Wait(10000));
        Assert.True(viewer.Video.Task.Result.IsKeyframe);
        // The host's screen, captured and encoded, decodes to a picture of the display's size.
        using (var decoder = new VideoDecoder(VideoCodec.H264))
        {
            // Assert.Single means the keyframe alone must decode to exactly one picture, with no
            // earlier frame needed.
            var picture = Assert.Single(decoder.Decode(viewer.Video.Task.Result));
            Assert.Equal((display.WidthPoints, display.HeightPoints), (picture.Width, picture.Height));
        }
        viewer.Connection.Disconnect();
        server.Stop();
    }

    [Fact]
    public void WrongPasswordIsRefusedThenLockedOut()
    {
        int port = Hosting.FreePort();
        var server = Hosting.Start(port);
        // Starting at 1 makes MaxFailures - 1 wrong attempts, each refused as a wrong password; if
        // MaxFailures were 5, guess1 to guess4 are refused this way and the fifth attempt is the
        // one answered with LockedOut.
        for (int i = 1; i < AttemptLimiter.MaxFailures; i++)
        {
            var wrong = new Viewer(port, "guess" + i);
            Assert.Equal("The password is incorrect.", Assert.IsType<ViewerConnection.Disconnected>(wrong.Final()).Reason);
        }
        var last = new Viewer(port, "guess");
        Assert.IsType<ViewerConnection.Disconnected>(last.Final());
        // The last attempt is identified by its AuthCode, not by the incorrect-password reason the
        // earlier ones got.
        Assert.Equal(AuthCode.LockedOut, last.Connection.AuthCode);
        // Locked out even with the right password.
        var right = new Viewer(port, "secret");
        Assert.IsType<ViewerConnection.Disconnected>(right.Final());
        Assert.Equal(AuthCode.LockedOut, right.Connection.AuthCode);
        server.Stop();
    }

    [Fact]
    public void HostWithAVerificationCodeAsksForItAndAcceptsTheCurrentOne()
    {
        int port = Hosting.FreePort();
        var secret = Totp.NewSecret();
        var server = Hosting.Start(port, totp: secret);
        var asked = false;
        var viewer = new Viewer(port, "secret");
        // asked records whether the host's hello said a code is required, and the answer is the
        // code computed for the current Unix time.
        viewer.Connection.RequestCode = (hello, answer) =>
        {
            asked = hello.RequiresCode;
            answer(Totp.CodeAt(secret, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
        };
        Assert.IsType<ViewerConnection.Connected>(viewer.Final());
        Assert.True(asked);
        viewer.Connection.Disconnect();

        var wrongCode = new Viewer(port, "secret");
        // Sends 000000 unless that happens to be the current code, in which case 111111, so the
        // answer never matches the code at the moment it is chosen.
        wrongCode.Connection.RequestCode = (_, answer) => answer("000000" == Totp.CodeAt(secret, DateTimeOffset.UtcNow.ToUnixTimeSeconds()) ? "111111" : "000000");
        Assert.Equal(Totp.BadCodeMessage, Assert.IsType<ViewerConnection.Disconnected>(wrongCode.Final()).Reason);
        server.Stop();
    }

    [Fact]
    public void DeclinedApprovalEndsTheAttempt()
    {
        int port = Hosting.FreePort();
        var server = Hosting.Start(port, approval: true);
        string? askedFor = null;
        // Records the requester's name and declines at once; the action returned does nothing.
        server.Approve = (name, peer, decide) => { askedFor = name; decide(false); return () => { }; };
        var viewer = new Viewer(port, "secret");
        Assert.IsType<ViewerConnection.Disconnected>(viewer.Final());
        Assert.Equal(AuthCode.Declined, viewer.Connection.AuthCode);
        Assert.Equal("Viewer", askedFor);
        // Checked in Seen because Final already took AwaitingApproval off States on its way to
        // Disconnected.
        Assert.Contains(viewer.Seen, s => s is ViewerConnection.AwaitingApproval);
        server.Stop();
    }

    [Fact]
    public void TrustedDeviceSignsInWithoutTheCode()
    {
        int port = Hosting.FreePort();
        var trusted = new TrustedDeviceList();
        // device is the viewer's key, enrolled with the host under the label Laptop; identity is
        // the host's key, which the viewer is told to expect through TrustedBy.
        var device = new Ed25519Key();
        trusted.Enroll(device.PublicKey, "Laptop");
        var identity = new Ed25519Key();
        var server = Hosting.Start(port, totp: Totp.NewSecret(), trusted: trusted, identity: identity);
        var viewer = new Viewer(port, "secret");
        viewer.Connection.DeviceKey = device;
        viewer.Connection.TrustedBy = identity.PublicKey;
        // Throwing here means the Connected assertion can only pass if the host never asks for a
        // code.
        viewer.Connection.RequestCode = (_, answer) => throw new InvalidOperationException("A trusted device is not asked for the code.");
        Assert.IsType<ViewerConnection.Connected>(viewer.Final());
        viewer.Connection.Disconnect();

        // A device the host no longer trusts is told so, and asked for the code next time.
        trusted.Clear();
        var removed = new Viewer(port, "secret");
        removed.Connection.DeviceKey = device;
        removed.Connection.TrustedBy = identity.PublicKey;
        Assert.IsType<ViewerConnection.Disconnected>(removed.Final());
        Assert.True(removed.Connection.TrustRejected);
        server.Stop();
    }
}

public class FileTests
{
    [Fact]
    public void ViewerSendsAFileAndDownloadsOneFromABrowsedFolder()
    {
        int port = Hosting.FreePort();
        var server = Hosting.Start(port);
        // One fresh folder per run holds the host's browsable folder, the viewer's downloads and
        // the file to upload, and finally deletes all of it.
        var folder = Path.Combine(Path.GetTempPath(), "brarafen-files-" + Guid.NewGuid().ToString("N"));
        var remote = Directory.CreateDirectory(Path.Combine(folder, "remote")).FullName;
        var downloads = Directory.CreateDirectory(Path.Combine(folder, "downloads")).FullName;
        File.WriteAllText(Path.Combine(remote, "notes.txt"), "from the host");
        // The upload lands in FileTransfer.DownloadsFolder, a folder outside this test's own, so a
        // GUID in the name keeps it apart from any file already there and lets finally delete
        // exactly it.
        var sent = Path.Combine(folder, "upload-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(sent, "from the viewer");
        // done only receives transfers that finished or failed, so each TryTake below waits for
        // the end of one transfer, not for its progress.
        var done = new BlockingCollection<TransferStatus>();
        var connected = new ManualResetEventSlim();
        var viewer = new ViewerConnection(new ConnectTarget.Direct("127.0.0.1", port), "secret", "Viewer", a => a())
        {
            DownloadsFolder = downloads,
            OnTransfer = t => { if (t.Phase is TransferPhase.Done or TransferPhase.Failed) done.Add(t); },
            OnSessionInfo = (_, _) => connected.Set(),
        };
        try
        {
            viewer.Connect();
            // File calls are made only after session info has arrived.
            Assert.True(connected.Wait(20000));
            viewer.SendFile(sent);
            Assert.True(done.TryTake(out var upload, 10000));
            Assert.Equal(TransferPhase.Done, upload.Phase);
            Assert.Equal("from the viewer", File.ReadAllText(Path.Combine(FileTransfer.DownloadsFolder, Path.GetFileName(sent))));

            var listing = new TaskCompletionSource<DirectoryListing>();
            viewer.ListDirectory(remote, listing.SetResult);
            Assert.True(listing.Task.Wait(10000));
            // The remote folder holds only notes.txt, so the listing must have exactly one entry.
            var entry = Assert.Single(listing.Task.Result.Entries);
            Assert.Equal("notes.txt", entry.Name);
            viewer.RequestFile(Path.Combine(remote, entry.Name), entry.Name);
            Assert.True(done.TryTake(out var download, 10000));
            Assert.Equal(TransferPhase.Done, download.Phase);
            Assert.Equal("from the host", File.ReadAllText(Path.Combine(downloads, "notes.txt")));
        }
        finally
        {
            viewer.Disconnect();
            server.Stop();
            File.Delete(Path.Combine(FileTransfer.DownloadsFolder, Path.GetFileName(sent)));
            Directory.Delete(folder, true);
        }
    }
}

public class SessionMediaTests
{
    /// <summary>A viewer signed in to a new host, and the host, ended by the returned action.</summary>
    static (Viewer Viewer, SessionInfo Info, Action End) Session()
    {
        int port = Hosting.FreePort();
        var server = Hosting.Start(port);
        var viewer = new Viewer(port, "secret");
        Assert.IsType<ViewerConnection.Connected>(viewer.Final());
        Assert.True(viewer.Info.Task.Wait(10000));
        // The returned End disconnects the viewer before stopping the host.
        return (viewer, viewer.Info.Task.Result, () => { viewer.Connection.Disconnect(); server.Stop(); });
    }

    [Fact]
    public void HostSoundArrivesAsOpusTheViewerDecodes()
    {
        var (viewer, info, end) = Session();
        var sound = new BlockingCollection<byte[]>();
        viewer.Connection.OnAudio = sound.Add;
        try
        {
            // Sound is asked for by updating the stream settings for the active display with Audio
            // set.
            viewer.Connection.Update(new StreamSettings(info.ActiveDisplay, StreamQuality.Balanced, Audio: true));
            var decoder = OpusCodecFactory.CreateDecoder(48000, 2, null);
            // Holds 960 samples per channel, interleaved for two channels; 960 / 48000 = 20 ms per
            // packet.
            var samples = new short[960 * 2];
            bool heard = false;
            for (int i = 0; i < 10; i++)
            {
                Assert.True(sound.TryTake(out var packet, 10000));
                // 20 ms of 48 kHz stereo each, and, once the encoder has started, not silence.
                Assert.Equal(960, decoder.Decode(packet, samples, 960, false));
                // A sample beyond ±100 in any of the ten packets is enough, so quiet first packets
                // don't fail the test.
                heard |= samples.Any(s => Math.Abs((int)s) > 100);
            }
            Assert.True(heard);
        }
        finally { end(); }
    }

    [Fact]
    public void ClipboardTextCrossesBothWays()
    {
        var (viewer, _, end) = Session();
        var arrived = new BlockingCollection<string>();
        viewer.Connection.OnClipboard = content => { if (content.Text != null) arrived.Add(content.Text); };
        try
        {
            var toHost = "to the host " + Guid.NewGuid();
            viewer.Connection.SendClipboard(ClipboardContent.FromText(toHost));
            string onHost = "";
            // The host's clipboard is read on Hosting's window thread, polled every 100 ms for up
            // to 50 tries, about five seconds.
            for (int i = 0; i < 50 && onHost != toHost; i++) { Thread.Sleep(100); onHost = Hosting.OnWindowThread(Clipboard.GetText); }
            Assert.Equal(toHost, onHost);

            var fromHost = "from the host " + Guid.NewGuid();
            Hosting.OnWindowThread(() => { Clipboard.SetText(fromHost); return true; });
            string? got = null;
            // Clipboard texts that arrive earlier are passed over; the loop stops at the host's
            // text or after 10 seconds with nothing new.
            while (got != fromHost && arrived.TryTake(out got, 10000)) { }
            Assert.Equal(fromHost, got);
        }
        finally { end(); }
    }
}
