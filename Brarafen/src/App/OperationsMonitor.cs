using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Brarafen.Core;
using Brarafen.Platform;

namespace Brarafen.App;

/// <summary>
/// Skylight Operations: optional health monitoring for a workspace. While enrolled it sends, every
/// five minutes while Skylight runs, a signed envelope (<see cref="OperationsDeviceState.Envelope"/>)
/// with CPU, memory, free disk space, uptime, sharing readiness and the active-session count, as a
/// JSON POST to the workspace backend's /operations/v1/reports. The device key, the enrolment and
/// the sequence are one secret in <see cref="Store"/>, saved before each envelope leaves, so a
/// sequence is never used twice. <see cref="Changed"/> is raised on the thread that created this.
/// </summary>
public sealed class OperationsMonitor
{
    const string SecretName = "operations-state";
    static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);

    public event Action? Changed;
    /// <summary>Whether hosting is ready, and how many viewers are connected.</summary>
    public Func<(bool HostReady, int Sessions)>? HostState;
    public string Status { get; private set; } = "Monitoring is off.";
    public bool Enrolled => _state?.Enrollment != null;

    readonly object _lock = new();
    readonly HttpClient _http;
    readonly SynchronizationContext? _ui = SynchronizationContext.Current;
    OperationsDeviceState? _state;
    System.Threading.Timer? _timer;
    bool _loaded;

    public OperationsMonitor() : this(new HttpClientHandler()) { }

    /// <summary>Reports go out through <paramref name="handler"/>.</summary>
    public OperationsMonitor(HttpMessageHandler handler) =>
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };

    public void Start()
    {
        lock (_lock)
        {
            Load();
            if (Enrolled) Schedule();
        }
        Raise();
    }

    public void Stop()
    {
        lock (_lock) { _timer?.Dispose(); _timer = null; }
    }

    /// <summary>This device's public key (base64) for the workspace; the key is made, and kept, on first use.</summary>
    public string PublicKey()
    {
        lock (_lock)
        {
            Load();
            if (_state == null)
            {
                var state = OperationsDeviceState.Create();
                Save(state);
                _state = state;
            }
            return Convert.ToBase64String(_state.PublicKey);
        }
    }

    /// <summary>Enrols this device and starts reporting; throws, changing nothing, on bad input.</summary>
    public void Configure(string backendOrigin, string organizationId, string deviceId)
    {
        lock (_lock)
        {
            Load();
            var enrollment = new OperationsEnrollment(new Uri(backendOrigin.Trim()), Guid.Parse(organizationId.Trim()), Guid.Parse(deviceId.Trim()));
            enrollment.Validate();
            var state = Copy(_state ?? OperationsDeviceState.Create());
            state.Enrollment = enrollment;
            state.Validate();
            Save(state);
            _state = state;
            Status = $"Monitoring is on for {enrollment.Backend.Host}; the first report is on its way.";
            Schedule();
        }
        Raise();
    }

    /// <summary>Stops monitoring; the device key stays, so enrolling again needs no new key.</summary>
    public void Disable()
    {
        lock (_lock)
        {
            Load();
            if (_state == null) return;
            var state = Copy(_state);
            state.Enrollment = null;
            Save(state);
            _state = state;
            _timer?.Dispose();
            _timer = null;
            Status = "Monitoring is off.";
        }
        Raise();
    }

    void Load()
    {
        if (_loaded) return;
        // A secret that can't be read throws here, and nothing is written over it.
        var json = Store.Secret(SecretName);
        if (json != null)
        {
            var state = JsonSerializer.Deserialize<OperationsDeviceState>(json) ?? throw new InvalidDataException("Invalid Operations state");
            state.Validate();
            _state = state;
            if (Enrolled) Status = $"Monitoring is on for {state.Enrollment!.Backend.Host}.";
        }
        _loaded = true;
    }

    static void Save(OperationsDeviceState state) => Store.SetSecret(SecretName, JsonSerializer.Serialize(state));

    static OperationsDeviceState Copy(OperationsDeviceState s) =>
        new() { PrivateKey = s.PrivateKey, Enrollment = s.Enrollment, Sequence = s.Sequence };

    void Schedule()
    {
        _timer?.Dispose();
        _timer = new System.Threading.Timer(_ => Report(), null, TimeSpan.FromSeconds(2), Interval);
    }

    void Report()
    {
        byte[] envelope;
        Uri backend;
        // The figures take a second (the CPU sample), so they are taken before the lock the window thread also takes.
        var (ready, sessions) = HostState?.Invoke() ?? (false, 0);
        var metrics = Metrics(ready, sessions);
        lock (_lock)
        {
            if (_state?.Enrollment is not { } enrollment || _timer == null) return;
            backend = enrollment.Backend;
            try
            {
                var next = Copy(_state);
                envelope = next.Envelope(metrics, DateTimeOffset.UtcNow);
                Save(next);
                _state = next;
            }
            catch (Exception e) { Status = "Monitoring could not prepare a report: " + e.Message; Raise(); return; }
        }
        try
        {
            using var content = new ByteArrayContent(envelope);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
            using var response = _http.PostAsync(new Uri(backend, "operations/v1/reports"), content).Result;
            Status = response.IsSuccessStatusCode
                ? $"Monitoring is on for {backend.Host}. Last report: {DateTime.Now:t}."
                : $"The workspace refused the last report ({(int)response.StatusCode}).";
        }
        catch (Exception e)
        {
            Status = "The last report could not be sent: " + (e.GetBaseException().Message);
        }
        Raise();
    }

    void Raise()
    {
        if (_ui != null) _ui.Post(_ => Changed?.Invoke(), null);
        else Changed?.Invoke();
    }

    /// <summary>This PC's figures: CPU over the last second, memory in use, free space on the system drive, time since start.</summary>
    static Dictionary<string, long> Metrics(bool hostReady, int sessions)
    {
        var metrics = new Dictionary<string, long>
        {
            ["host_ready"] = hostReady ? 1 : 0,
            ["active_sessions"] = Math.Min(4, Math.Max(0, sessions)),
            ["uptime_seconds"] = Math.Min(315_576_000, (long)(Native.GetTickCount64() / 1000)),
        };
        if (Native.GetSystemTimes(out var idle1, out var kernel1, out var user1))
        {
            Thread.Sleep(1000);
            if (Native.GetSystemTimes(out var idle2, out var kernel2, out var user2))
            {
                // Kernel time includes idle time.
                long busy = (long)(kernel2 - kernel1 + user2 - user1), idle = (long)(idle2 - idle1);
                if (busy > 0) metrics["cpu_percent"] = Math.Max(0, Math.Min(100, (busy - idle) * 100 / busy));
            }
        }
        var memory = new Native.MemoryStatus { Length = (uint)Marshal.SizeOf<Native.MemoryStatus>() };
        if (Native.GlobalMemoryStatusEx(ref memory)) metrics["memory_percent"] = Math.Min(100, memory.Load);
        try
        {
            // The system drive; where there is no system folder, the drive Skylight runs from.
            var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
            var root = Path.GetPathRoot(system.Length > 0 ? system : AppDomain.CurrentDomain.BaseDirectory)!;
            metrics["disk_free_bytes"] = Math.Min(9_007_199_254_740_991, new DriveInfo(root).AvailableFreeSpace);
        }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException) { }
        return metrics;
    }
}
