namespace Brarafen.Core;

public interface IAudioSource : IDisposable
{
    Action<byte[]>? OnPacket { get; set; }
    void Start();
    /// <summary>
    /// A source with a fixed bitrate implements this as an empty method, so calls on it are ignored.
    /// </summary>
    public void SetBitrate(int bitsPerSecond);
}
