using System.Net;
using System.Text.Json;

namespace Brarafen.Core;

/// <summary>
/// Wrong-password throttling for sign-in. An address that fails <see cref="MaxFailures"/> times in
/// a row is locked out for <see cref="LockoutTime"/>. Addresses that have signed in before (the
/// known-good list, kept in <see cref="TrustedFile"/>) are exempt from the shared lockout that
/// <see cref="MaxSharedFailures"/> failures from unknown addresses set off, so guessing from many
/// addresses cannot shut out the people who really use this computer. Thread-safe.
/// </summary>
public sealed class AttemptLimiter
{
    public static AttemptLimiter Shared { get; } = new();

    public const int MaxFailures = 5;
    public const int MaxSharedFailures = 20;
    public static readonly TimeSpan LockoutTime = TimeSpan.FromMinutes(5);

    readonly object _lock = new();
    readonly Dictionary<string, (int Failures, DateTime LockedUntil)> _addresses = new();
    readonly Queue<DateTime> _sharedFailures = new();
    DateTime _sharedLockedUntil;
    HashSet<string>? _known;
    string? _trustedFile;

    /// <summary>Where the known-good addresses are kept; setting it reads the file.</summary>
    public string? TrustedFile
    {
        get { lock (_lock) return _trustedFile; }
        set { lock (_lock) { _trustedFile = value; _known = null; } }
    }

    static string Key(IPAddress a) => (a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a).ToString();

    HashSet<string> Known()
    {
        if (_known != null) return _known;
        _known = new HashSet<string>();
        try
        {
            if (_trustedFile != null && File.Exists(_trustedFile))
                _known.UnionWith(JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_trustedFile)) ?? []);
        }
        catch (Exception e) { Log.Error("Known-good addresses: " + e.Message); }
        return _known;
    }

    public bool IsLockedOut(IPAddress address, DateTime now)
    {
        lock (_lock)
        {
            var key = Key(address);
            if (_addresses.TryGetValue(key, out var a) && a.LockedUntil > now) return true;
            return _sharedLockedUntil > now && !Known().Contains(key);
        }
    }

    public void Failed(IPAddress address, DateTime now)
    {
        lock (_lock)
        {
            var key = Key(address);
            _addresses.TryGetValue(key, out var a);
            int failures = a.Failures + 1;
            _addresses[key] = failures >= MaxFailures ? (0, now + LockoutTime) : (failures, a.LockedUntil);
            if (Known().Contains(key)) return;
            _sharedFailures.Enqueue(now);
            while (_sharedFailures.Count > 0 && now - _sharedFailures.Peek() > LockoutTime) _sharedFailures.Dequeue();
            if (_sharedFailures.Count >= MaxSharedFailures) { _sharedFailures.Clear(); _sharedLockedUntil = now + LockoutTime; }
        }
    }

    public void Succeeded(IPAddress address)
    {
        lock (_lock)
        {
            var key = Key(address);
            _addresses.Remove(key);
            if (!Known().Add(key) || _trustedFile == null) return;
            try { File.WriteAllText(_trustedFile, JsonSerializer.Serialize(_known!.ToList())); }
            catch (Exception e) { Log.Error("Known-good addresses: " + e.Message); }
        }
    }
}
