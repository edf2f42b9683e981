/*
 * Static HashData and Pbkdf2 helpers are added through extension blocks; each HMAC helper builds
 * an HMAC with the key and hands it to Hmac, which hashes the source once.
 */
namespace System.Security.Cryptography;

/// <summary>The one-shot static HMAC and PBKDF2 helpers that net48 lacks.</summary>
internal static class HashDataCompat
{
    extension(HMACSHA256)
    {
        public static byte[] HashData(byte[] key, byte[] source) => Hmac(new HMACSHA256(key), source);
    }

    internal static byte[] Hmac(HMAC hmac, byte[] source)
    {
        // Hmac takes ownership of the instance it is given: the using disposes it.
        using (hmac) return hmac.ComputeHash(source);
    }
}

internal static class HashDataCompatSha1
{
    extension(HMACSHA1)
    {
        public static byte[] HashData(byte[] key, byte[] source) => HashDataCompat.Hmac(new HMACSHA1(key), source);
    }

    extension(Rfc2898DeriveBytes)
    {
        public static byte[] Pbkdf2(byte[] password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
        {
            using var derive = new Rfc2898DeriveBytes(password, salt, iterations, hashAlgorithm);
            return derive.GetBytes(outputLength);
        }
    }
}
