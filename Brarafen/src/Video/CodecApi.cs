using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace Brarafen.Video;

/// <summary>
/// Helpers for setting ICodecAPI properties on encoder transforms.
/// </summary>
internal static class CodecApi
{
    public static ICodecAPI? For(IMFTransform transform)
    {
        Guid iid = typeof(ICodecAPI).GUID;
        // QueryInterface adds a reference, released in finally after the wrapper takes its own.
        if (Marshal.QueryInterface(transform.NativePointer, in iid, out nint p) != 0
            || p == IntPtr.Zero)
            return null;

        try { return Marshal.GetObjectForIUnknown(p) as ICodecAPI; }
        finally { Marshal.Release(p); }
    }

    /// <summary>
    /// Sets a property as UINT32, then as a boolean if that is refused.
    /// Returns false if there is no API or neither form is accepted.
    /// </summary>
    public static bool Set(ICodecAPI? api, Guid key, uint value)
    {
        if (api is null) return false;
        object v = value;
        // SetValue returns an HRESULT; 0 means accepted. A boxed uint is passed as an unsigned
        // 32-bit VARIANT, a bool as a VARIANT_BOOL.
        if (api.SetValue(ref key, ref v) == 0) return true;
        object b = value != 0u;
        return api.SetValue(ref key, ref b) == 0;
    }

    public static readonly Guid LowLatencyMode =
        new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    public static readonly Guid RateControlMode =
        new("1c0608e9-370c-4710-8a58-cb6181c42423");
    public static readonly Guid MeanBitRate =
        new("f7222374-2144-4815-b550-a37f8e12ee52");
    public static readonly Guid GopSize =
        new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    public static readonly Guid ForceKeyFrame =
        new("398c1b98-8353-475a-9ef2-8f265d260345");
    public static readonly Guid BPictureCount =
        new("8d390aac-dc5c-4200-b57f-814d04babab2");
    public static readonly Guid QualityVsSpeed =
        new("98332df8-03cd-476b-89fa-3f9e442dec9f");
}
