using System.Collections;
using System.Runtime.InteropServices;
using Brarafen.Core;
using Vortice.MediaFoundation;

namespace Brarafen.Video;

/// <summary>
/// Synchronous decoder built on the Media Foundation decoder MFTs: H.264 is always
/// there (Windows' own decoder), HEVC uses whatever is installed (Microsoft's HEVC Video
/// Extensions add one). Output is NV12 in CPU memory; this is a client, so display does the
/// color conversion. The Annex-B stream goes in unchanged and decoded pictures come out as
/// frames, in order, possibly a few frames late.
/// </summary>
public sealed class VideoDecoder : IDisposable
{
	/// <summary>True when this machine has a decoder MFT for the codec — a client
	/// can then ask its host for that codec without decodes failing on display.</summary>
	public static bool CanDecode(VideoCodec codec)
	{
		// A full decoder is created as the probe and disposed at once.
		try { using var decoder = new VideoDecoder(codec); return true; }
		catch (Exception ex)
		{
			Log.Info($"No {(codec == VideoCodec.Hevc ? "HEVC" : "H.264")} decoder: {ex.Message}");
			return false;
		}
	}

	public VideoCodec Codec { get; }
	public string Description { get; private set; } = "";

	IMFTransform? _mft;
	int _width, _height;        // visible size: from the output type's display aperture
	int _stride, _paddedHeight; // buffer geometry: from the output type MF settles on
	bool _outputSet;
	int _outputSize;
	bool _providesSamples;
	long _time;

	// The declared size of the packet being decoded: where decoders cannot tell us (Windows'
	// HEVC has been seen to do exactly that) it is the size hint for what they hand back.
	int _hintWidth, _hintHeight;

	// A fresh decoder waits for a keyframe: a GOP by definition needs one to start from, and
	// anything else makes the decoder guess at a missing reference.
	bool _waitingForKeyframe = true;

	// The canvas regions a frame's samples reported, keyed by the SampleTime we give them
	// (the packet time, so it comes back unchanged): canvas crops apply to pictures still in
	// flight, and a decoder may buffer several before the first comes out.
	readonly Queue<(long Time, IReadOnlyList<CanvasRegion>? Canvas)> _inFlight = new();

	(int Width, int Height) Visible => (
		_hintWidth > 0 && _hintWidth <= _width ? _hintWidth : _width,
		_hintHeight > 0 && _hintHeight <= _paddedHeight ? _hintHeight : _height);

	public VideoDecoder(VideoCodec codec)
	{
		Codec = codec;
		MF.Startup();
		if (codec == VideoCodec.Hevc) CreateHevc(); else CreateH264();
	}

