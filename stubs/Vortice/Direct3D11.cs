// Stand-in for Vortice.Direct3D11, Vortice.DXGI, Vortice.Direct3D and Vortice.Mathematics: a
// "device" whose textures are unmanaged memory with a row pitch, and a swap chain that presents
// its back buffer on the window through GDI+. It has no video processor, so callers take their
// CPU paths.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.DXGI;

namespace Vortice
{
    public readonly record struct RawRect(int Left, int Top, int Right, int Bottom);
}

namespace Vortice.Mathematics
{
    public readonly record struct Color4(float R, float G, float B, float A);
}

namespace Vortice.Direct3D
{
    public enum DriverType { Unknown, Hardware, Reference, Null, Software, Warp }
    public enum FeatureLevel { Level_9_1 = 0x9100, Level_10_0 = 0xa000, Level_10_1 = 0xa100, Level_11_0 = 0xb000, Level_11_1 = 0xb100 }
}

namespace Vortice.Direct3D11
{
    [Flags] public enum BindFlags : uint { None = 0, ShaderResource = 0x8, RenderTarget = 0x20, UnorderedAccess = 0x80, Decoder = 0x200, VideoEncoder = 0x400 }
    public enum ResourceUsage { Default, Immutable, Dynamic, Staging }
    [Flags] public enum CpuAccessFlags : uint { None = 0, Write = 0x10000, Read = 0x20000 }
    public enum MapMode { Read = 1, Write = 2, ReadWrite = 3, WriteDiscard = 4, WriteNoOverwrite = 5 }
    [Flags] public enum MapFlags { None = 0, DoNotWait = 0x100000 }
    [Flags] public enum DeviceCreationFlags : uint { None = 0, SingleThreaded = 1, Debug = 2, BgraSupport = 0x20, VideoSupport = 0x800 }

    public struct Texture2DDescription
    {
        public uint Width, Height, MipLevels, ArraySize;
        public Format Format;
        public SampleDescription SampleDescription;
        public ResourceUsage Usage;
        public BindFlags BindFlags;
        public CpuAccessFlags CPUAccessFlags;
    }

    public struct MappedSubresource
    {
        public IntPtr DataPointer;
        public uint RowPitch, DepthPitch;
    }

    public static class D3D11
    {
        /// <summary>The stand-in device: memory textures on any adapter and driver type.</summary>
        public static Result D3D11CreateDevice(IDXGIAdapter? adapter, DriverType driverType, DeviceCreationFlags flags,
            FeatureLevel[]? featureLevels, out ID3D11Device device, out ID3D11DeviceContext context)
        {
            // Driver type, flags and feature levels are ignored and the call always succeeds,
            // whereas Direct3D fails for some combinations, such as a hardware driver type given
            // together with an explicit adapter.
            device = new ID3D11Device(adapter ?? new IDXGIAdapter());
            context = new ID3D11DeviceContext();
            return Result.Ok;
        }
    }

    public class ID3D11Resource : ComObject { }

    public sealed class ID3D11Texture2D : ID3D11Resource
    {
        IntPtr _memory;
        readonly bool _owns = true;
        public Texture2DDescription Description { get; }
        internal int Pitch { get; }
        internal int Bytes { get; }

        internal ID3D11Texture2D(Texture2DDescription d)
        {
            Description = d;
            int width = (int)d.Width, height = (int)d.Height;
            // NV12: a luma plane and a half-height interleaved chroma plane at the same pitch.
            bool nv12 = d.Format == Format.NV12;
            Pitch = ((nv12 ? width : width * 4) + 63) & ~63;
            Bytes = Pitch * (nv12 ? height + (height + 1) / 2 : height);
            _memory = Marshal.AllocHGlobal(Bytes);
            Clear();
        }

        /// <summary>Another reference to the same memory, which stays with <paramref name="owner"/>.</summary>
        internal ID3D11Texture2D(ID3D11Texture2D owner)
        {
            Description = owner.Description; Pitch = owner.Pitch; Bytes = owner.Bytes;
            _memory = owner.Memory;
            _owns = false;
        }

