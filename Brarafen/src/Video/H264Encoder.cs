/*
 * Wraps a Media Foundation H.264 encoder transform. Create tries hardware encoders first and then
 * synchronous software ones, reusing one instance and closing each candidate that throws. Open
 * sets codec properties and media types, starts streaming and, for asynchronous transforms, starts
 * a thread that reads transform events. Encode turns an NV12 frame into a timed sample: a
 * synchronous transform processes and drains it at once under _lock, while an asynchronous one
 * queues it until FeedQueued has input credit from NeedInput events. Pull retrieves one encoded
 * unit, results and failures (a null Output) go to OnOutput, and Dispose ends streaming and
 * releases everything.
 */
using Brarafen.Core;
using SharpGen.Runtime;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace Brarafen.Video;

/// <summary>
/// Hardware-first Media Foundation H.264 encoder.
///
/// Asynchronous transforms are driven by their events; synchronous ones are
/// polled after each input.
/// </summary>
public sealed class H264Encoder : IDisposable
{
    public string Name { get; private set; } = "";
    public bool IsHardware { get; private set; }
    public int Width { get; }
    public int Height { get; }

    /// <summary>
    /// Receives each encoded unit, and also null when the encoder is closed or an input or output
    /// call fails, so handlers must check for null.
    /// </summary>
    public Action<Output>? OnOutput;
    /// <summary>
    /// Raised only on the synchronous path, when an input was accepted but yielded no output yet.
    /// </summary>
    public Action? OnPending;

    /// <summary>
    /// Keyframe comes from the sample's CleanPoint attribute and is false when that attribute is
    /// missing; AnnexB holds the bytes copied out of the output sample.
    /// </summary>
    public sealed record Output(bool Keyframe, byte[]? AnnexB);

    /// <summary>Set false once the encoder has shown it will not honour keyframe requests.</summary>
    public bool CanForceKeyframe { get; private set; } = true;

    // Per-session
    private IMFTransform? _mft;
    private ICodecAPI? _codec;
    private IMFMediaEventGenerator? _events;
    private bool _async;
    /// <summary>
    /// Byte size of the buffer Pull allocates when the transform does not supply its own output
    /// samples.
    /// </summary>
    private int _outputSize;
    private bool _providesSamples;
    private Thread? _eventThread;
    private volatile bool _disposed;

    // Async
    private readonly ConcurrentQueue<(IMFSample Sample, bool Key)> _queued = new();
    /// <summary>
    /// NeedInput events not yet matched by a ProcessInput call; changed only under _lock.
    /// </summary>
    private int _needInput;
    /// <summary>
    /// Incremented for each queued asynchronous frame, decremented when an output arrives or that
    /// frame's input fails.
    /// </summary>
    private int _pending;
    /// <summary>
    /// Serializes calls into the transform after Open: ProcessInput, Pull, bitrate changes and
    /// Dispose.
    /// </summary>
    private readonly object _lock = new();

    private readonly VideoSubmissionClock _submissionClock = new();

    // Config
    private readonly int _fps;
    private int _bitrate;
    
    // Diagnostics
    private string _step = "";

    private H264Encoder(int width, int height, int fps, int bitrate)
    {
        Width = width; Height = height; _fps = fps; _bitrate = bitrate;
    }

    /// <summary>
    /// Hardware candidates are tried only when allowHardware is true. A candidate that throws is
    /// closed and the next one tried, and because the instance is reused, the logged Name and _step
    /// belong to the failing candidate.
    /// </summary>
    public static H264Encoder Create(int width, int height, int fps, int bitrate,
        bool allowHardware = true)
    {
        H264Encoder enc = new(width, height, fps, bitrate);
        if (allowHardware)
        {
            foreach (var activate in MF.Enumerate(TransformCategoryGuids.VideoEncoder,
                         MF.EnumHardware | MF.EnumSortAndFilter,
                         VideoFormatGuids.NV12, VideoFormatGuids.H264))
            {
                try { if (enc.Open(activate, hardware: true)) return enc; }
                catch (Exception ex) { Log.Error($"Hardware encoder {enc.Name} ({enc._step}): {ex.Message}"); enc.Close(); }
            }
        }
        foreach (var activate in MF.Enumerate(TransformCategoryGuids.VideoEncoder,
                     MF.EnumSyncMft | MF.EnumSortAndFilter,
                     VideoFormatGuids.NV12, VideoFormatGuids.H264))
        {
            try { if (enc.Open(activate, hardware: false)) return enc; }
            catch (Exception ex) { Log.Error($"Software encoder {enc.Name} ({enc._step}): {ex.Message}"); enc.Close(); }
        }
        // Reached only when every candidate returned false or threw.
        throw new InvalidOperationException(
            "No H.264 encoder is available. On Windows N editions, install the Media Feature Pack.");
    }

