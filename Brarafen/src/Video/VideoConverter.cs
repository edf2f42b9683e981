/*
 * Scales and converts between RGB and YUV textures on a Direct3D 11 video processor built for
 * fixed input and output sizes. The constructor creates the processor and sets the stream and
 * output colour spaces once; Blt then converts one source texture into one destination, optionally
 * limited to rectangles. Input and output views are created on first use of each texture and
 * cached by native pointer, so repeated Blt calls reuse them until ForgetViews or Dispose releases
 * them.
 */
using SharpGen.Runtime;
using Vortice.Direct3D11;

namespace Brarafen.Video;

/// <summary>
/// Scales (and optionally converts colour space) on the graphics adapter's video
/// processor.
/// </summary>
public sealed class VideoConverter : IDisposable
{
    private readonly Gpu _gpu;
    private readonly ID3D11VideoProcessorEnumerator _enumerator;
    private readonly ID3D11VideoProcessor _processor;

    public int InputWidth { get; }
    public int InputHeight { get; }
    public int OutputWidth { get; }
    public int OutputHeight { get; }

    /// <summary>
    /// Views are looked up only by the texture's native pointer and are kept until ForgetViews or
    /// Dispose.
    /// </summary>
    private readonly Dictionary<nint, ID3D11VideoProcessorInputView> _inputs = new();
    private readonly Dictionary<nint, ID3D11VideoProcessorOutputView> _outputs = new();

    /// <param name="yuvInput">True if the source texture is NV12/P010/YUY2;
    /// false if it is RGB (what capture delivers).</param>
    public VideoConverter(Gpu gpu, int inW, int inH, int outW, int outH, bool yuvInput)
    {
        _gpu = gpu;
        InputWidth = inW; InputHeight = inH;
        OutputWidth = outW; OutputHeight = outH;

        // The sizes fix what the processor accepts; the 60/1 frame rates and the usage value are
        // only hints about the content.
        var desc = new VideoProcessorContentDescription
        {
            InputFrameFormat = VideoFrameFormat.Progressive,
            InputFrameRate = new Vortice.DXGI.Rational(60, 1),
            InputWidth = (uint)inW,
            InputHeight = (uint)inH,
            OutputFrameRate = new Vortice.DXGI.Rational(60, 1),
            OutputWidth = (uint)outW,
            OutputHeight = (uint)outH,
            Usage = VideoUsage.PlaybackNormal,
        };

        // Checked before anything is created, so a failure here leaves nothing to release.
        if (!gpu.HasVideoProcessor)
            throw new NotSupportedException("This graphics adapter has no video processor.");

        _enumerator = gpu.VideoDevice.CreateVideoProcessorEnumerator(desc);
        _processor = gpu.VideoDevice.CreateVideoProcessor(_enumerator, 0);

        var ctx = gpu.VideoContext;
        ctx.VideoProcessorSetStreamFrameFormat(_processor, 0, VideoFrameFormat.Progressive);
        // Turns off the driver's own automatic image processing for stream 0.
        ctx.VideoProcessorSetStreamAutoProcessingMode(_processor, 0, false);

        VideoProcessorColorSpace rgb = new(), yuv = new();
        SetColor(ref rgb, usage: 0, rgbRange: 0, matrix: 1, nominal: 2); // 0-255, BT.709
        SetColor(ref yuv, usage: 0, rgbRange: 0, matrix: 1, nominal: 1); // 16-235, BT.709

        // With YUV input the stream is limited range and the output full-range RGB; with RGB input
        // the stream is full range and the output limited-range YUV.
        ctx.VideoProcessorSetStreamColorSpace(_processor, 0, yuvInput ? yuv : rgb);
        ctx.VideoProcessorSetOutputColorSpace(_processor, yuvInput ? rgb : yuv);
        // Output outside the destination rectangle gets a zeroed RGB background.
        ctx.VideoProcessorSetOutputBackgroundColor(_processor, false, default);
    }

    private static void SetColor(ref VideoProcessorColorSpace c,
        uint usage, uint rgbRange, uint matrix, uint nominal)
    {
        c.Usage = usage;
        c.RGB_Range = rgbRange;
        c.YCbCr_Matrix = matrix;
        c.Nominal_Range = nominal;
    }

    private ID3D11VideoProcessorInputView InputView(ID3D11Texture2D tex)
    {
        if (_inputs.TryGetValue(tex.NativePointer, out var v)) return v;
        var desc = new VideoProcessorInputViewDescription
        {
            FourCC = 0,
            ViewDimension = VideoProcessorInputViewDimension.Texture2D,
        };
        v = _gpu.VideoDevice.CreateVideoProcessorInputView(tex, _enumerator, desc);
        _inputs[tex.NativePointer] = v;
        return v;
    }

    private ID3D11VideoProcessorOutputView OutputView(ID3D11Texture2D tex)
    {
        if (_outputs.TryGetValue(tex.NativePointer, out var v)) return v;
        var desc = new VideoProcessorOutputViewDescription
        {
            ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
        };
        v = _gpu.VideoDevice.CreateVideoProcessorOutputView(tex, _enumerator, desc);
        _outputs[tex.NativePointer] = v;
        return v;
    }

    /// <summary>Dispose and discard the cached processor views.</summary>
    public void ForgetViews()
    {
        // Views are disposed before the dictionaries are cleared, so each cached view is released
        // once.
        foreach (var v in _inputs.Values) v.Dispose();
        foreach (var v in _outputs.Values) v.Dispose();
        _inputs.Clear();
        _outputs.Clear();
    }

    /// <summary>Convert <paramref name="source"/> into <paramref name="dest"/>.</summary>
    public void Blt(ID3D11Texture2D source, ID3D11Texture2D dest,
        Vortice.RawRect? sourceRect = null, Vortice.RawRect? destRect = null)
    {
        var ctx = _gpu.VideoContext;
        // A null rectangle passes false as the enable flag, so the whole source or destination is
        // used.
        ctx.VideoProcessorSetStreamSourceRect(_processor, 0,
            sourceRect.HasValue, sourceRect);
        ctx.VideoProcessorSetStreamDestRect(_processor, 0,
            destRect.HasValue, destRect);
        // The target rectangle is disabled, making the whole output texture the target.
        ctx.VideoProcessorSetOutputTargetRect(_processor, false, null);

        var stream = new VideoProcessorStream
        {
            Enable = true,
            InputSurface = InputView(source)
        };
        // Processes a single enabled stream into output frame 0.
        ctx.VideoProcessorBlt(_processor, OutputView(dest), 0, 1, [stream]);
    }

    public void Dispose()
    {
        // Views go first, then the processor, then its enumerator, reversing creation order; the
        // Gpu itself is not disposed here.
        ForgetViews();
        _processor.Dispose();
        _enumerator.Dispose();
    }
}