        internal IntPtr Memory => _memory != IntPtr.Zero ? _memory : throw new ObjectDisposedException(nameof(ID3D11Texture2D));

        internal unsafe void Clear() => new Span<byte>((void*)Memory, Bytes).Clear();

        public override void Dispose()
        {
            var m = Interlocked.Exchange(ref _memory, IntPtr.Zero);
            if (m != IntPtr.Zero && _owns) Marshal.FreeHGlobal(m);
        }
    }

    public sealed class ID3D11RenderTargetView(ID3D11Resource resource) : ComObject
    {
        internal ID3D11Resource Resource => resource;
    }

    public sealed class ID3D11Device : ComObject
    {
        readonly IDXGIDevice _dxgi;
        internal ID3D11Device(IDXGIAdapter adapter) => _dxgi = new IDXGIDevice(adapter);

        public ID3D11Texture2D CreateTexture2D(Texture2DDescription description) => new(description);

        public ID3D11RenderTargetView CreateRenderTargetView(ID3D11Resource resource) => new(resource);

        /// <summary>The device's DXGI side; it has no video device.</summary>
        protected override ComObject? Query(Type type) => type == typeof(IDXGIDevice) ? _dxgi : base.Query(type);
    }

    public sealed class ID3D11DeviceContext : ComObject
    {
        /// <summary>
        /// Any texture maps here, whatever its usage, CPU access flags, map mode or subresource,
        /// and the pointer is the texture's own memory; Direct3D refuses to map a default-usage
        /// texture without CPU access.
        /// </summary>
        public MappedSubresource Map(ID3D11Resource resource, uint subresource, MapMode mode, MapFlags flags = MapFlags.None)
        {
            var t = (ID3D11Texture2D)resource;
            return new MappedSubresource { DataPointer = t.Memory, RowPitch = (uint)t.Pitch, DepthPitch = (uint)t.Bytes };
        }

        public void Unmap(ID3D11Resource resource, uint subresource) { }

        public unsafe void CopyResource(ID3D11Resource destination, ID3D11Resource source)
        {
            var d = (ID3D11Texture2D)destination;
            var s = (ID3D11Texture2D)source;
            // Textures of different sizes are copied row by row here, where Direct3D requires the
            // two resources to match in dimensions and format.
            if (d.Pitch == s.Pitch && d.Bytes == s.Bytes) { Buffer.MemoryCopy((void*)s.Memory, (void*)d.Memory, d.Bytes, s.Bytes); return; }
            // Different sizes: the overlapping rows, as far as both reach.
            int rows = Math.Min(d.Bytes / d.Pitch, s.Bytes / s.Pitch), row = Math.Min(d.Pitch, s.Pitch);
            for (int r = 0; r < rows; r++)
                Buffer.MemoryCopy((void*)(s.Memory + r * s.Pitch), (void*)(d.Memory + r * d.Pitch), row, row);
        }

        public unsafe void ClearRenderTargetView(ID3D11RenderTargetView view, Mathematics.Color4 color)
        {
            var t = (ID3D11Texture2D)view.Resource;
            // The colour is packed as BGRA bytes whatever the texture's format, each channel
            // truncated after scaling by 255 (0.5 gives 127), while Direct3D converts the colour
            // to the view's format.
            uint bgra = (uint)(color.A * 255) << 24 | (uint)(color.R * 255) << 16 | (uint)(color.G * 255) << 8 | (uint)(color.B * 255);
            new Span<uint>((void*)t.Memory, t.Bytes / 4).Fill(bgra);
        }
    }
}

