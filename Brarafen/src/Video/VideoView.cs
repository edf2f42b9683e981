using System.Collections.Concurrent;
using System.Diagnostics;
using Brarafen.Core;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using static Vortice.Direct3D11.D3D11;

using Color = System.Drawing.Color;
using Rectangle = System.Drawing.Rectangle;
using RMapFlags = Vortice.Direct3D11.MapFlags;
using RResourceUsage = Vortice.Direct3D11.ResourceUsage;
using Size = System.Drawing.Size;

namespace Brarafen.Video;

/// <summary>
/// <para>Draws the host's screen. The whole picture is shown, with black bars
/// round it where the aspect ratios of picture and window don't agree.
/// <see cref="FillViewport"/> instead stretches the picture to the window.</para>
///
/// <para>Decoding and drawing run on a thread of their own. Frames are drawn
/// with the GPU video processor, or converted on the CPU where there is no
/// video processor or it refused the frame's size.</para>
/// </summary>
public sealed class VideoView : Control
{
    private Gpu? _gpu;
    private IDXGISwapChain1? _swapChain;
    private ID3D11Texture2D? _staging, _texture;
    private VideoConverter? _converter;
    private Size _converterOut;
    private volatile bool _repaintPending;

    private Thread? _thread;
    /// <summary>
    /// Bounds on queued input: at most 30 packets or 16 &lt;&lt; 20 = 16,777,216 bytes, whichever
    /// is reached first.
    /// </summary>
    private readonly VideoDecodeMailbox _queue = new(maxFrames: 30, maxBytes: 16 << 20);
    private readonly AutoResetEvent _wake = new(false);
    /// <summary>
    /// Written on the UI thread and read on the render thread, hence volatile.
    /// </summary>
    private volatile int _clientW = 1, _clientH = 1;
    private volatile bool _resizePending;
    private volatile bool _fillViewport;
    private volatile bool _closing;
    /// <summary>
    /// _shownFirst, _last and the GPU objects below are used only by the render thread.
    /// </summary>
    private bool _shownFirst;
    private Nv12Frame? _last;
    private Size _cpuOnlySize;
    private ID3D11Texture2D? _cpuFrame;

    /// <summary>Asks the host for a fresh keyframe. Hooked to the connection.</summary>
    public Action? RequestKeyframe;

    /// <summary>Fires once when the first picture actually appears.</summary>
    public Action? FirstFrame;

    /// <summary>H.264 or HEVC, whichever the host sends.</summary>
    public string DecoderDescription { get; private set; } = "H.264 (Media Foundation)";
    /// <summary>Fires if HEVC decoding failed, so the session can recover on H.264.</summary>
    public Action? HevcFailed;

    /// <summary>How we're drawing: GPU video processor, or the CPU.</summary>
    public string RenderPath => _renderPath;

    /// <summary>Where (in this control's own pixels) the whole picture is drawn.</summary>
    public Rectangle PictureRect { get; private set; }

    /// <summary>The size of the picture we're displaying, whole.</summary>
    public Size VideoSize { get; private set; }

    /// <summary>
    /// Off: the host's whole picture, and bars round it where need be.
    /// On: stretched to the window's edges.
    /// </summary>
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public bool FillViewport
    {
        get => _fillViewport;
        set
        {
            _fillViewport = value;
            _resizePending = true;
            Invalidate();
        }
    }
    private volatile string _renderPath = "none yet";
    private readonly byte[] _pad = new byte[16];

