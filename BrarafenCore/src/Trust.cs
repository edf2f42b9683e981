using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brarafen.Core;

/// A device that doesn't need the pairing code anymore: its public key, its
/// name and the date it last connected.
public sealed class TrustedDevice
{
    /// <summary>
    /// Written uppercase by Convert.ToHexString. Every lookup ignores case.
    /// </summary>
    public string Key { get; set; } = "";    // hex, 64 characters
    public string Name { get; set; } = "";
    public DateTime Added { get; set; }
    public DateTime LastUsed { get; set; }
}

/// The devices allowed to finish connecting by proving their key.
public sealed class TrustedDeviceList
{
    public const int MaxDevices = 20;
    public const int MaxNameLength = 64;
    public static readonly TimeSpan Lifetime = TimeSpan.FromDays(90);
    public const string SignaturePrefix = "skylight-trusted-device-v1";
    public const int AuthLength = 128;
    public Action? OnChanged;

    private readonly object _lock = new();
    private readonly List<TrustedDevice> _devices;
    private readonly Func<DateTime> _now;

    public TrustedDeviceList(IEnumerable<TrustedDevice>? initial = null, Func<DateTime>? now = null)
    {
        _now = now ?? (() => DateTime.UtcNow);
        // Entries whose key is not 64 characters are dropped, and only the first 20 are kept.
        _devices = (initial ?? []).Where(d => d.Key.Length == 64).Take(MaxDevices).ToList();
    }

    public IReadOnlyList<TrustedDevice> Snapshot()
    {
        // Returns copies, so callers cannot change stored entries.
        lock (_lock) return _devices.Select(d => new TrustedDevice
            { Key = d.Key, Name = d.Name, Added = d.Added, LastUsed = d.LastUsed }).ToList();
    }

    public bool IsTrusted(byte[] publicKey)
    {
        // A key that is not 32 bytes is never trusted.
        if (publicKey.Length != 32) return false;
        var hex = Convert.ToHexString(publicKey);
        // Trust lasts while LastUsed + 90 days is later than now. Last used on day 0 means trusted
        // until just before day 90.
        lock (_lock) return _devices.Any(d =>
            string.Equals(d.Key, hex, StringComparison.OrdinalIgnoreCase)
            && d.LastUsed + Lifetime > _now());
    }

    /// Every connection a trusted device makes renews its window silently.
    public void Touch(byte[] publicKey)
    {
        var hex = Convert.ToHexString(publicKey);
        lock (_lock)
        {
            var device = _devices.FirstOrDefault(d => string.Equals(d.Key, hex, StringComparison.OrdinalIgnoreCase));
            // An unknown key changes nothing and raises no OnChanged.
            if (device is null) return;
            device.LastUsed = _now();
        }
        // Raised outside the lock, so handlers can call back into the list.
        OnChanged?.Invoke();
    }

    public void Enroll(byte[] publicKey, string name)
    {
        if (publicKey.Length != 32) throw new ArgumentException("A device key is 32 bytes.");
        var hex = Convert.ToHexString(publicKey);
        var now = _now();
        name = SanitizeName(name);
        lock (_lock)
        {
            // The same key re-enrolling replaces itself.
            _devices.RemoveAll(d => string.Equals(d.Key, hex, StringComparison.OrdinalIgnoreCase));
            // Expired entries are pruned first, so they do not take up capacity.
            _devices.RemoveAll(d => d.LastUsed + Lifetime <= now);
            // Evicts the least recently used until there is room. With 20 stored, one is removed.
            while (_devices.Count >= MaxDevices)
                _devices.Remove(_devices.MinBy(d => d.LastUsed)!);
            _devices.Add(new TrustedDevice
            {
                Key = hex, Name = name, Added = now, LastUsed = now,
            });
        }
        OnChanged?.Invoke();
    }

    /// A display name a device chose about itself, pinned down: control,
    /// separator, format, surrogate and private-use characters removed, and
    /// cut to the maximum length.
    public static string SanitizeName(string name)
    {
        // Filters single UTF-16 chars, so both halves of a surrogate pair go. Characters outside
        // the BMP, such as emoji, vanish.
        var clean = new string(name.Where(c =>
        {
            var category = char.GetUnicodeCategory(c);
            return !char.IsControl(c)
                && category is not (UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator
                    or UnicodeCategory.Format or UnicodeCategory.Surrogate or UnicodeCategory.PrivateUse);
        }).ToArray()).Trim();
        // Cut at 64 chars, then trailing spaces are trimmed, so the result can be shorter.
        return clean.Length <= MaxNameLength ? clean
            : clean[..MaxNameLength].TrimEnd();
    }

    public bool Remove(string keyHex)
    {
        bool removed;
        lock (_lock) removed = _devices.RemoveAll(d =>
            string.Equals(d.Key, keyHex, StringComparison.OrdinalIgnoreCase)) > 0;
        if (removed) OnChanged?.Invoke();
        return removed;
    }

    public void Clear()
    {
        bool hadAny;
        lock (_lock) { hadAny = _devices.Count > 0; _devices.Clear(); }
        if (hadAny) OnChanged?.Invoke();
    }

    /// What a trusted device signs with its key: the prefix, the round's
    /// transcript and the mac.
    public static byte[] SignedMessage(byte[] transcript, byte[] mac)
    {
        // Each char is cast to a byte. This matches ASCII only because the prefix is ASCII.
        var domain = SignaturePrefix.Select(c => (byte)c).ToArray();
        return [.. domain, .. transcript, .. mac];
    }

    /// One trusted attempt: the device's public key and proof follow the mac.
    public static byte[] BuildAuth(Ed25519Key device, byte[] transcript, byte[] mac)
        => [.. mac, .. device.PublicKey, .. device.Sign(SignedMessage(transcript, mac))];

    /// The host reacting to an enrollment frame: store the key with the name
    /// the device chose about itself. Returns the reply the client shows.
    public static (bool Ok, string Message, byte[]? EnrolledKey) HandleEnrollment(
        TrustedDeviceList? store, bool signedInByTrust, byte[] data, string clientName)
    {
        if (store is null) return (false, "Verification codes are off on this PC.", null);
        // A session admitted by trust may not enroll further keys.
        if (signedInByTrust) return (false, "This device signed in as a trusted device, so it can't trust another.", null);
        var reader = new ByteReader(data);
        // The first byte is the request version. Only 1 is accepted.
        if (reader.U8() != 1) return (false, "Unsupported request.", null);
        var key = reader.Raw(32);
        var name = SanitizeName(reader.String(65536));
        // The name falls back from the frame to the client name, then to a fixed default.
        if (name.Length == 0) name = SanitizeName(clientName);
        if (name.Length == 0) name = "Trusted device";
        store.Enroll(key, name);
        return (true, "This device is now trusted.", key);
    }
}
