// Little helpers over Media Foundation.

using System.Runtime.InteropServices;
using Vortice.MediaFoundation;
using Brarafen.Core;

namespace Brarafen.Video;

internal static class MF
{
	public static readonly Guid HevcSubtype = new("43564548-0000-0010-8000-00AA00389B71");

	/// <summary>
	/// Set only after MFStartup succeeds, so if CheckError throws, a later call tries again; it is
	/// read and written only under Lock.
	/// </summary>
	private static bool _started;
	private static readonly object Lock = new();

	/// <summary>
	/// Bit flags for MFTEnumEx, combined with | into Enumerate's flags argument.
	/// </summary>
	public const uint EnumSyncMft = 1, EnumAsyncMft = 2, EnumHardware = 4, EnumSortAndFilter = 64;

	/// <summary>MFStartup, once per process.</summary>
	public static void Startup()
	{
		// The lock stops two first callers from both running MFStartup.
		lock (Lock)
		{
			if (_started) { return; }
			MediaFactory.MFStartup(false).CheckError();
			_started = true;
		}
	}

	/// <summary>
	/// The transforms matching a video <c>category</c> with the given input and output subtypes.
	/// The caller disposes each <see cref="IMFActivate"/>.
	/// </summary>
	public static List<IMFActivate> Enumerate(Guid category, uint flags, Guid inputSubtype, Guid outputSubtype)
	{
		Startup();
		var input = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = inputSubtype };
		var output = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = outputSubtype };
		var found = new List<IMFActivate>();

		try
		{
			// MFTEnumEx hands back a COM-allocated array of count pointers, and the caller must
			// free it. If it throws, the error is logged and an empty list comes back.
			MediaFactory.MFTEnumEx(category, flags, input, output, out var array, out var count);
			for (int i = 0; i < count; i++)
			{
				// Entry i sits i * IntPtr.Size bytes in, so on a 64-bit process the third pointer
				// is at offset 16.
				found.Add(new IMFActivate(Marshal.ReadIntPtr(array, i * IntPtr.Size)));
			}
			if (array != IntPtr.Zero) { Marshal.FreeCoTaskMem(array); }
		}
		catch (Exception e) { Log.Error("MFTEnumEx: " + e.Message); }

		return found;
	}

	/// <summary>A video type for an encoder: subtype, size, frame rate, square pixels, progressive.</summary>
	public static IMFMediaType VideoType(Guid subtype, int width, int height, int fps, int bitrate = 0)
	{
		IMFMediaType type = MediaFactory.MFCreateMediaType();
		type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
		type.Set(MediaTypeAttributeKeys.Subtype, subtype);
		MediaFactory.MFSetAttributeSize(type, MediaTypeAttributeKeys.FrameSize, (uint)width, (uint)height);
		// Fps is clamped to at least 1, so an fps of 0 gives a rate of 1/1 rather than 0/1.
		MediaFactory.MFSetAttributeRatio(type, MediaTypeAttributeKeys.FrameRate, (uint)Math.Max(1, fps), 1);
		MediaFactory.MFSetAttributeRatio(type, MediaTypeAttributeKeys.PixelAspectRatio, 1, 1);
		type.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
		// A bitrate of 0 or less leaves AvgBitrate unset.
		if (bitrate > 0) { type.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)bitrate); }
		return type;
	}

	/// <summary>One access unit in a sample buffer, timestamped.</summary>
	public static IMFSample Sample(byte[] data, long time100ns, long duration100ns)
	{
		IMFMediaBuffer buffer = MediaFactory.MFCreateMemoryBuffer(data.Length);
		buffer.Lock(out IntPtr dest, out _, out _);
		Marshal.Copy(data, 0, dest, data.Length);
		buffer.Unlock();
		// A new memory buffer has a current length of 0, so the copied bytes count only once this
		// is set.
		buffer.CurrentLength = data.Length;

		IMFSample sample = MediaFactory.MFCreateSample();
		sample.AddBuffer(buffer);
		// The sample keeps its own reference, so this wrapper can be released here.
		buffer.Dispose();
		sample.SampleTime = time100ns;
		sample.SampleDuration = duration100ns;
		return sample;
	}

	/// <summary>The bytes in <paramref name="sample"/>.</summary>
	public static byte[] Bytes(IMFSample sample)
	{
		using IMFMediaBuffer buffer = sample.ConvertToContiguousBuffer();
		// ConvertToContiguousBuffer joins all of the sample's buffers, so one Lock covers every
		// byte.
		buffer.Lock(out IntPtr source, out _, out int length);
		try
		{
			var data = new byte[length];
			Marshal.Copy(source, data, 0, length);
			return data;
		}
		finally
		{
			// Unlock runs even if allocation or copying throws, before the using disposes the
			// buffer.
			buffer.Unlock();
		}
	}
}
