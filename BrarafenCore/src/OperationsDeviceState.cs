/*
 * Holds a signing seed, an optional enrollment and a sequence counter, and turns bounded metrics
 * into a signed JSON envelope. Create sets a seed and Sequence 0, while a plain new instance keeps
 * an empty key and Sequence -1, which Validate rejects. Envelope validates, writes ordered JSON,
 * signs it, advances Sequence, then adds the signature as the last field.
 */
using System.Text.Json;

namespace Brarafen.Core;

public sealed class OperationsDeviceState
{
    public byte[] PrivateKey { get; set; } = [];
    public OperationsEnrollment? Enrollment { get; set; }
    public long Sequence { get; set; } = -1;

    public static OperationsDeviceState Create() => new()
    {
        PrivateKey = new Ed25519Key(null).Seed,
        Sequence = 0
    };

    public byte[] PublicKey
    {
        get
        {
            Validate();
            // The public key is rebuilt from the seed on each read, after Validate.
            return new Ed25519Key(PrivateKey).PublicKey;
        }
    }

    public void Validate()
    {
        // The key must be 32 bytes and Sequence at least 0 and below 2^53-1; a null Enrollment
        // passes.
        if (PrivateKey.Length != 32 || Sequence is < 0 or >= 9_007_199_254_740_991)
            throw new InvalidDataException("Invalid Operations state");
        Enrollment?.Validate();
    }


    public byte[] Envelope(IReadOnlyDictionary<string, long> metrics, DateTimeOffset measured)
    {
        Validate();
        var enrollment = Enrollment ?? throw new InvalidDataException("Monitoring is off");
        // Metrics must be non-empty, with every key one of six names and every value non-negative
        // and within that key's cap; memory_percent 101 or an unknown key throws.
        if (metrics.Count == 0 || metrics.Any(m => m.Value < 0 || !(m.Key switch
            {
                "cpu_percent" or "memory_percent" => m.Value <= 100,
                "disk_free_bytes" => m.Value <= 9_007_199_254_740_991,
                "host_ready" => m.Value <= 1,
                "active_sessions" => m.Value <= 4,
                "uptime_seconds" => m.Value <= 315_576_000,
                _ => false,
            })))
            throw new InvalidDataException("Invalid metric");

        using var stream = new MemoryStream();
        // Closing this block flushes the writer before stream.ToArray reads the bytes.
        using (var writer = new Utf8JsonWriter(stream))
        {
          writer.WriteStartObject();
          writer.WriteString("device_id", enrollment.Device.ToString());
          writer.WriteString("org_id", enrollment.Organization.ToString());
          writer.WriteNumber("sequence", Sequence);
          writer.WriteString("measured_at", measured.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
              System.Globalization.CultureInfo.InvariantCulture));
          writer.WriteStartObject("metrics");
          // Ordinal key order keeps the signed bytes the same for the same metrics.
          foreach (var metric in metrics.OrderBy(m => m.Key, StringComparer.Ordinal)) writer.WriteNumber(metric.Key, metric.Value);
          writer.WriteEndObject();
          writer.WriteEndObject();
        }
        var unsigned = stream.ToArray();
        var signature = Convert.ToBase64String(new Ed25519Key(PrivateKey).Sign(unsigned));
        // The sequence advances as soon as an envelope is signed, so a value
        // is never signed twice.
        Sequence++;
        // Drops the closing brace and appends the signature field, so the signature covers exactly
        // the JSON before it.
        return System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(unsigned.AsSpan(0, unsigned.Length - 1)) + ",\"signature\":\"" + signature + "\"}");
    }
}