    public VideoView()
    {
        // Opaque and AllPaintingInWmPaint skip the background erase, so window painting doesn't
        // wipe the swap chain's picture.
        SetStyle(ControlStyles.Opaque | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Black;
        TabStop = true;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The render thread sizes its swap chain from these, so they must be set before it starts.
        _clientW = ClientSize.Width;
        _clientH = ClientSize.Height;
        // The handle is read here on the UI thread; the render thread only ever gets the raw
        // value.
        var hwnd = Handle;
        _thread = new Thread(() => RenderLoop(hwnd))
        {
            IsBackground = true,
            Name = "video",
            Priority = ThreadPriority.AboveNormal
        };
        _thread.Start();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        _clientW = ClientSize.Width;
        _clientH = ClientSize.Height;
        _resizePending = true;
        _repaintPending = true;
        _wake.Set();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Until the swap chain exists, the window paints itself black. After that, painting is
        // left to the render thread, which presents the last frame again.
        if (_swapChain is null)
        {
            e.Graphics.Clear(Color.Black);
            return;
        }
        _repaintPending = true;
        _wake.Set();
    }

    public void Enqueue(VideoPacket p)
    {
        // Packets that arrive after closing has begun are dropped.
        if (_closing) return;
        // The mailbox decides whether a keyframe is needed and whether the render thread must be
        // woken.
        var r = _queue.Offer(p);
        if (r.KeyframeRequested)
            RequestKeyframe?.Invoke();
        if (r.Accepted)
            _wake.Set();
    }

    public void ResetVideo()
    {
        _queue.Reset();
        // Wakes the render thread so it sees the reset now, not at the end of its 100 ms wait.
        _wake.Set();
    }

    /// <summary>
    /// Owns the decoders, the GPU and everything drawn with it. All of them are created, used and
    /// disposed on this thread.
    /// </summary>
    private void RenderLoop(IntPtr hwnd)
    {
        var decoders = new Dictionary<VideoCodec, VideoDecoder>();
        VideoDecoder decoder;
        try
        {
            _gpu = Gpu.Create(preferredAdapter: -1);
            decoders[VideoCodec.H264] = new VideoDecoder(VideoCodec.H264);
            decoder = decoders[VideoCodec.H264];
            DecoderDescription = decoder.Description;
            CreateSwapChain(hwnd);
        }
        catch (Exception e)
        {
            Log.Error($"Video setup: {e}");
            // The thread ends here, so this control never shows video after a setup failure; what
            // setup made before it failed is freed now.
            foreach (var d in decoders.Values) d.Dispose();
            _gpu?.Dispose();
            BeginInvokeSafe(() => MessageBox.Show(FindForm(), "Skylight can't show video on this PC: " + e.Message, "Skylight"));
            return;
        }

        var pictureTimer = Stopwatch.GetTimestamp();
        int viewGeneration = _queue.Generation;
        bool waitingForKeyframe = false;
        var continuity = new VideoContinuity();
        int lateOutputs = 0;
        long hevcNothingSince = 0;
        int generation = 0;
        while (!_closing)
        {
            // Null means nothing to decode. The loop then only redraws on request, and sleeps up
            // to 100 ms or until woken.
            VideoPacket? p = _queue.Take(out generation);
            if (viewGeneration != generation)
            {
                // New connection: anything still held for the old one is gone.
                viewGeneration = generation;
                // Cleared so FirstFrame fires again for the new connection.
                _shownFirst = false;
                _last = null;
                foreach (var d in decoders.Values) d.Reset();
                continuity.Reset();
                waitingForKeyframe = false;
                lateOutputs = 0;
            }
            string stage = "draw";
            try
            {
                if (p is null)
                {
                    if (_repaintPending)
                    {
                        _repaintPending = false;
                        // The resize comes first so the back buffer matches the window before
                        // drawing.
                        if (_resizePending) ApplyResize();
                        Present(_last);
                        pictureTimer = Stopwatch.GetTimestamp();
                    }
                    _wake.WaitOne(100);
                    continue;
                }

                // On a break in the frame sequence, the decoder is reset and a keyframe is asked
                // for once. Later packets are dropped until one is accepted.
                if (!continuity.Accept(p.FrameNumber, p.IsKeyframe, p.IsRecovery))
                {
                    if (!waitingForKeyframe)
                    {
                        decoder.Reset();
                        RequestKeyframe?.Invoke();
                    }
                    waitingForKeyframe = true;
                    continue;
                }
                waitingForKeyframe = false;

                if (p.Codec != decoder.Codec || !decoders.ContainsKey(p.Codec))
                {
                    // Once HEVC has failed, HEVC packets are dropped while the session moves to
                    // H.264.
                    if (p.Codec == VideoCodec.Hevc && HevcSupport.Failed)
                        continue;
                    if (!p.IsKeyframe)
                    {
                        // A change of decoder starts at a keyframe.
                        waitingForKeyframe = true;
                        RequestKeyframe?.Invoke();
                        continue;
                    }
                    stage = "decoder";
                    if (!decoders.TryGetValue(p.Codec, out var existing))
                    {
                        // If a decoder can't be made, FailHevc is called and the packet is
                        // dropped.
                        try { existing = decoders[p.Codec] = new VideoDecoder(p.Codec); }
                        catch (Exception e)
                        {
                            Log.Error($"{p.Codec} decoder: {e.Message}");
                            FailHevc();
                            continue;
                        }
                    }
                    decoder = existing!;
                    // Reset so the new decoder starts clean at this keyframe.
                    decoder.Reset();
                    DecoderDescription = decoder.Description;
                    Log.Info($"Decoding {decoder.Description}.");
                }

                stage = "decode";
                var frames = decoder.Decode(p);
                if (decoder.Codec == VideoCodec.Hevc)
                {
                    // An HEVC decoder that takes at least 45 packets and a second
                    // and a half without producing a picture is given up on.
                    if (frames.Count > 0) { lateOutputs = 0; }
                    else if (lateOutputs++ == 0) { hevcNothingSince = Stopwatch.GetTimestamp(); }
                    else if (lateOutputs >= 45 &&
                             Stopwatch.GetElapsedTime(hevcNothingSince).TotalSeconds >= 1.5)
                    {
                        Log.Error("The HEVC decoder produced no pictures.");
                        FailHevc();
                        lateOutputs = 0;
                        continue;
                    }
                }

                stage = "draw";
                if (viewGeneration != _queue.Generation) continue;  // disconnected while we were decoding
                if (frames.Count > 0)
                {
                    // The 8 ms gap allows at most about 125 presents a second. A frame held back
                    // here is drawn when the queue next runs dry.
                    var now = Stopwatch.GetElapsedTime(pictureTimer);
                    // Display the latest output; frames closer than 8 ms wait for the next repaint.
                    if (now.TotalMilliseconds >= 8.0)
                    {
                        // Only the last of several outputs is shown; earlier ones are dropped.
                        _last = frames[frames.Count - 1].Unrolled();
                        if (_resizePending) ApplyResize();
                        Present(_last);
                        pictureTimer = Stopwatch.GetTimestamp();
                    }
                    else
                    {
                        _last = frames[frames.Count - 1].Unrolled();
                        _repaintPending = true;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error($"Video ({stage}, {p?.Codec} {p?.Width}×{p?.Height}): {e.Message}");
                // Only decoder and decode failures turn HEVC off; draw failures never do.
                if (p is not null && p.Codec == VideoCodec.Hevc &&
                    (stage == "decode" || stage == "decoder")) FailHevc();
                // After any failure, decoding starts over from a fresh keyframe.
                decoder.Reset();
                continuity.Reset();
                waitingForKeyframe = true;
                RequestKeyframe?.Invoke();
            }
        }

        foreach (var d in decoders.Values) d.Dispose();
        // _gpu is set here, since a failed setup returned early. Its resources are freed before
        // the device itself.
        lock (_gpu.Lock)
        {
            _converter?.Dispose();
            _staging?.Dispose();
            _texture?.Dispose();
            _cpuFrame?.Dispose();
            _swapChain?.Dispose();
        }
        _gpu.Dispose();
    }

    /// <summary>
    /// Turns HEVC off for the rest of this run, once, and tells the session
    /// to recover on H.264.
    /// </summary>
    private void FailHevc()
    {
        // Runs at most once per run. HevcFailed is raised on the UI thread.
        if (HevcSupport.Failed) return;
        HevcSupport.Failed = true;
        Log.Error("HEVC decoding failed; switching to H.264 for the rest of this run.");
        BeginInvokeSafe(() => HevcFailed?.Invoke());
    }

    // ----- GPU -----

    private unsafe void CreateSwapChain(IntPtr hwnd)
    {
        // The swap chain comes from the factory behind the device's own adapter, as DXGI requires.
        using var dxgi = _gpu!.Device.QueryInterface<IDXGIDevice>();
        using var adapter = dxgi.GetAdapter();
        using var factory = adapter.GetParent<IDXGIFactory2>();
        var sz = ClientPixels();
        var desc = new SwapChainDescription1
        {
            Width = (uint)sz.Width, Height = (uint)sz.Height,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            BufferUsage = Usage.RenderTargetOutput,
            BufferCount = 2,
            Scaling = Scaling.Stretch,
            SwapEffect = SwapEffect.FlipDiscard,
            AlphaMode = AlphaMode.Ignore
        };
        _swapChain = factory.CreateSwapChainForHwnd(_gpu.Device, hwnd, desc);
        // Stops DXGI toggling full screen on Alt+Enter.
        factory.MakeWindowAssociation(hwnd, WindowAssociationFlags.IgnoreAltEnter);
    }

    /// <summary>The control's client size, never smaller than one pixel.</summary>
    private Size ClientPixels() => new(Math.Max(1, _clientW), Math.Max(1, _clientH));

    private void ApplyResize()
    {
        // Cleared first, so a resize that arrives during this call sets it again and is applied
        // next time.
        _resizePending = false;
        var sz = ClientPixels();
        lock (_gpu!.Lock)
        {
            // Views cached for the old buffers must go before the buffers are resized.
            _converter?.ForgetViews();
            _swapChain!.ResizeBuffers(2, (uint)sz.Width, (uint)sz.Height, Format.B8G8R8A8_UNorm, SwapChainFlags.None).CheckError();
        }
    }

    private void Present(Nv12Frame? f)
    {
        var gpu = _gpu!;
        // Everything up to the present stays under the device lock.
        lock (gpu.Lock)
        {
        // Sizes come from the back buffer, not the window, so drawing always matches the buffers
        // actually presented.
        using var back = _swapChain!.GetBuffer<ID3D11Texture2D>(0);
        int bw = (int)back.Description.Width, bh = (int)back.Description.Height;

        // With no frame, or one smaller than 2×2, the buffer is cleared to black.
        if (f is null || f.Width < 2 || f.Height < 2)
        {
            using var rtv = gpu.Device.CreateRenderTargetView(back);
            gpu.Context.ClearRenderTargetView(rtv, new Vortice.Mathematics.Color4(0, 0, 0, 1));
            _swapChain.Present(1);
            return;
        }

        // NV12 chroma covers 2×2 blocks, so odd sizes are rounded down: 1081 becomes 1080.
        int w = f.Width & ~1, h = f.Height & ~1;
        // Where the picture lands: the whole of it, letterboxed into this
        // window's shape, with bars where the aspect ratios don't agree.
        double scale = Math.Min((double)bw / w, (double)bh / h);
        // 1920×1080 in a 1280×1024 buffer: scale = 2/3, giving 1280×720 at (0, 152).
        int dw = (int)Math.Round(w * scale), dh = (int)Math.Round(h * scale);
        var rect = new Rectangle((bw - dw) / 2, (bh - dh) / 2, dw, dh);
        // Stretched to the whole window instead.
        if (_fillViewport)
            rect = new Rectangle(0, 0, bw, bh);
        PictureRect = rect;

        // A size the video processor refused before, or no video processor at all.
        if (_cpuOnlySize == new Size(w, h) || !gpu.HasVideoProcessor)
        {
            PresentOnCpu(gpu, back, f, w, h, bw, bh, rect);
            VideoSize = new Size(w, h);
            return;
        }
        try
        {
            PresentOnGpu(gpu, back, f, w, h, bw, bh, rect);
        }
        catch (Exception e) when (e is not ObjectDisposedException)
        {
            // The video processor refused this size: draw it on the CPU from now on.
            Log.Info($"Drawing video on the CPU ({w}×{h}: {e.Message})");
            _cpuOnlySize = new Size(w, h);
            _converter?.Dispose();
            _converter = null;
            _staging?.Dispose();
            _texture?.Dispose();
            _staging = null;
            _texture = null;
            VideoSize = new Size(w, h);
            PresentOnCpu(gpu, back, f, w, h, bw, bh, rect);
            return;
        }
        } // lock
        // Reached only after a GPU draw. A black clear never counts as the first picture, and the
        // CPU path raises this itself.
        if (!_shownFirst)
        {
            _shownFirst = true;
            BeginInvokeSafe(() => FirstFrame?.Invoke());
        }
    }

    private void PresentOnGpu(Gpu gpu, ID3D11Texture2D back, Nv12Frame f, int w, int h, int bw, int bh, Rectangle rect)
    {
        // Textures are padded up to multiples of 16: 1080 becomes 1088, and 1920 stays 1920.
        int tw = (w + 15) & ~15, th = (h + 15) & ~15;
        _renderPath = $"GPU{(gpu.IsSoftware ? " (software adapter)" : " video processor")}";
        // Remade only when the size changes.
        if (_texture is null || _texture.Description.Width != tw || _texture.Description.Height != th)
        {
            _converter?.Dispose();
            _converter = null;
            _staging?.Dispose();
            _texture?.Dispose();
            // Set to null before creating, so a failing Texture call leaves no disposed objects
            // behind to reuse.
            _staging = _texture = null;
            _staging = gpu.Texture(tw, th, Format.NV12, BindFlags.None, RResourceUsage.Staging, CpuAccessFlags.Write);
            _texture = gpu.Texture(tw, th, Format.NV12, BindFlags.ShaderResource, RResourceUsage.Default, CpuAccessFlags.None);
        }
        VideoSize = new Size(w, h);
        // Remade only when the texture or the output size changes.
        if (_converter is null || _converterOut != new Size(bw, bh))
        {
            _converter?.Dispose();
            _converter = null;
            _converter = new VideoConverter(gpu, tw, th, bw, bh, true);
            _converterOut = new Size(bw, bh);
        }

        // Copy into the same-sized, padded texture our processor input reads.
        var map = gpu.Context.Map(_staging!, 0, Vortice.Direct3D11.MapMode.Write, RMapFlags.None);
        try
        {
            // RowPitch can be wider than tw, so each row is addressed by pitch.
            int pitch = (int)map.RowPitch;
            // The padding repeats the edge pixel rather than staying black.
            int rpad = tw - w;                 // bytes of right padding per row
            for (int row = 0; row < th; row++)
            {
                // Rows below the picture repeat its last row.
                int srcRow = Math.Min(row, h - 1);
                int src = srcRow * f.Stride;
                System.Runtime.InteropServices.Marshal.Copy(f.Data, src, map.DataPointer + row * pitch, w);
                if (rpad > 0)
                {
                    Array.Fill(_pad, f.Data[src + w - 1], 0, rpad);
                    System.Runtime.InteropServices.Marshal.Copy(_pad, 0, map.DataPointer + row * pitch + w, rpad);
                }
            }
            int uvSrc = f.UvRow * f.Stride;
            // In a mapped NV12 texture, the UV plane follows the th luma rows at the same pitch.
            IntPtr uvDst = map.DataPointer + pitch * th;
            for (int row = 0; row < th / 2; row++)
            {
                // Chroma rows below the picture repeat its last chroma row.
                int src = uvSrc + Math.Min(row, h / 2 - 1) * f.Stride;
                if (src + w > f.Data.Length) continue;  // truncated plane; never read past the end
                System.Runtime.InteropServices.Marshal.Copy(f.Data, src, uvDst + row * pitch, w);
                if (rpad > 0)
                {
                    // UV is interleaved, so the edge is a couplet.
                    for (int b = 0; b < rpad; b += 2) { _pad[b] = f.Data[src + w - 2]; _pad[b + 1] = f.Data[src + w - 1]; }
                    System.Runtime.InteropServices.Marshal.Copy(_pad, 0, uvDst + row * pitch + w, rpad);
                }
            }
        }
        finally { gpu.Context.Unmap(_staging!, 0); }

        // The staging texture takes CPU writes; the video processor reads the default-usage copy.
        gpu.Context.CopyResource(_texture!, _staging!);
        // The source rectangle is w×h, so the padding is never shown.
        _converter.Blt(_texture, back, new Vortice.RawRect(0, 0, w, h),
            new Vortice.RawRect(rect.Left, rect.Top, rect.Right, rect.Bottom));
        _swapChain!.Present(0);
    }

    private void PresentOnCpu(Gpu gpu, ID3D11Texture2D back, Nv12Frame f, int w, int h, int bw, int bh, Rectangle rect)
    {
        _renderPath = gpu.HasVideoProcessor
            ? "CPU (GPU video processor refused this size)"
            : "CPU (no GPU video processor)";
        // Remade only when the window's size changes.
        if (_cpuFrame is null || _cpuFrame.Description.Width != bw || _cpuFrame.Description.Height != bh)
        {
            _cpuFrame?.Dispose();
            _cpuFrame = gpu.Texture(bw, bh, Format.B8G8R8A8_UNorm, BindFlags.None, RResourceUsage.Staging, CpuAccessFlags.Write);
        }

        var map = gpu.Context.Map(_cpuFrame, 0, Vortice.Direct3D11.MapMode.Write, RMapFlags.None);
        try
        {
            CpuConvert.Nv12ToBgra(f, w, h, map.DataPointer, (int)map.RowPitch, bw, bh, rect);
        }
        finally { gpu.Context.Unmap(_cpuFrame, 0); }

        gpu.Context.CopyResource(back, _cpuFrame);
        _swapChain!.Present(0);
        if (!_shownFirst)
        {
            _shownFirst = true;
            BeginInvokeSafe(() => FirstFrame?.Invoke());
        }
    }

    private void BeginInvokeSafe(Action a)
    {
        // The window may be going away; a failed post is dropped.
        try { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); } catch { }
    }

    protected override void Dispose(bool disposing)
    {
        // Tells the render thread to stop and wakes it, then waits up to 1 s for it to finish.
        _closing = true;
        _wake.Set();
        _thread?.Join(1000);
        base.Dispose(disposing);
    }

    /// <summary>
    /// Every key, including arrows and Tab, goes to this control instead of dialog navigation.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => true;
}
