using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Brarafen.Core;
using Brarafen.Platform;

namespace Brarafen.Video;

/// <summary>
/// Captures a display, converts it to NV12, encodes it as H.264 and hands each frame to
/// <see cref="OnOutput"/> along with whether it is a keyframe.
/// </summary>
public sealed class ScreenPipeline : IVideoPipeline
{
	private readonly DesktopCapture _capture;
	private readonly Gpu _gpu;
	private readonly ID3D11Texture2D? _nv12;              // BGRA -> NV12, on the GPU
	private readonly ID3D11Texture2D? _staging;           // the NV12 frame, read back by the CPU
	private readonly VideoConverter? _converter;           // scales the desktop and converts it to NV12 on the GPU
	private ID3D11Texture2D? _desktopCopy;                 // the desktop frame the CPU reads
	private H264Encoder _encoder;
	private int _bitrate;

	public int PixelWidth { get; }
	public int PixelHeight { get; }
	public int FramesPerSecond { get; }
	public VideoCodec Codec => VideoCodec.H264;
	public Action? OnNewFrame { get; set; }
	public Action<EncodedFrame?>? OnOutput { get; set; }
	public Action? OnDropped { get; set; }
	public Action<string>? OnStop { get; set; }

	/// <summary>Asks the encode loop for a frame.</summary>
	private readonly BlockingCollection<bool> _encodeRequests = new();

	private readonly Thread _encodeThread;
	private DateTime _lastSignal = DateTime.MinValue;
	private volatile bool _stopped;
	private int _hardwareFailures;

	private ScreenPipeline(ScreenMonitor monitor, int width, int height, int fps, int bitrate)
	{
		PixelWidth = width;
		PixelHeight = height;
		FramesPerSecond = fps;
		_bitrate = bitrate;

		_capture = DesktopCapture.Acquire(monitor, Signal, CaptureStopped);
		_gpu = _capture.Gpu;
		try
		{
			_encoder = Prepare(monitor, _gpu, out _converter, out _nv12, out _staging);
		}
		catch
		{
			// Unregister the same callbacks Acquire took, so the capture stops calling a pipeline
			// that never finished building.
			_capture.Release(Signal, CaptureStopped);
			throw;
		}

		// Started last, because EncodeLoop reads _encoder from its first request.
		_encodeThread = new Thread(EncodeLoop) { IsBackground = true, Name = "encode", Priority = ThreadPriority.AboveNormal };
		_encodeThread.Start();
	}

	/// <summary>Builds the GPU conversion, or, if there is no suitable GPU, leaves it to the CPU.</summary>
	private H264Encoder Prepare(
		ScreenMonitor monitor, Gpu gpu,
		out VideoConverter? converter, out ID3D11Texture2D? nv12, out ID3D11Texture2D? staging)
	{
		int width = PixelWidth;
		int height = PixelHeight;
		converter = null;
		nv12 = null;
		staging = null;

		lock (gpu.Lock)
		{
			try
			{
				converter = new VideoConverter(gpu, monitor.Bounds.Width, monitor.Bounds.Height, width, height, false);
				nv12 = gpu.Texture(width, height, Format.NV12, BindFlags.RenderTarget);
				staging = gpu.Texture(width, height, Format.NV12, BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read);
			}
			catch (Exception e)
			{
				Log.Info("Converting video on the CPU (" + e.Message + ")");
				// Any failure drops all three objects, and a null converter sends EncodeLoop down
				// the CPU path.
				converter?.Dispose();
				converter = null;
				nv12?.Dispose();
				nv12 = null;
				staging?.Dispose();
				staging = null;
			}
		}

		try
		{
			return CreateEncoder(allowHardware: true);
		}
		catch
		{
			// These are still only out parameters, not fields, so Dispose would never see them.
			lock (gpu.Lock)
			{
				converter?.Dispose();
				nv12?.Dispose();
				staging?.Dispose();
			}
			throw;
		}
	}

	private void CaptureStopped(string why) { if (!_stopped) { OnStop?.Invoke(why); } }

