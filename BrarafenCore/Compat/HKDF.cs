/*
 * Derives key material in two HMAC-SHA256 steps: extract condenses the input key material and the
 * salt into a pseudorandom key, then expand chains blocks from that key until outputLength bytes
 * are filled.
 */
namespace System.Security.Cryptography;

/// <summary>HKDF (RFC 5869) with HMAC-SHA256, which net48 lacks.</summary>
internal static class HKDF
{
    public static byte[] DeriveKey(HashAlgorithmName hashAlgorithmName, byte[] ikm, int outputLength, byte[] salt, byte[] info)
    {
        if (hashAlgorithmName != HashAlgorithmName.SHA256) throw new NotSupportedException("HKDF here supports SHA-256 only.");
        byte[] prk;
        // An empty salt becomes 32 zero bytes, the hash length.
        using (var extract = new HMACSHA256(salt.Length == 0 ? new byte[32] : salt)) prk = extract.ComputeHash(ikm);
        var output = new byte[outputLength];
        var block = Array.Empty<byte>();
        using var expand = new HMACSHA256(prk);
        for (int offset = 0, counter = 1; offset < outputLength; counter++)
        {
            var input = new byte[block.Length + info.Length + 1];
            Buffer.BlockCopy(block, 0, input, 0, block.Length);
            Buffer.BlockCopy(info, 0, input, block.Length, info.Length);
            input[^1] = (byte)counter;
            block = expand.ComputeHash(input);
            // The last block is cut short: 40 bytes takes 32 bytes from block 1, then 8 bytes from
            // block 2.
            int take = Math.Min(block.Length, outputLength - offset);
            Buffer.BlockCopy(block, 0, output, offset, take);
            offset += take;
        }
        return output;
    }
}
