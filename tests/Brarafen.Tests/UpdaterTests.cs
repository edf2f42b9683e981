/*
 * Checks the updater against a fake feed passed to Updater as its message handler. Feed answers
 * every request itself: paths ending in .zip get a small zip package and are counted, and anything
 * else gets a JSON feed naming version 9.9.9, the given build, and x64 and x86 entries with the
 * package's length, SHA-256 and signature. The tests compare Check's message and how many times
 * the package was fetched.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Brarafen.App;
using Brarafen.Core;
using Xunit;

namespace Brarafen.Tests;

public class UpdaterTests
{
    /// <summary>Serves a feed and its package, as the update service would, for any address.</summary>
    sealed class Feed(long build, bool reachable = true) : HttpMessageHandler
    {
        public int PackageRequests;
        readonly byte[] _zip = Package(build);

        static byte[] Package(long build)
        {
            var data = new MemoryStream();
            // leaveOpen true keeps the MemoryStream usable after the archive is disposed.
            // Disposing the archive writes the zip's central directory, so ToArray comes after the
            // using.
            using (var zip = new ZipArchive(data, ZipArchiveMode.Create, true))
            {
                using (var w = new StreamWriter(zip.CreateEntry("Skylight/skylight-build.txt").Open())) w.Write(build);
                using (var w = zip.CreateEntry("Skylight/Skylight.exe").Open()) w.Write([0x4D, 0x5A], 0, 2);
            }
            return data.ToArray();
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            // Thrown for every request when the feed is unreachable; Check's message carries this
            // text.
            if (!reachable) throw new HttpRequestException("No such host is known.");
            byte[] body;
            if (request.RequestUri!.AbsolutePath.EndsWith(".zip")) { PackageRequests++; body = _zip; }
            else
            {
                string sha;
                // The hash as hex without dashes: 64 uppercase characters.
                using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(_zip)).Replace("-", "");
                // Signed with a key of the test's own: the pinned key is not ours to sign with.
                var signature = Convert.ToBase64String(new Ed25519Key().Sign(_zip));
                body = Encoding.UTF8.GetBytes($"{{\"version\":\"9.9.9\",\"build\":{build},\"packages\":{{\"x64\":{{\"url\":\"https://updates.example/p.zip\",\"length\":{_zip.Length},\"sha256\":\"{sha}\",\"edSignature\":\"{signature}\"}},\"x86\":{{\"url\":\"https://updates.example/p.zip\",\"length\":{_zip.Length},\"sha256\":\"{sha}\",\"edSignature\":\"{signature}\"}}}}}}");
            }
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
        }
    }

    [Fact]
    public void NewerUpdateIsDownloadedAndRefusedWithoutThePinnedSignature()
    {
        // One build ahead counts as newer, so the package is fetched once and then refused.
        var feed = new Feed(Updater.CurrentBuild + 1);
        using var updater = new Updater(feed);
        Assert.Equal("Skylight 9.9.9 was downloaded but not installed: its signature could not be verified.", updater.Check(false).Result);
        Assert.Equal(1, feed.PackageRequests);
    }

    [Fact]
    public void SameBuildIsUpToDateAndAnUnreachableFeedSaysWhy()
    {
        var feed = new Feed(Updater.CurrentBuild);
        using (var updater = new Updater(feed))
            Assert.Equal($"Skylight {Updater.CurrentVersion} is up to date.", updater.Check(false).Result);
        Assert.Equal(0, feed.PackageRequests);
        // Build 2 plays no part here, because the handler throws before any feed is read.
        using (var updater = new Updater(new Feed(2, reachable: false)))
            Assert.Equal("Skylight couldn't check for updates: No such host is known.", updater.Check(false).Result);
    }
}
