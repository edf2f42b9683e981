using Brarafen.Core;
using Concentus;
using Concentus.Enums;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Brarafen.Platform;

/// <summary>
/// What this PC plays, recorded with WASAPI loopback and sent as Opus: 20 ms packets of 48 kHz
/// stereo at the bitrate <see cref="SetBitrate"/> asks for, each one an <see cref="OnPacket"/>.
/// </summary>
public sealed class AudioCapture : IAudioSource
{
    const int SampleRate = 48000, Channels = 2, FrameSamples = SampleRate / 50;

    public Action<byte[]>? OnPacket { get; set; }

    readonly object _lock = new();
    readonly IOpusEncoder _encoder = OpusCodecFactory.CreateEncoder(SampleRate, Channels, OpusApplication.OPUS_APPLICATION_AUDIO, null);
    WasapiLoopbackCapture? _capture;
    BufferedWaveProvider? _buffer;
    ISampleProvider? _samples;
    // A frame a short read left part-filled is completed from the next buffer, not dropped.
    readonly float[] _frame = new float[FrameSamples * Channels];
    int _filled;

    public void Start()
    {
        var capture = new WasapiLoopbackCapture();
        _buffer = new BufferedWaveProvider(capture.WaveFormat) { DiscardOnBufferOverflow = true, ReadFully = false };
        // Opus takes 48 kHz: other mix formats are resampled, and mono doubled to stereo.
        ISampleProvider samples = _buffer.ToSampleProvider();
        if (samples.WaveFormat.SampleRate != SampleRate) samples = new WdlResamplingSampleProvider(samples, SampleRate);
        if (samples.WaveFormat.Channels == 1) samples = new MonoToStereoSampleProvider(samples);
        _samples = samples;
        capture.DataAvailable += (_, e) => Captured(e.Buffer, e.BytesRecorded);
        capture.RecordingStopped += (_, e) => { if (e.Exception != null) Log.Error("Audio capture stopped: " + e.Exception.Message); };
        _capture = capture;
        capture.StartRecording();
    }

    void Captured(byte[] data, int length)
    {
        lock (_lock)
        {
            if (_buffer == null || _samples == null) return;
            _buffer.AddSamples(data, 0, length);
            var packet = new byte[4000];
            // Whole 20 ms frames only; the rest waits for the next buffer.
            while (_buffer.BufferedDuration.TotalMilliseconds >= 20 && (_filled += _samples.Read(_frame, _filled, _frame.Length - _filled)) == _frame.Length)
            {
                _filled = 0;
                int size = _encoder.Encode(_frame, FrameSamples, packet, packet.Length);
                if (size > 0) OnPacket?.Invoke(packet.AsSpan(0, size).ToArray());
            }
        }
    }

    public void SetBitrate(int bitsPerSecond)
    {
        lock (_lock) _encoder.Bitrate = Math.Max(6000, Math.Min(510_000, bitsPerSecond));
    }

    public void Dispose()
    {
        lock (_lock) { _buffer = null; _samples = null; }
        _capture?.StopRecording();
        _capture?.Dispose();
    }
}
