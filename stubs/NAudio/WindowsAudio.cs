// Stand-in for NAudio.Wasapi's WasapiLoopbackCapture on machines without Windows audio endpoints:
// instead of what the speakers play, it records a generated tone (440 Hz, at a tenth of full
// scale) in the shared-mode format Windows usually mixes in, 48 kHz stereo 32-bit float, in 10 ms
// buffers as a real capture delivers them.
namespace NAudio.Wave;

public sealed class WasapiLoopbackCapture : IWaveIn
{
    Thread? _thread;
    volatile bool _recording;
    long _frames;

    public WaveFormat WaveFormat { get; set; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        if (_recording) return;
        _recording = true;
        _thread = new Thread(Record) { IsBackground = true, Name = "loopback-capture" };
        _thread.Start();
    }

    public void StopRecording() => _recording = false;

    void Record()
    {
        int rate = WaveFormat.SampleRate, channels = WaveFormat.Channels, perBuffer = rate / 100;
        var buffer = new byte[perBuffer * channels * 4];
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (_recording)
        {
            for (int i = 0; i < perBuffer; i++, _frames++)
            {
                float sample = (float)(0.1 * Math.Sin(2 * Math.PI * 440 * _frames / rate));
                for (int c = 0; c < channels; c++)
                    Buffer.BlockCopy(BitConverter.GetBytes(sample), 0, buffer, (i * channels + c) * 4, 4);
            }
            DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
            // Paced by the clock, as a device delivers them.
            int ahead = (int)(_frames * 1000 / rate - clock.ElapsedMilliseconds);
            if (ahead > 0) Thread.Sleep(ahead);
        }
        RecordingStopped?.Invoke(this, new StoppedEventArgs());
    }

    public void Dispose() => _recording = false;
}

/// <summary>
/// Stand-in for NAudio.WinMM's WaveOutEvent on machines without Windows audio endpoints: it plays
/// nothing, but takes what it is given at the rate a device would.
/// </summary>
public sealed class WaveOutEvent : IWavePlayer
{
    IWaveProvider? _source;
    volatile bool _playing;

    public float Volume { get; set; } = 1;
    public PlaybackState PlaybackState => _playing ? PlaybackState.Playing : PlaybackState.Stopped;
    public WaveFormat OutputWaveFormat => _source!.WaveFormat;
    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider source) => _source = source;

    public void Play()
    {
        if (_playing || _source == null) return;
        _playing = true;
        new Thread(() =>
        {
            var format = _source.WaveFormat;
            var buffer = new byte[format.AverageBytesPerSecond / 100];
            while (_playing)
            {
                _source.Read(buffer, 0, buffer.Length);
                Thread.Sleep(10);
            }
            PlaybackStopped?.Invoke(this, new StoppedEventArgs());
        }) { IsBackground = true, Name = "wave-out" }.Start();
    }

    public void Pause() => _playing = false;
    public void Stop() => _playing = false;
    public void Dispose() => _playing = false;
}