	public static Task<IVideoPipeline> Start(VideoRequest r)
	{
		return Task.Run<IVideoPipeline>(() =>
		{
			ScreenMonitor monitor = Displays.Find(r.DisplayID) ?? throw new InvalidOperationException("No display is available to share.");
			double widthDip = monitor.Bounds.Width;
			double heightDip = monitor.Bounds.Height;
			double scale = monitor.Scale;
			bool retina = StreamQualities.Retina(r.Quality);
			(int width, int height) = StreamSize.Fit(widthDip, heightDip, StreamQualities.MaxPixels(r.Quality),
				r.ViewerWidth, r.ViewerHeight, retina ? 1 / scale : 0);
			if (!retina && scale > 1)
			{
				// Without retina quality, stay within the display's size divided by its scale, rounded to even.
				width = Math.Min(width, (int)(widthDip / scale) & ~1);
				height = Math.Min(height, (int)(heightDip / scale) & ~1);
			}
			// Clamped to 1..120, then to what StreamSize allows for this size and refresh rate.
			int fps = Math.Min(120, Math.Max(1, r.FramesPerSecond));
			fps = Math.Min(fps, StreamSize.MaxFrameRate(width, height, Displays.RefreshRate(monitor)));
			return new ScreenPipeline(monitor, width, height, fps, r.Bitrate);
		});
	}

	/// <summary>
	/// An encoder whose output goes to <see cref="Delivered"/>. <see cref="H264Encoder.CanForceKeyframe"/>
	/// says whether a keyframe request can be honoured, which decides whether <see cref="EncodeLatest"/>
	/// uses it or restarts the encoder.
	/// </summary>
	private H264Encoder CreateEncoder(bool allowHardware)
	{
		var encoder = H264Encoder.Create(PixelWidth, PixelHeight, FramesPerSecond, _bitrate, allowHardware);
		// The encoder is captured so Delivered can ignore output from one that has been replaced.
		encoder.OnOutput = o => Delivered(encoder, o);
		encoder.OnPending = () => { if (!_stopped && encoder == _encoder) { OnDropped?.Invoke(); } };
		return encoder;
	}

	private void Delivered(H264Encoder from, H264Encoder.Output? o)
	{
		if (_stopped || from != _encoder) { return; }

		if (o == null)
		{
			// Three null outputs in a row from a hardware encoder switch to software. Any real
			// output resets the count.
			if (from.IsHardware && ++_hardwareFailures >= 3) { SwitchToSoftware(); }
			OnOutput?.Invoke(null);
			return;
		}

		_hardwareFailures = 0;
		(bool hasParameters, List<byte[]> parameters, byte[] stream) =
			H264.FromEncoder(o.AnnexB, VideoCodec.H264);
		// Nothing left after the parameter sets are split off is reported as a drop, not a
		// failure.
		if (stream.Length == 0)
		{
			OnDropped?.Invoke();
			return;
		}
		// Carrying parameter sets makes the frame a keyframe even when the encoder did not flag
		// one.
		OnOutput?.Invoke(new EncodedFrame(
			hasParameters || o.Keyframe, hasParameters ? parameters : new List<byte[]>(),
			stream, PixelWidth, PixelHeight, VideoCodec.H264));
	}

	private void SwitchToSoftware()
	{
		Log.Error("The hardware encoder failed; switching to the software encoder.");
		H264Encoder broken = _encoder;
		// If the software encoder cannot be made, the pipeline stops and the failed encoder stays
		// current.
		try { _encoder = CreateEncoder(allowHardware: false); }
		catch (Exception e) { OnStop?.Invoke(e.Message); return; }
		// Disposed on another thread, because this runs inside the failed encoder's own output
		// callback.
		Task.Run(broken.Dispose);
	}

	private void Signal()
	{
		DateTime now = DateTime.UtcNow;
		// Signals closer than 0.8 of a frame interval are dropped, e.g. under about 13.3 ms at 60
		// fps.
		if ((now - _lastSignal).TotalSeconds < 0.8 / FramesPerSecond) { return; }
		_lastSignal = now;
		OnNewFrame?.Invoke();
	}

	public void EncodeLatest(bool forceKeyframe)
	{
		// Add throws once Dispose has completed the queue, and the request is then dropped.
		try { _encodeRequests.Add(forceKeyframe); }
		catch (InvalidOperationException) { /* stopping */ }
	}