namespace Vortice.DXGI
{
    public enum Format : uint { Unknown = 0, R8G8B8A8_UNorm = 28, B8G8R8A8_UNorm = 87, NV12 = 103 }
    public readonly record struct Rational(uint Numerator, uint Denominator);
    public readonly record struct SampleDescription(uint Count, uint Quality);
    [Flags] public enum Usage : uint { None = 0, ShaderInput = 0x10, RenderTargetOutput = 0x20 }
    public enum Scaling { Stretch, None, AspectRatioStretch }
    public enum SwapEffect { Discard, Sequential, FlipSequential = 3, FlipDiscard = 4 }
    public enum AlphaMode { Unspecified, Premultiplied, Straight, Ignore }
    [Flags] public enum SwapChainFlags : uint { None = 0 }
    [Flags] public enum WindowAssociationFlags : uint { None = 0, IgnoreAll = 1, IgnoreAltEnter = 2, IgnorePrintScreen = 4 }

    public struct SwapChainDescription1
    {
        public uint Width, Height, BufferCount;
        public Format Format;
        public SampleDescription SampleDescription;
        public Usage BufferUsage;
        public Scaling Scaling;
        public SwapEffect SwapEffect;
        public AlphaMode AlphaMode;
        public SwapChainFlags Flags;
    }

    public sealed class IDXGIAdapter : ComObject
    {
        readonly IDXGIFactory2 _factory = new();
        public T GetParent<T>() where T : ComObject => (T)(object)_factory;
    }

    public sealed class IDXGIDevice(IDXGIAdapter adapter) : ComObject
    {
        public IDXGIAdapter GetAdapter() => adapter;
    }

    public sealed class IDXGIFactory2 : ComObject
    {
        /// <summary>
        /// The device, buffer count, format and other settings are ignored: there is always one
        /// B8G8R8A8 back buffer.
        /// </summary>
        public IDXGISwapChain1 CreateSwapChainForHwnd(ComObject device, IntPtr hwnd, SwapChainDescription1 description) =>
            new(hwnd, description);

        public Result MakeWindowAssociation(IntPtr hwnd, WindowAssociationFlags flags) => Result.Ok;
    }

    /// <summary>One BGRA back buffer, drawn onto the window's client area by Present.</summary>
    public sealed class IDXGISwapChain1 : ComObject
    {
        readonly IntPtr _hwnd;
        Direct3D11.ID3D11Texture2D _back;

        internal IDXGISwapChain1(IntPtr hwnd, SwapChainDescription1 d)
        {
            _hwnd = hwnd;
            _back = Buffer(d.Width, d.Height);
        }

        static Direct3D11.ID3D11Texture2D Buffer(uint width, uint height) => new(new Direct3D11.Texture2DDescription
        {
            Width = Math.Max(1, width), Height = Math.Max(1, height), Format = Format.B8G8R8A8_UNorm,
            MipLevels = 1, ArraySize = 1, SampleDescription = new SampleDescription(1, 0),
        });

        /// <summary>The back buffer; disposing what is returned leaves the buffer to the swap chain.</summary>
        public T GetBuffer<T>(uint index) where T : ComObject => (T)(object)new Direct3D11.ID3D11Texture2D(_back);

        /// <summary>
        /// Count and format are ignored, and a zero width or height gives 1 pixel, where DXGI keeps
        /// the old count and format for zero arguments and takes the window's client size.
        /// </summary>
        public Result ResizeBuffers(uint count, uint width, uint height, Format format, SwapChainFlags flags)
        {
            var old = _back;
            _back = Buffer(width, height);
            old.Dispose();
            return Result.Ok;
        }

        public Result Present(uint syncInterval)
        {
            var d = _back.Description;
            using var picture = new Bitmap((int)d.Width, (int)d.Height, _back.Pitch, PixelFormat.Format32bppRgb, _back.Memory);
            // The sync interval is ignored, and the buffer is drawn at once, unscaled, at the
            // client area's top left, with its alpha byte unused.
            using var g = Control.FromHandle(_hwnd)?.CreateGraphics() ?? Graphics.FromHwnd(_hwnd);
            g.DrawImageUnscaled(picture, 0, 0);
            return Result.Ok;
        }

        public override void Dispose() => _back.Dispose();
    }
}