    /// <summary>
    /// _step records the current stage so a thrown exception can be logged with where it happened.
    /// CodecApi.Set results are ignored, so a property the encoder refuses keeps its default.
    /// </summary>
    private bool Open(IMFActivate activate, bool hardware)
    {
        try { Name = activate.GetString(TransformAttributeKeys.MftFriendlyNameAttribute); }
        catch { Name = hardware ? "Hardware encoder" : "Software encoder"; }

        _step = "activate";
        var mft = activate.ActivateObject<IMFTransform>();
        _mft = mft;

        using var attr = mft.Attributes;
        _async = false;
        // If the attribute cannot be read, _async stays false and the transform is driven
        // synchronously.
        try { _async = attr.GetUInt32(TransformAttributeKeys.TransformAsync) != 0; }
        catch { }
        // Media Foundation rejects calls on an asynchronous transform until it is unlocked, so
        // this must precede any other use.
        if (_async) attr.Set(TransformAttributeKeys.TransformAsyncUnlock, 1u);
        try { attr.Set(CodecApi.LowLatencyMode, 1u); } catch { }

        _codec = CodecApi.For(mft);
        CodecApi.Set(_codec, CodecApi.LowLatencyMode, 1);
        CodecApi.Set(_codec, CodecApi.RateControlMode, 0); // CBR
        CodecApi.Set(_codec, CodecApi.MeanBitRate, (uint)_bitrate);
        CodecApi.Set(_codec, CodecApi.BPictureCount, 0);
        // Twenty seconds of frames, at least 60: 30 fps gives 600, 2 fps gives 40 which is raised
        // to 60.
        CodecApi.Set(_codec, CodecApi.GopSize, (uint)Math.Max(_fps * 20, 60));
        CodecApi.Set(_codec, CodecApi.QualityVsSpeed, 30);

        _step = "output type";
        // The output type is set before the input type, the order Media Foundation encoders
        // expect.
        using (var outType = MF.VideoType(VideoFormatGuids.H264, Width, Height, _fps, _bitrate))
        {
            outType.Set(MediaTypeAttributeKeys.Mpeg2Profile, 100u); // High profile
            mft.SetOutputType(0, outType, 0);
        }
        _step = "input type";
        using (var inType = MF.VideoType(VideoFormatGuids.NV12, Width, Height, _fps, 0))
            mft.SetInputType(0, inType, 0);

        _step = "start";
        var output = mft.GetOutputStreamInfo(0);
        // At least one uncompressed NV12 frame: 1920x1080 gives 1920*1080*3/2 = 3,110,400 bytes.
        _outputSize = Math.Max(output.Size, Width * Height * 3 / 2);
        // When set, Pull passes no sample and uses the one the transform returns.
        _providesSamples = (output.Flags & (OutputStreamInfoFlags.ProvidesSamples | OutputStreamInfoFlags.CanProvideSamples)) != 0;

        _step = "begin streaming";
        // Both streaming messages are sent before any input is submitted.
        mft.ProcessMessage(TMessageType.NotifyBeginStreaming, 0);
        _step = "start of stream";
        mft.ProcessMessage(TMessageType.NotifyStartOfStream, 0);

        if (_async)
        {
            _events = mft.QueryInterface<IMFMediaEventGenerator>();
            // A background thread, so it does not keep the process alive; it runs until _disposed
            // is set or GetEvent fails.
            _eventThread = new Thread(EventLoop)
            {
                IsBackground = true, Name = "encoder-events",
                Priority = ThreadPriority.AboveNormal
            };
            _eventThread.Start();
        }

        // Set only after every stage succeeded.
        IsHardware = hardware;
        Log.Info($"Encoder: {Name} ({(hardware ? "hardware" : "software")}, {(_async ? "async" : "sync")}) {Width}x{Height}@{_fps}");
        return true;
    }

