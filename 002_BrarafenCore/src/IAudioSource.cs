namespace Brarafen.Core;

public interface IAudioSource : IDisposable
{
    Action<byte[]>? OnPacket { get; set; }
    void Start();
    /// <summary>
    /// The default body means a source with a fixed bitrate need not implement this, and calls on
    /// it are ignored.
    /// </summary>
    public void SetBitrate(int bitsPerSecond) { }
}
