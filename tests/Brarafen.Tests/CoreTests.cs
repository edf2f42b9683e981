/*
 * Tests for the serial queue and the secure channel. The queue tests post plain, delayed, nested
 * and repeating items and check their order and counts, that a throwing item doesn't stop later
 * ones, and that posts made after Dispose never run. ChannelPair joins two SecureChannels over a
 * pair of in-memory transports. It also returns A's raw transport, so a test can put bytes on the
 * wire that never passed through A's channel.
 */
using System.Collections.Concurrent;
using Brarafen.Core;
using Xunit;

namespace Brarafen.Tests;

public class CoreTests
{
    [Fact]
    public void SerialQueueKeepsOrderAndRunsTimers()
    {
        using var queue = new SerialQueue("test");
        var seen = new ConcurrentQueue<string>();
        var done = new ManualResetEventSlim();
        int ticks = 0;
        IDisposable? every = null;
        queue.After(0.0005, () => seen.Enqueue("after"));
        // Copying i into n gives each closure its own number; the 100 items must then come out as
        // n0 to n99 in order.
        for (int i = 0; i < 100; i++) { int n = i; queue.Async(() => seen.Enqueue("n" + n)); }
        // Async from inside an item still enqueues behind what is already waiting.
        queue.Async(() => { queue.Async(() => seen.Enqueue("nested")); seen.Enqueue("outer"); });
        every = queue.Every(TimeSpan.FromMilliseconds(1), TimeSpan.FromMilliseconds(2), () =>
        {
            // The repeating item disposes its own handle on its third tick, and ticks must still
            // be 3 afterwards, so no tick runs after that.
            if (++ticks == 3) { every!.Dispose(); done.Set(); }
        });
        Assert.True(done.Wait(5000));
        // The short sleep gives any late tick a chance to run before the list is read.
        Thread.Sleep(20);
        var list = seen.ToList();
        // "nested" also starts with "n", so it is filtered out before the order of the 100
        // numbered items is compared.
        Assert.Equal(Enumerable.Range(0, 100).Select(i => "n" + i), list.Where(s => s.StartsWith("n") && s != "nested"));
        Assert.True(list.IndexOf("outer") < list.IndexOf("nested"));
        Assert.Contains("after", list);
        Assert.Equal(3, ticks);
    }

    [Fact]
    public void SerialQueueSurvivesAFailingItemAndIgnoresPostsAfterDispose()
    {
        var queue = new SerialQueue("test");
        var ran = new ManualResetEventSlim();
        queue.Async(() => throw new InvalidOperationException("boom"));
        // Because ran is set by the item after the throwing one, the queue went on past the
        // failure.
        queue.Async(ran.Set);
        Assert.True(ran.Wait(5000));
        var late = false;
        // Dispose runs as an item of the queue itself; the later post must never set late.
        queue.Async(queue.Dispose);
        Thread.Sleep(50);
        queue.Async(() => late = true);
        Thread.Sleep(50);
        Assert.False(late);
    }

    static (SecureChannel A, SecureChannel B, MemoryTransport RawA) ChannelPair()
    {
        var key1 = Rand.Bytes(32); var key2 = Rand.Bytes(32);
        var qa = new SerialQueue("a"); var qb = new SerialQueue("b");
        var (ta, tb) = MemoryTransport.Pair(qa, qb);
        // Each side gets the two keys in the opposite order, so what one side seals the other can
        // open.
        return (new SecureChannel(ta, qa, key1, key2), new SecureChannel(tb, qb, key2, key1), ta);
    }

    [Fact]
    public void SecureChannelCarriesMessagesAndRefusesATamperedRecord()
    {
        var (a, b, rawA) = ChannelPair();
        var got = new BlockingCollection<(MsgType, byte[])>();
        string? closed = null;
        var closedEvent = new ManualResetEventSlim();
        b.OnMessage = (t, d) => got.Add((t, d));
        b.OnClose = reason => { closed = reason; closedEvent.Set(); };
        // 150,000 random bytes check that a large message arrives whole and unchanged.
        var big = Rand.Bytes(150_000);
        a.Queue.Async(() => { a.Send(MsgType.Ping, new byte[] { 1, 2, 3 }); a.Send(MsgType.VideoFrame, big); });
        Assert.True(got.TryTake(out var first, 5000));
        Assert.Equal(MsgType.Ping, first.Item1);
        Assert.Equal(new byte[] { 1, 2, 3 }, first.Item2);
        Assert.True(got.TryTake(out var second, 5000));
        Assert.Equal(big, second.Item2);

        // A record sealed under another key does not open: the channel fails instead of passing it on.
        var forged = new RecordCipher(Rand.Bytes(32)).Seal(new byte[] { (byte)MsgType.Ping, 0, 9 });
        // This goes straight onto A's transport, so B receives a record sealed under a random key.
        rawA.Send(forged);
        Assert.True(closedEvent.Wait(5000));
        Assert.Equal("The connection was tampered with or corrupted.", closed);
        // After the close, nothing from the forged record reaches OnMessage.
        Assert.False(got.TryTake(out _, 200));
    }
}
