using System.Buffers.Binary;

namespace Brarafen.Core;

/// <summary>
/// Streams one file over the encrypted channel in chunks, pacing reads by the channel's pending bytes. The file is opened
/// with shared read/write/delete access; a temporary file's folder is removed once the transfer ends.
/// </summary>
public sealed class FileSender
{
    public uint Id { get; }
    public string Name { get; }
    public ulong Size { get; }
    public Action<double>? OnProgress;
    public Action<bool>? OnFinish; // sent fully (true), cancelled/failed (false)
    private readonly SecureChannel _channel;
    private readonly FileStream _stream;
    private readonly string _file;
    private readonly bool _temporary;
    private ulong _sent;
    private bool _done;
    private DateTime _lastProgress = DateTime.MinValue;

    public FileSender(uint id, string file, string name, bool temporary, SecureChannel channel)
    {
        Id = id; _file = file; Name = name; _temporary = temporary; _channel = channel;
        // Size is read once at open and announced in FileBegin. The receiver rejects any transfer
        // whose total differs from it, so Step reads no further than it.
        _stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        Size = (ulong)_stream.Length;
    }

    public void Start()
    {
        _channel.Send(MsgType.FileBegin, new ByteWriter(64).U32(Id).String(Name).U64(Size).ToArray());
        Step();
    }

    /// <summary>Stop reading and clean up; notify the peer unless it told us.</summary>
    public void Cancel(bool notifyPeer = true)
    {
        if (_done) return;
        if (notifyPeer) _channel.Send(MsgType.FileCancel, new ByteWriter(64).U32(Id).ToArray());
        Finish(false);
    }

    private void Step()
    {
        if (_done) return;
        const int chunk = 256 * 1024;
        var buf = new byte[chunk];
        // Reads continue only while under 1 MiB is queued, and for at most 1 MiB a step, then retry
        // 20 ms later, so one file cannot flood the channel, nor hold its queue while a fast socket
        // drains as fast as it is filled. With 256 KiB reads the queue can reach about 1.25 MiB.
        int budget = 1_048_576;
        while (_channel.PendingBytes < 1_048_576 && budget > 0)
        {
            int read;
            try { read = _stream.Read(buf, 0, (int)Math.Min((ulong)buf.Length, Size - _sent)); }
            catch { Cancel(true); return; }   // vanished mid-transfer → treat as cancelled
            if (read == 0)
            {
                _channel.Send(MsgType.FileEnd, new ByteWriter(64).U32(Id).ToArray());
                OnProgress?.Invoke(1);
                Finish(true);
                return;
            }
            _channel.Send(MsgType.FileChunk, new ByteWriter(read + 4).U32(Id).Raw(buf.AsSpan(0, read)).ToArray());
            _sent += (ulong)read;
            budget -= read;
            // Progress is reported at most every 0.1 s. An empty file reports 1 to avoid dividing
            // by zero.
            if ((DateTime.UtcNow - _lastProgress).TotalSeconds > 0.1)
            {
                _lastProgress = DateTime.UtcNow;
                OnProgress?.Invoke(Size == 0 ? 1 : (double)_sent / Size);
            }
        }
        _channel.Queue.After(0.02, Step);
    }

    private void Finish(bool ok)
    {
        if (_done) return;
        _done = true;
        _stream.Dispose();
        if (_temporary)
            try { Directory.Delete(Path.GetDirectoryName(_file)!, recursive: true); } catch { /* best effort */ }
        // Handlers are detached before the call, so the finish handler runs at most once and the
        // sender keeps no references afterwards.
        var done = OnFinish;
        OnFinish = null; OnProgress = null;
        done?.Invoke(ok);
    }
}

/// <summary>
/// Assembles incoming files into a download folder, streaming to disk. Length-checked against the offer's size; anything
/// that doesn't add up (more bytes than offered, or fewer at the end) is rejected and the partial file deleted.
/// </summary>
public sealed class FileReceiver
{
    public string Folder { get; }
    public Dictionary<uint, Incoming> Files { get; } = new();
    private readonly Dictionary<uint, FileStream> _streams = new();
    public FileReceiver(string folder) => Folder = folder;

    public sealed class Incoming
    {
        public string Name = "", Path = "";
        public ulong Expected, Written;
        public double Progress => Expected == 0 ? 1 : (double)Written / Expected;
    }

    public Incoming? Begin(uint id, string name, ulong size)
    {
        // Any earlier transfer under the same id is dropped and its partial file deleted before
        // the id is reused.
        Cancel(id);
        // Sizes above long.MaxValue are refused because FileStream lengths are signed 64-bit.
        if (Files.Count >= 16 || size > long.MaxValue) return null;   // bound how many transfers one peer can open at once
        try
        {
            Directory.CreateDirectory(Folder);
            var path = FileTransfer.UniquePath(Folder, FileTransfer.SafeName(name));
            var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
            var inc = new Incoming { Name = Path.GetFileName(path), Path = path, Expected = size };
            Files[id] = inc; _streams[id] = stream;
            return inc;
        }
        catch { return null; }
    }

    public enum ChunkResult { Ok, Unknown, Failed }

    /// <summary>Append a chunk. Also refuses more bytes than the offer announced - a peer that sends more must be cancelled,
    /// otherwise it could fill our disk long after the offer itself was sanity checked.</summary>
    public ChunkResult Chunk(uint id, byte[] data)
    {
        if (!Files.TryGetValue(id, out var inc) || !_streams.TryGetValue(id, out var stream)) return ChunkResult.Unknown;
        // Written never exceeds Expected, so the subtraction cannot underflow. An oversized chunk
        // is refused before any of it reaches disk.
        if ((ulong)data.Length > inc.Expected - inc.Written) { Cancel(id); return ChunkResult.Failed; }
        try { stream.Write(data); } catch { Cancel(id); return ChunkResult.Failed; }
        inc.Written += (ulong)data.Length;
        if (inc.Written > inc.Expected) { Cancel(id); return ChunkResult.Failed; }
        return ChunkResult.Ok;
    }

    /// <summary>Close the stream; returns the file's path if every declared byte arrived, otherwise deletes the partial one and returns null.</summary>
    public Incoming? End(uint id)
    {
        if (!Files.Remove(id, out var inc)) return null;
        if (_streams.Remove(id, out var stream)) stream.Dispose();
        // A short file means the peer ended early, so the partial file is removed.
        if (inc.Written != inc.Expected)
        {
            try { File.Delete(inc.Path); } catch { /* best effort */ }
            return null;
        }
        return inc;
    }

    public void Cancel(uint id)
    {
        if (!Files.Remove(id, out var inc)) return;
        if (_streams.Remove(id, out var stream)) stream.Dispose();
        try { File.Delete(inc.Path); } catch { /* best effort */ }
    }

    public void CancelAll() { foreach (var id in Files.Keys.ToList()) Cancel(id); }
}