	/// <summary>Windows' own H.264 decoder, created by its CLSID.</summary>
	void CreateH264()
	{
		var instance = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("62CE7E72-4C71-4d20-B15D-452831A87D9D"), true)!)!;
		var unknown = Marshal.GetIUnknownForObject(instance);
		try
		{
			var iid = typeof(IMFTransform).GUID;
			Marshal.QueryInterface(unknown, in iid, out var mft);
			_mft = new IMFTransform(mft);
		}
		finally
		{
			Marshal.Release(unknown);
			// Both the IUnknown pointer and the runtime wrapper are released; _mft keeps its own
			// reference from QueryInterface.
			Marshal.ReleaseComObject(instance);
		}

		Description = "H.264 (Microsoft)";
		Start(VideoFormatGuids.H264);
	}

	void CreateHevc()
	{
		// Hardware HEVC decoders come and go with the GPU's driver (NVDEC, QuickSync and AMD's
		// VCN each register one); only synchronous ones that produce NV12 are listed, sorted,
		// and the first that starts wins.
		Exception? last = null;
		foreach (var activate in MF.Enumerate(TransformCategoryGuids.VideoDecoder, MF.EnumSyncMft | MF.EnumSortAndFilter, MF.HevcSubtype, VideoFormatGuids.NV12))
		{
			string name;
			try { name = activate.GetString(TransformAttributeKeys.MftFriendlyNameAttribute); } catch { name = "HEVC decoder"; }
			try
			{
				_mft = activate.ActivateObject<IMFTransform>();
				Description = $"HEVC ({name})";
				Start(MF.HevcSubtype);
				return;
			}
			catch (Exception ex)
			{
				last = ex;
				Log.Error($"HEVC decoder {name}: {ex.Message}");
				_mft?.Dispose();
				_mft = null;
				_outputSet = false;
			}
		}
		throw new InvalidOperationException(last?.Message ??
			"No HEVC decoder is installed (Microsoft's HEVC Video Extensions add one).");
	}

	void Start(Guid inputSubtype)
	{
		try { using var attr = _mft!.Attributes; attr.Set(CodecApi.LowLatencyMode, 1u); } catch { }

		using (var input = MediaFactory.MFCreateMediaType())
		{
			input.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
			input.Set(MediaTypeAttributeKeys.Subtype, inputSubtype);
			// The input type is set first, because the decoder offers its output types only after
			// that.
			_mft!.SetInputType(0, input, 0);
		}
		SetOutputType();
		_mft!.ProcessMessage(TMessageType.NotifyBeginStreaming, nuint.Zero);
		_mft!.ProcessMessage(TMessageType.NotifyStartOfStream, nuint.Zero);
	}

	/// <summary>Picks NV12 from the type list. The frame size gives the padded geometry
	/// (MF's own way of allocating macroblock-aligned surfaces); the minimum display aperture,
	/// when the decoder reports one, gives the visible size.</summary>
	void SetOutputType()
	{
		var mft = _mft!;
		for (int i = 0; ; i++)
		{
			IMFMediaType type;
			try { type = mft.GetOutputAvailableType(0, i); }
			catch { break; } // no more types
			using (type)
			{
				if (type.GetGUID(MediaTypeAttributeKeys.Subtype) != VideoFormatGuids.NV12)
					continue;
				mft.SetOutputType(0, type, 0);
				_outputSet = true;
				break;
			}
		}
		if (!_outputSet)
			return;

		using var current = mft.GetOutputCurrentType(0);
		MediaFactory.MFGetAttributeSize(current, MediaTypeAttributeKeys.FrameSize, out var attWidth, out var attHeight);
		_paddedHeight = (int)attHeight; // MF's allocation height, used only to size the planes
		_width = (int)attWidth;
		_height = (int)attHeight;
		try { _stride = (int)current.GetUInt32(MediaTypeAttributeKeys.DefaultStride); }
		catch { _stride = (_width + 15) & ~15; }
		try
		{
			var blob = current.GetBlob(new Guid("d7388766-18fe-48c6-a177-ee894867c8c4")); // MF_MT_MINIMUM_DISPLAY_APERTURE
			if (blob.Length >= 16) // an MFVideoArea: X and Y offsets, then width and height
			{
				// Offsets 8 and 12 hold the aperture's width and height. Only the visible size
				// changes; _paddedHeight keeps the frame size for plane sizing.
				_width = BitConverter.ToInt32(blob, 8);
				_height = BitConverter.ToInt32(blob, 12);
			}
		}
		catch { }

		var info = mft.GetOutputStreamInfo(0);
		// The provided buffer must hold a whole padded NV12 picture even when the decoder reports
		// a smaller or zero size.
		_outputSize = Math.Max(info.Size, _stride * _paddedHeight * 3 / 2);
		_providesSamples = (info.Flags & (OutputStreamInfoFlags.ProvidesSamples | OutputStreamInfoFlags.CanProvideSamples)) != 0;
	}

	/// <summary>Feeds one access unit (Annex-B, keyframes with SPS/PPS first) and returns the
	/// pictures that come out now, in display order.</summary>
	public List<Nv12Frame> Decode(VideoPacket packet)
	{
		var frames = new List<Nv12Frame>();
		if (_mft == null || packet.Codec != Codec) return frames; // no decoder, or a packet of another codec

		// Join cleanly with no black at the start: drop everything until the first keyframe.
		if (_waitingForKeyframe && !packet.IsKeyframe) return frames;
		_waitingForKeyframe = false;

		_hintWidth = packet.Width;
		_hintHeight = packet.Height;

		byte[] data = H264.ForDecoder(packet);
		long time = _time;
		_inFlight.Enqueue((time, packet.Canvas.Count > 0 ? packet.Canvas : null));
		while (_inFlight.Count > 64) _inFlight.Dequeue(); // decoders that never emit pictures
		using (var sample = MF.Sample(data, time, 166_667))
		{
			// Each input gets a distinct, increasing time, which TakeCanvas matches against the
			// time on the output.
			_time += 166_667;
			// Every keyframe is self-contained (SPS/PPS first), so each one is marked as a
			// clean point the decoder may start from.
			if (packet.IsKeyframe) sample.Set(SampleAttributeKeys.CleanPoint, 1u);
			try { _mft.ProcessInput(0, sample, 0); }
			catch
			{
				// Some decoders refuse input while output is pending; take it, then retry once.
				Drain(frames);
				try { _mft.ProcessInput(0, sample, 0); }
				catch
				{
					// Still refusing: our stream has gotten out of sync, waiting for a keyframe
					// mends it instead of retrying every packet.
					_waitingForKeyframe = true;
					return frames;
				}
			}
		}
		Drain(frames);
		return frames;
	}

	/// <summary>Asks the decoder to drop everything it holds — after missed packets, the source
	/// side's "I had to throw frames away".</summary>
	public void Reset()
	{
		_waitingForKeyframe = true;
		_inFlight.Clear();
		// Flushed inputs will never produce pictures, so their canvas entries are dropped with
		// them.
		try { _mft?.ProcessMessage(TMessageType.CommandFlush, nuint.Zero); } catch { }
	}

	void Drain(List<Nv12Frame> frames)
	{
		var mft = _mft!;
		// The cap keeps a decoder that keeps signalling stream changes or output from looping
		// forever; any pictures left come out on the next Drain.
		for (int loops = 0; loops < 8; loops++)
		{
			IMFSample? provided = null;
			if (!_providesSamples)
			{
				provided = MediaFactory.MFCreateSample();
				// Before an output type is set, _outputSize can be zero, and an empty buffer is
				// never created.
				using var buffer = MediaFactory.MFCreateMemoryBuffer(Math.Max(_outputSize, 1));
				provided.AddBuffer(buffer);
			}
			var output = new OutputDataBuffer { StreamID = 0, Sample = provided };
			var result = mft.ProcessOutput(ProcessOutputFlags.None, 1, ref output, out _);
			try
			{
				if (result == ResultCode.TransformNeedMoreInput)
					break;
				// After a format change, the output type is negotiated again and output is asked
				// for again. The provided sample is still released in the finally block.
				if (result == ResultCode.TransformStreamChange || result == ResultCode.TransformTypeNotSet)
				{
					_outputSet = false;
					SetOutputType();
					continue;
				}
				if (result.Failure || output.Sample == null)
					break;

				// The time stays -1 when the decoder attaches none.
				long time = -1;
				try { time = output.Sample.SampleTime; } catch { }
				frames.Add(Copy(output.Sample) with { Canvas = TakeCanvas(time) });
			}
			finally
			{
				// A sample the decoder allocated is released here; the one we provided is released
				// on the next line, so neither is disposed twice.
				if (output.Sample != null && output.Sample != provided) output.Sample.Dispose();
				provided?.Dispose();
				output.Events?.Dispose();
			}
		}
	}

	IReadOnlyList<CanvasRegion>? TakeCanvas(long sampleTime)
	{
		// Entries of inputs that produced no picture are skipped: drop everything up to (and
		// including) the entry that answers this sample, so the queue lines up again.
		if (_inFlight.Count > 0 && _inFlight.Any(e => e.Time == sampleTime))
			while (_inFlight.Peek().Time != sampleTime) _inFlight.Dequeue();
		// When no entry matches, as with a sample time of -1, the oldest entry is taken, so
		// pairing falls back to arrival order.
		return _inFlight.Count > 0 ? _inFlight.Dequeue().Canvas : null;
	}

	/// <summary>Copies the padded planes out of the output sample, with the visible
	/// size attached so consumers work in terms of what the client actually shows.</summary>
	Nv12Frame Copy(IMFSample sample)
	{
		using var buffer = sample.GetBufferByIndex(0);
		var buffer2d = buffer.QueryInterfaceOrNull<IMF2DBuffer>();
		if (buffer2d != null)
		{
			using (buffer2d)
			{
				buffer2d.Lock2D(out var data, out var bufferStride);
				try
				{
					// The luma plane is stride × padded height and the interleaved chroma plane
					// half that again: 1920 × 1088 × 3 / 2 = 3133440 bytes.
					int total = bufferStride * _paddedHeight * 3 / 2;
					var raw = new byte[total];
					Marshal.Copy(data, raw, 0, total);
					var (w, h) = Visible;
					return new Nv12Frame(raw, w, h, bufferStride, _paddedHeight);
				}
				finally { buffer2d.Unlock2D(); }
			}
		}
		// This path is for buffers without a 2D interface; the current length decides how much is
		// copied.
		buffer.Lock(out var pointer, out _, out var current);
		try
		{
			var raw = new byte[current];
			Marshal.Copy(pointer, raw, 0, current);
			// Always the buffer's real geometry (never the hint: a picture that changed size
			// would then come out with the wrong stride).
			int stride = Math.Max(_stride, _width);
			// NV12 holds 1.5 bytes per stride byte of height, so the row count comes back from the
			// length: 3110400 bytes at stride 1920 gives 3110400 * 2 / 3 / 1920 = 1080. The
			// Math.Max keeps a zero stride from dividing by zero.
			int height = current * 2 / 3 / Math.Max(stride, 1);
			var (w, h) = Visible;
			return new Nv12Frame(raw, w, h, stride, height);
		}
		finally { buffer.Unlock(); }
	}

	public void Dispose()
	{
		try { _mft?.ProcessMessage(TMessageType.NotifyEndStreaming, nuint.Zero); } catch { }
		_mft?.Dispose();
		_mft = null;
	}
}