namespace Vortice.Direct3D11
{
    // The video processor API. The stand-in device offers no video device (QueryInterface for
    // ID3D11VideoDevice answers null), so callers check for one and never reach these.
    public enum VideoFrameFormat { Progressive, InterlacedTopFieldFirst, InterlacedBottomFieldFirst }
    public enum VideoUsage { PlaybackNormal, OptimalSpeed, OptimalQuality }
    public enum VideoProcessorInputViewDimension { Unknown, Texture2D }
    public enum VideoProcessorOutputViewDimension { Unknown, Texture2D, Texture2DArray }

    public struct VideoProcessorContentDescription
    {
        public VideoFrameFormat InputFrameFormat;
        public Rational InputFrameRate, OutputFrameRate;
        public uint InputWidth, InputHeight, OutputWidth, OutputHeight;
        public VideoUsage Usage;
    }

    public struct VideoProcessorColorSpace { public uint Usage, RGB_Range, YCbCr_Matrix, Nominal_Range; }
    public struct VideoProcessorInputViewDescription { public uint FourCC; public VideoProcessorInputViewDimension ViewDimension; }
    public struct VideoProcessorOutputViewDescription { public VideoProcessorOutputViewDimension ViewDimension; }
    public struct VideoProcessorStream { public bool Enable; public ID3D11VideoProcessorInputView InputSurface; }

    public sealed class ID3D11VideoProcessorEnumerator : ComObject { }
    public sealed class ID3D11VideoProcessor : ComObject { }
    public sealed class ID3D11VideoProcessorInputView : ComObject { }
    public sealed class ID3D11VideoProcessorOutputView : ComObject { }

    public sealed class ID3D11VideoDevice : ComObject
    {
        static NotSupportedException None() => new("The stand-in device has no video processor.");
        public ID3D11VideoProcessorEnumerator CreateVideoProcessorEnumerator(VideoProcessorContentDescription d) => throw None();
        public ID3D11VideoProcessor CreateVideoProcessor(ID3D11VideoProcessorEnumerator e, uint rateConversionIndex) => throw None();
        public ID3D11VideoProcessorInputView CreateVideoProcessorInputView(ID3D11Resource r, ID3D11VideoProcessorEnumerator e, VideoProcessorInputViewDescription d) => throw None();
        public ID3D11VideoProcessorOutputView CreateVideoProcessorOutputView(ID3D11Resource r, ID3D11VideoProcessorEnumerator e, VideoProcessorOutputViewDescription d) => throw None();
    }

    public sealed class ID3D11VideoContext : ComObject
    {
        static NotSupportedException None() => new("The stand-in device has no video processor.");
        public void VideoProcessorSetStreamFrameFormat(ID3D11VideoProcessor p, uint stream, VideoFrameFormat f) => throw None();
        public void VideoProcessorSetStreamAutoProcessingMode(ID3D11VideoProcessor p, uint stream, bool enable) => throw None();
        public void VideoProcessorSetStreamColorSpace(ID3D11VideoProcessor p, uint stream, VideoProcessorColorSpace c) => throw None();
        public void VideoProcessorSetOutputColorSpace(ID3D11VideoProcessor p, VideoProcessorColorSpace c) => throw None();
        public void VideoProcessorSetOutputBackgroundColor(ID3D11VideoProcessor p, bool ycbcr, Mathematics.Color4 color) => throw None();
        public void VideoProcessorSetStreamSourceRect(ID3D11VideoProcessor p, uint stream, bool enable, RawRect? rect) => throw None();
        public void VideoProcessorSetStreamDestRect(ID3D11VideoProcessor p, uint stream, bool enable, RawRect? rect) => throw None();
        public void VideoProcessorSetOutputTargetRect(ID3D11VideoProcessor p, bool enable, RawRect? rect) => throw None();
        public Result VideoProcessorBlt(ID3D11VideoProcessor p, ID3D11VideoProcessorOutputView view, uint frame, uint count, VideoProcessorStream[] streams) => throw None();
    }
}