    public void SetBitrate(int bps)
    {
        // An unchanged value makes no call; the lock keeps the change from landing inside
        // ProcessInput or Pull, and a refused value is ignored.
        if (bps == _bitrate) return;
        _bitrate = bps;
        lock (_lock) CodecApi.Set(_codec, CodecApi.MeanBitRate, (uint)bps);
    }

    // -- Public API ----------------------------------------
    public void Encode(byte[] nv12, bool keyframe)
    {
        // After Dispose, or when no transform is open, the frame is dropped and OnOutput gets
        // null.
        if (_disposed || _mft is null) { OnOutput?.Invoke(null!); return; }

        // Duration in 100-nanosecond units: at 30 fps, 10,000,000 / 30 = 333,333; an fps of zero
        // or less counts as 1.
        long duration = 10_000_000L / Math.Max(1, _fps);
        IMFSample sample = MF.Sample(nv12, _submissionClock.Next(Timestamp.Now()), duration);

        if (!_async)
        {
            lock (_lock)
            {
                try
                {
                    // A refused keyframe request clears CanForceKeyframe for good, but the frame
                    // is still submitted.
                    if (keyframe && !CodecApi.Set(_codec, CodecApi.ForceKeyFrame, 1))
                        CanForceKeyframe = false;
                    _mft.ProcessInput(0, sample, 0);
                    sample.Dispose();
                    bool produced = false;
                    // A synchronous transform does not signal output, so everything available is
                    // drained after each input until Pull returns null.
                    for (; ; )
                    {
                        Output? o = Pull();
                        if (o is null) break;
                        produced = true;
                        OnOutput?.Invoke(o);
                    }
                    if (!produced) OnPending?.Invoke();
                }
                catch (Exception ex)
                {
                    // The sample is disposed here too, and OnOutput gets null in place of this
                    // frame.
                    sample.Dispose();
                    Log.Error("Encode: " + ex.Message);
                    OnOutput?.Invoke(null!);
                }
            }
            return;
        }

        Interlocked.Increment(ref _pending);
        _queued.Enqueue((sample, keyframe));
        // Submits at once if the transform has already asked for input; otherwise the sample waits
        // for the next NeedInput event.
        FeedQueued();
    }

    /// <summary>
    /// Called from Encode and from the event thread; the lock keeps a single submitter. Each
    /// NeedInput credit allows one ProcessInput, and the loop stops when credits or queued samples
    /// run out.
    /// </summary>
    private void FeedQueued()
    {
        lock (_lock)
        {
            while (_needInput > 0 && _queued.TryDequeue(out var item))
            {
                _needInput--;
                try
                {
                    if (item.Key && !CodecApi.Set(_codec, CodecApi.ForceKeyFrame, 1))
                        CanForceKeyframe = false;
                    _mft!.ProcessInput(0, item.Sample, 0);
                }
                catch (Exception ex)
                {
                    Log.Error("Encode: " + ex.Message);
                    Interlocked.Decrement(ref _pending);
                    OnOutput?.Invoke(null!);
                }
                finally { item.Sample.Dispose(); }
            }
        }
    }