	private void EncodeLoop()
	{
		int ySize = PixelWidth * PixelHeight;
		// The luma plane plus half-height interleaved chroma, e.g. 1920x1080 needs 3,110,400
		// bytes. The buffer is reused for every frame.
		var nv12 = new byte[ySize * 3 / 2];

		foreach (bool forceKeyframe in _encodeRequests.GetConsumingEnumerable())
		{
			if (_stopped) { return; }

			byte[]? frame = null;
			try
			{
				lock (_gpu.Lock)
				{
					// The latest desktop image. Without a GPU converter it is copied to the CPU
					// and converted there.
					ID3D11Texture2D? desktop = _capture.Latest;
					if (desktop != null && _capture.HaveFrame && _converter == null)
					{
						Texture2DDescription desc = desktop.Description;
						// Made once, at the desktop's size and format, on the first CPU
						// conversion.
						_desktopCopy ??= _gpu.Texture((int)desc.Width, (int)desc.Height, desc.Format,
							BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read);
						_gpu.Context.CopyResource(_desktopCopy, desktop);
						MappedSubresource map = _gpu.Context.Map(_desktopCopy, 0, MapMode.Read);
						try
						{
							frame = nv12;
							CpuConvert.BgraToNv12(map.DataPointer, (int)map.RowPitch, (int)desc.Width, (int)desc.Height,
								frame, PixelWidth, PixelHeight);
						}
						finally { _gpu.Context.Unmap(_desktopCopy, 0); }
					}
					else
					{
						ID3D11Texture2D? image = _capture.Latest;
						if (image != null && _capture.HaveFrame && _nv12 != null && _staging != null)
						{
							_converter!.Blt(image, _nv12);
							_gpu.Context.CopyResource(_staging, _nv12);
							MappedSubresource map = _gpu.Context.Map(_staging, 0, MapMode.Read);
							try
							{
								frame = nv12;
								int rowPitch = (int)map.RowPitch;
								// The mapped row pitch can exceed the width, so rows are copied
								// one by one into a tightly packed buffer.
								for (int row = 0; row < PixelHeight; row++)
								{
									Marshal.Copy(map.DataPointer + row * rowPitch, frame, row * PixelWidth, PixelWidth);
								}
								// The chroma plane starts after PixelHeight rows of pitch, and
								// each of its rows is PixelWidth bytes of U and V pairs.
								IntPtr uv = map.DataPointer + rowPitch * PixelHeight;
								for (int row = 0; row < PixelHeight / 2; row++)
								{
									Marshal.Copy(uv + row * rowPitch, frame, ySize + row * PixelWidth, PixelWidth);
								}
							}
							finally { _gpu.Context.Unmap(_staging, 0); }
						}
					}
				}
			}
			catch (Exception e)
			{
				Log.Error("Convert: " + e.Message);
				frame = null;
			}
			// No captured frame yet or a failed conversion is reported as a null output.
			if (frame == null) { OnOutput?.Invoke(null); continue; }

			// Restart when a keyframe is asked for and the encoder cannot be made to give one.
			if (forceKeyframe && !_encoder.CanForceKeyframe)
			{
				H264Encoder broken = _encoder;
				// The old encoder is disposed only once its replacement exists. On failure it
				// keeps encoding.
				try { _encoder = CreateEncoder(broken.IsHardware); broken.Dispose(); }
				catch (Exception e) { Log.Error("Restarting encoder: " + e.Message); }
			}

			_encoder.Encode(frame, forceKeyframe);
		}
	}

	/// <summary>Changes the bitrate of the running encoder and of any that replaces it.</summary>
	public void SetBitrate(int bitsPerSecond)
	{
		// Stored first so an encoder created later by CreateEncoder starts at this rate.
		_bitrate = bitsPerSecond;
		_encoder.SetBitrate(bitsPerSecond);
	}

	public void Dispose()
	{
		if (_stopped) { return; }
		// Set first so callbacks drop output, then the queue is closed to end the loop, which gets
		// up to a second before the encoder and textures go.
		_stopped = true;
		_encodeRequests.CompleteAdding();
		_encodeThread.Join(1000);

		_encoder.Dispose();
		lock (_gpu.Lock)
		{
			_converter?.Dispose();
			_desktopCopy?.Dispose();
			_nv12?.Dispose();
			_staging?.Dispose();
		}
		_capture.Release(Signal, CaptureStopped);
	}
}

/// <summary>
/// An NV12 frame ready to encode. When <see cref="Canvas"/> lists regions, <see cref="Unrolled"/>
/// puts them back in place with <see cref="Brarafen.Core.CanvasUnroll"/>.
/// </summary>
public sealed record Nv12Frame(byte[] Data, int Width, int Height, int Stride, int UvRow)
{
	public IReadOnlyList<CanvasRegion>? Canvas { get; init; }

	/// <summary>The frame with its canvas regions unrolled, or itself when it has none.</summary>
	public Nv12Frame Unrolled()
	{
		IReadOnlyList<CanvasRegion>? canvas = Canvas;
		if (canvas == null || canvas.Count <= 0) { return this; }
		CanvasUnroll.Apply(Data, Stride, UvRow, canvas);
		// with copies shallowly, so the result shares Data with this frame.
		return this with { Canvas = null };
	}
}
