/*
 * Keeps Skylight's settings and secrets in one per-user folder under roaming application data.
 * Settings go to a plain JSON file. Secrets go to a separate file as one JSON dictionary,
 * encrypted with Windows data protection for the current user and cached in memory after the first
 * read. Both files are written to a ".tmp" file first and then moved over the real one. When a
 * file exists but can't be read, an exception is thrown and the file is left untouched rather than
 * replaced by defaults.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Brarafen.Core;

namespace Brarafen.App;

public static class Store
{
    /// <summary>
    /// Serializes Save and every read or write of the secrets and their cache; LoadSettings takes
    /// no lock.
    /// </summary>
    private static readonly object Lock = new();
    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Brarafen");
    private static string SettingsPath => Path.Combine(Folder, "settings.json");
    private static string SecretsPath => Path.Combine(Folder, "secrets.dat");
    /// <summary>
    /// Used only when writing; reading uses the serializer's defaults.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
    };
    /// <summary>
    /// Extra entropy passed to both Protect and Unprotect; a file protected with different bytes
    /// can't be unprotected.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("brarafen-secrets-v1");
    /// <summary>
    /// Null until the secrets file is first read; after that it is replaced only by SetSecret,
    /// after a successful write.
    /// </summary>
    private static Dictionary<string, string>? _secrets;

    /// <summary>
    /// A missing file gives default settings.
    /// </summary>
    public static Settings LoadSettings()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var text = File.ReadAllText(SettingsPath);
                var settings = JsonSerializer.Deserialize<Settings>(text) ?? new Settings();
                // The text is parsed a second time because Deserialize leaves an absent SetupDone
                // at its default, so it can't tell a missing key from one saved as false.
                using var document = JsonDocument.Parse(text);
                if (!document.RootElement.TryGetProperty(nameof(Settings.SetupDone), out _))
                {
                    // A file written before Skylight had a first-run step: its owner is settled.
                    settings.SetupDone = true;
                }
                return settings;
            }
        }
        catch (Exception error)
        {
            throw new InvalidDataException("Saved settings could not be read; existing data was preserved.", error);
        }

        return new Settings();
    }

    public static void Save(Settings s)
    {
        lock (Lock)
        {
            Directory.CreateDirectory(Folder);
            var temporary = SettingsPath + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(s, Json));
            // The overwriting move replaces the file in one step, so a failure during the write
            // leaves the previous settings.json whole.
            File.Move(temporary, SettingsPath, true);
        }
    }

    /// <summary>
    /// Callers must hold Lock, since this fills the shared cache. After a failed unprotect the
    /// cache stays null, so the next call reads the file again.
    /// </summary>
    private static Dictionary<string, string> Secrets()
    {
        if (_secrets is not null)
        {
            return _secrets;
        }

        try
        {
            if (File.Exists(SecretsPath))
            {
                var protectedBytes = File.ReadAllBytes(SecretsPath);
                // CurrentUser scope means only the same Windows account can decrypt this file,
                // even on the same PC.
                var bytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                _secrets = JsonSerializer.Deserialize<Dictionary<string, string>>(bytes)
                    ?? new Dictionary<string, string>();
                return _secrets;
            }
        }
        catch (Exception error)
        {
            throw new IOException("Skylight could not unlock saved credentials. Existing secrets were preserved; use the Windows account that saved them.", error);
        }

        return _secrets = new Dictionary<string, string>();
    }

    public static string? Secret(string name)
    {
        lock (Lock)
        {
            return Secrets().TryGetValue(name, out var value) ? value : null;
        }
    }

    public static void SetSecret(string name, string? value)
    {
        lock (Lock)
        {
            // Changes go to a copy, so the cache still matches the file if Protect or the write
            // throws.
            var values = new Dictionary<string, string>(Secrets());
            if (value is null)
            {
                values.Remove(name);
            }
            else
            {
                values[name] = value;
            }
            Directory.CreateDirectory(Folder);
            var protectedBytes = ProtectedData.Protect(
                JsonSerializer.SerializeToUtf8Bytes(values), Entropy, DataProtectionScope.CurrentUser);
            var temporary = SecretsPath + ".tmp";
            File.WriteAllBytes(temporary, protectedBytes);
            File.Move(temporary, SecretsPath, true);
            _secrets = values;
        }
    }

    /// <summary>
    /// The stored seed is 64 hex characters, which is 32 bytes. Any other length throws instead of
    /// quietly creating a new identity over the saved one.
    /// </summary>
    public static Ed25519Key Identity()
    {
        var seed = Secret("host-identity");
        if (seed is not null)
        {
            if (seed.Length != 64)
            {
                throw new InvalidDataException("The saved host identity is invalid; it was preserved.");
            }
            return new Ed25519Key(Convert.FromHexString(seed));
        }
        var key = new Ed25519Key();
        SetSecret("host-identity", Convert.ToHexString(key.Seed));
        return key;
    }

    /// <summary>
    /// Four groups of four characters, joined by hyphens (19 characters), each character drawn from
    /// a 31-character alphabet with RandomNumberGenerator.
    /// </summary>
    public static string GeneratePassword() => string.Join("-", Enumerable.Range(0, 4).Select(_ =>
        new string(Enumerable.Range(0, 4).Select(_ =>
            "abcdefghjkmnpqrstuvwxyz23456789"[RandomNumberGenerator.GetInt32("abcdefghjkmnpqrstuvwxyz23456789".Length)]).ToArray())));
}