    /// <summary>
    /// GetEvent(0) blocks until the next event. A failure, such as after Dispose shut the transform
    /// down, ends the loop and is logged only while not disposed; other event types are ignored.
    /// </summary>
    private void EventLoop()
    {
        var gen = _events!;
        while (!_disposed)
        {
            IMFMediaEvent ev;
            try { ev = gen.GetEvent(0); }
            catch
            {
                if (!_disposed) Log.Error("Encoder events stopped.");
                break;
            }

            using (ev)
            {
                switch (ev.EventType)
                {
                    case MediaEventTypes.TransformNeedInput:
                        // The credit is recorded under the lock before FeedQueued tries to use it.
                        lock (_lock) _needInput++;
                        FeedQueued();
                        break;

                    case MediaEventTypes.TransformHaveOutput:
                        Output? o;
                        // Pull runs under the lock so it does not overlap ProcessInput or a
                        // bitrate change. A transform that reports an error, or one that Dispose
                        // closed meanwhile, gives a null output rather than ending the process.
                        try { lock (_lock) o = Pull(); }
                        catch (Exception ex)
                        {
                            if (!_disposed) { Log.Error("Encode: " + ex.Message); OnOutput?.Invoke(null!); }
                            break;
                        }
                        // A null result (more input needed or a type change) leaves _pending
                        // unchanged.
                        if (o is not null)
                        {
                            Interlocked.Decrement(ref _pending);
                            OnOutput?.Invoke(o);
                        }
                        break;
                }
            }
        }
    }

    // -- Produce one access unit ---------------------------
    // Returns null when the transform needs more input or has changed its output type.
    private Output? Pull()
    {
        // Makes one ProcessOutput call and returns one unit; the caller must hold _lock.
        IMFTransform mft = _mft!;
        IMFSample? allocated = null;
        if (!_providesSamples)
        {
            // The memory buffer wrapper is disposed after AddBuffer, since the sample keeps its
            // own reference to the buffer.
            allocated = MediaFactory.MFCreateSample();
            using var mem = MediaFactory.MFCreateMemoryBuffer(_outputSize);
            allocated.AddBuffer(mem);
        }

        var buf = new OutputDataBuffer { StreamID = 0, Sample = allocated };
        Result hr = mft.ProcessOutput(ProcessOutputFlags.None, 1,
            ref buf, out ProcessOutputStatus _);

        try
        {
            if (hr == ResultCode.TransformNeedMoreInput) return null;
            if (hr == ResultCode.TransformStreamChange)
            {
                // The first available output type is adopted and null is returned; data comes on a
                // later Pull.
                using (var t = mft.GetOutputAvailableType(0, 0))
                    mft.SetOutputType(0, t, 0);
                return null;
            }
            // Any other failure throws to the caller.
            hr.CheckError();

            IMFSample? s = buf.Sample;
            if (s is null) return null;

            byte[] data = MF.Bytes(s);
            bool key = false;
            try { key = s.GetUInt32(SampleAttributeKeys.CleanPoint) != 0; }
            catch { }
            return new Output(key, data);
        }
        finally
        {
            // A sample returned by the transform is disposed only if it is not the one allocated
            // here, so none is disposed twice; the data was already copied out.
            if (buf.Sample is not null && buf.Sample != allocated) buf.Sample.Dispose();
            allocated?.Dispose();
            buf.Events?.Dispose();
        }
    }

    /// <summary>
    /// Each release is guarded so one failure does not skip the rest, and fields are cleared so
    /// Create can open the next candidate on the same instance.
    /// </summary>
    private void Close()
    {
        try { _events?.Dispose(); } catch { }
        try { if (_codec is not null) Marshal.ReleaseComObject(_codec); } catch { }
        try { _mft?.Dispose(); } catch { }
        _events = null; _codec = null; _mft = null;
    }

    public void Dispose()
    {
        if (_disposed) return;

        // Set before taking the lock so Encode drops new frames and the event loop ends without
        // logging the error shutdown causes.
        _disposed = true;

        lock (_lock)
        {
            // End of stream, end of streaming, then shutdown, each failure ignored.
            try { _mft?.ProcessMessage(TMessageType.NotifyEndOfStream, 0); } catch { }
            try { _mft?.ProcessMessage(TMessageType.NotifyEndStreaming, 0); } catch { }
            try { using var sh = _mft?.QueryInterfaceOrNull<IMFShutdown>(); sh?.Shutdown(); }
            catch { }

            // Frames queued but never submitted are disposed here.
            while (_queued.TryDequeue(out var q))
                q.Sample.Dispose();

            Close();
        }
    }
}
