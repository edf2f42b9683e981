using System.Security.Cryptography;

namespace Brarafen.Core;

public static class Fingerprints
{
    /// <summary>“1A2B-3C4D-…” – the short code both machines can show.</summary>
    public static string Fingerprint(byte[] data)
    {
        // 8 hash bytes become 16 uppercase hex characters, split into four groups of four, as in
        // "1A2B-3C4D-5E6F-7A8B".
        var hex = Convert.ToHexString(SHA256.HashData(data)[..8]);
        return string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
    }

    public static string Hex(byte[] data) => Convert.ToHexString(data).ToLowerInvariant();

    /// <summary>Compare MACs/tags without an early-exit timing leak.</summary>
    public static bool ConstantTimeEqual(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b) =>
        a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
}
