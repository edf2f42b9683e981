namespace System.Security.Cryptography;

/// <summary>
/// net48 has no native ChaCha20-Poly1305. IsSupported is false, so Aead never constructs this and
/// takes its BouncyCastle path instead.
/// </summary>
internal sealed class ChaCha20Poly1305 : IDisposable
{
    public static bool IsSupported => false;

    public ChaCha20Poly1305(byte[] key) => throw new PlatformNotSupportedException();

    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag,
        ReadOnlySpan<byte> associatedData = default) => throw new PlatformNotSupportedException();

    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext,
        ReadOnlySpan<byte> associatedData = default) => throw new PlatformNotSupportedException();

    public void Dispose() { }
}
