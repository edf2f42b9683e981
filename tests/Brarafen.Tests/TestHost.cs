using Brarafen.Core;

namespace Brarafen.Tests;

/// <summary>The tests' own host platform: one display, and a pipeline that "encodes" a fixed frame whenever asked.</summary>
sealed class TestHost : IHostPlatform
{
    public string OSDescription => "Windows (test)";
    public IReadOnlyList<DisplayInfo> Displays() => [new DisplayInfo(1, "Test display", 640, 480, 1)];
    public Task<IVideoPipeline> StartVideo(VideoRequest request) => Task.FromResult<IVideoPipeline>(new Pipeline());
    public IAudioSource CreateAudio() => null!;
    public IInputInjector CreateInjector(uint displayID) => new Injector { DisplayID = displayID };
    public ICursorMonitor CreateCursorMonitor(uint displayID) => new NullCursorMonitor { DisplayID = displayID };
    public IClipboardSync CreateClipboard() => new NullClipboard();
    public void Nudge() { }
    public IDisposable KeepDisplayAwake() => new NullClipboard();
    public string? InputProblem => null;
    public DirectoryListing ReadDirectory(string path, uint requestID) => Directories.Read(path, requestID);
    public string NormalizePath(string path) => Path.GetFullPath(path);

    sealed class Injector : IInputInjector
    {
        public uint DisplayID { get; set; }
        public Action<int>? OnInputBlocked { get; set; }
        public Action<string>? OnInputNotice { get; set; }
        public void Handle(InputEvent e) { }
        public void ReleaseAll() { }
    }

    sealed class Pipeline : IVideoPipeline
    {
        public int PixelWidth => 640;
        public int PixelHeight => 480;
        public int FramesPerSecond => 30;
        public VideoCodec Codec => VideoCodec.H264;
        public Action? OnNewFrame { get; set; }
        public Action<EncodedFrame>? OnOutput { get; set; }
        public Action? OnDropped { get; set; }
        public Action<string>? OnStop { get; set; }
        public void EncodeLatest(bool forceKeyframe) =>
            OnOutput?.Invoke(new EncodedFrame(forceKeyframe, [], [0, 0, 0, 1, 0x65], 640, 480, VideoCodec.H264));
        public void SetBitrate(int bitsPerSecond) { }
        public void Dispose() { }
    }
}
