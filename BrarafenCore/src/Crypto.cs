/*
 * Provides the cryptography for a paired connection. An X25519 exchange yields a shared secret.
 * SessionKeys.Derive mixes that secret with a PBKDF2 password key and the transcript through HKDF
 * into two confirmation keys and two direction keys. Each direction key drives a RecordCipher,
 * whose counter nonces feed ChaCha20-Poly1305 through Aead. Aead uses the platform implementation
 * when it is supported and Bouncy Castle otherwise, and both lay out ciphertext followed by a
 * 16-byte tag. Ed25519Key signs and verifies identities, and failures surface as CryptoException,
 * false or null.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Brarafen.Core;

/// <summary>Fatal, user-safe connection errors. <c>Message</c> is safe to show.</summary>
public sealed class CryptoException(string message) : Exception(message)
{
    public static string BadSignature => "The remote computer's identity could not be verified.";
    public static string BadConfirmation => "The connection could not be verified.";
}

public static class Rand
{
    public static byte[] Bytes(int n) => RandomNumberGenerator.GetBytes(n);

    /// <summary>A random UInt32 that is never 0.</summary>
    public static uint U32NonZero()
    {
        uint value;
        // Zero is drawn again, so the result is in 1..uint.MaxValue.
        do { value = BitConverter.ToUInt32(Bytes(4)); } while (value == 0);
        return value;
    }
}

/// <summary>An X25519 key exchange key.</summary>
public sealed class X25519Key
{
    private readonly X25519PrivateKeyParameters _priv;
    public byte[] PublicKey { get; }

    public X25519Key()
    {
        // Each instance gets a new random private key, and no constructor loads an existing one.
        _priv = new X25519PrivateKeyParameters(new SecureRandom());
        PublicKey = _priv.GeneratePublicKey().GetEncoded();
    }

    /// <summary>32-byte shared point. A peer key that yields an all-zero result is rejected.</summary>
    public byte[] SharedSecret(byte[] peerPublic)
    {
        // The length is checked before Bouncy Castle reads 32 bytes at offset 0, so a wrong-size
        // key fails as a CryptoException.
        if (peerPublic.Length != 32) throw new CryptoException("Bad key.");
        var agreement = new X25519Agreement();
        agreement.Init(_priv);
        var secret = new byte[agreement.AgreementSize];
        agreement.CalculateAgreement(new X25519PublicKeyParameters(peerPublic, 0), secret, 0);
        // An all-zero output comes from a low-order peer point and would give a predictable
        // secret, so it never reaches key derivation.
        if (secret.All(b => b == 0)) throw new CryptoException("Bad key.");
        return secret;
    }
}

/// <summary>An Ed25519 signing key.</summary>
public sealed class Ed25519Key
{
    private readonly Ed25519PrivateKeyParameters _priv;
    /// <summary>
    /// Passing these seed bytes back to the constructor recreates the same key pair.
    /// </summary>
    public byte[] Seed => _priv.GetEncoded();
    public byte[] PublicKey { get; }

    public Ed25519Key(byte[]? seed = null)
    {
        // A supplied seed is read from offset 0; with no seed a random key is generated.
        _priv = seed != null
            ? new Ed25519PrivateKeyParameters(seed, 0)
            : new Ed25519PrivateKeyParameters(new SecureRandom());
        PublicKey = _priv.GeneratePublicKey().GetEncoded();
    }

    public byte[] Sign(byte[] message)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, _priv);
        signer.BlockUpdate(message, 0, message.Length);
        return signer.GenerateSignature();
    }

    public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
    {
        // Wrong sizes return false early, and the catch turns a malformed key into false, so
        // callers only ever see a bool.
        if (publicKey.Length != 32 || signature.Length != 64) return false;
        try
        {
            var signer = new Ed25519Signer();
            signer.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            signer.BlockUpdate(message, 0, message.Length);
            return signer.VerifySignature(signature);
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>ChaCha20-Poly1305 with a 32-byte key and a 12-byte nonce.</summary>
public sealed class Aead : IDisposable
{
    private readonly ChaCha20Poly1305? _native;
    private readonly byte[] _key;

    public Aead(byte[] key)
    {
        if (key.Length != 32) throw new ArgumentException("ChaCha20-Poly1305 needs a 32-byte key.");
        _key = key;
        // The key is kept in _key either way, because the fallback path in Seal and Open builds a
        // new engine from it on each call.
        if (ChaCha20Poly1305.IsSupported) _native = new ChaCha20Poly1305(key);
    }

    public byte[] Seal(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plain, ReadOnlySpan<byte> aad = default)
    {
        // The output is always 16 bytes longer than the input, so an empty plaintext seals to just
        // the tag.
        var output = new byte[plain.Length + 16];
        if (_native != null)
        {
            // tag-last.
            _native.Encrypt(nonce, plain, output.AsSpan(0, plain.Length), output.AsSpan(plain.Length), aad);
            return output;
        }
        // Bouncy Castle with a 128-bit MAC writes ciphertext and then the tag into one buffer, the
        // same layout as the native path, so either path can open the other's output.
        var engine = new Org.BouncyCastle.Crypto.Modes.ChaCha20Poly1305();
        engine.Init(true, new AeadParameters(new KeyParameter(_key), 128,
            nonce.ToArray(), aad.IsEmpty ? null : aad.ToArray()));
        var p = plain.ToArray();
        var n = engine.ProcessBytes(p, 0, p.Length, output, 0);
        engine.DoFinal(output, n);
        return output;
    }

    /// <summary>null on authentication failure.</summary>
    public byte[]? Open(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> sealedData, ReadOnlySpan<byte> aad = default)
    {
        // Input shorter than a tag cannot be authentic.
        if (sealedData.Length < 16) return null;
        var result = new byte[sealedData.Length - 16];
        if (_native != null)
        {
            try
            {
                // The last 16 bytes are the tag and the rest is ciphertext.
                _native.Decrypt(nonce, sealedData[..^16], sealedData[^16..], result, aad);
                return result;
            }
            catch (CryptographicException) { return null; }
        }
        try
        {
            var engine = new Org.BouncyCastle.Crypto.Modes.ChaCha20Poly1305();
            engine.Init(false, new AeadParameters(new KeyParameter(_key), 128,
                nonce.ToArray(), aad.IsEmpty ? null : aad.ToArray()));
            // The fallback is fed the whole input, tag included; DoFinal checks the tag and throws
            // on a mismatch, and the catch turns that into null.
            var c = sealedData.ToArray();
            var n = engine.ProcessBytes(c, 0, c.Length, result, 0);
            engine.DoFinal(result, n);
            return result;
        }
        catch { return null; }
    }

    public void Dispose() => _native?.Dispose();
}

/// <summary>Keys derived from the X25519 secret, the pairing password, and the transcript.</summary>
public sealed class SessionKeys
{
    /// <summary>
    /// These are empty until Derive fills them.
    /// </summary>
    public byte[] ClientConfirm = [];
    public byte[] HostConfirm = [];
    public byte[] ClientToHost = [];
    public byte[] HostToClient = [];
    public byte[] Transcript = [];

    public static SessionKeys Derive(byte[] shared, string password, byte[] salt, byte[] transcript)
    {
        var passwordKey = PasswordKey(password, salt);
        // "skylight-v1" + password key is the HKDF info; the transcript is the HKDF salt.
        var hkdfSalt = Encoding.UTF8.GetBytes("skylight-v1").Concat(passwordKey).ToArray();
        // 128 bytes: clientConfirm ‖ hostConfirm ‖ c2h ‖ h2c.
        var material = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 128, transcript, hkdfSalt);
        // The transcript is kept so that ClientMAC and HostMAC can bind it again.
        return new SessionKeys
        {
            ClientConfirm = material[..32],
            HostConfirm = material[32..64],
            ClientToHost = material[64..96],
            HostToClient = material[96..128],
            Transcript = transcript,
        };
    }

    /// <summary>
    /// Both sides get the same 32 bytes only if the shared secret, password, salt and transcript
    /// all match; the separate key and label keep this value different from HostMAC.
    /// </summary>
    public byte[] ClientMAC() =>
        HMACSHA256.HashData(ClientConfirm, Encoding.UTF8.GetBytes("client-confirm").Concat(Transcript).ToArray());

    public byte[] HostMAC() =>
        HMACSHA256.HashData(HostConfirm, Encoding.UTF8.GetBytes("host-confirm").Concat(Transcript).ToArray());

    /// <summary>PBKDF2-HMAC-SHA256, 60000 iterations.</summary>
    public static byte[] PasswordKey(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password.Normalize(NormalizationForm.FormC)),
            salt, 60000, HashAlgorithmName.SHA256, 32);
}

/// <summary>Per-direction record encryption. Nonce = 4 zero bytes ‖ UInt64 counter (big endian).</summary>
public sealed class RecordCipher : IDisposable
{
    private readonly Aead _aead;
    /// <summary>
    /// The counter starts at 0 and advances once per Seal or Open, so both ends must handle records
    /// in the same order.
    /// </summary>
    private ulong _counter;

    public RecordCipher(byte[] key) => _aead = new Aead(key);

    private byte[] NextNonce()
    {
        var nonce = new byte[12];
        // Bytes 0–3 stay zero. For example, counter 1 gives eleven zero bytes followed by 01.
        BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), _counter);
        _counter++;
        return nonce;
    }

    public byte[] Seal(ReadOnlySpan<byte> plain) => _aead.Seal(NextNonce(), plain);

    public byte[] Open(ReadOnlySpan<byte> sealedData)
    {
        if (sealedData.Length < 16) throw new CryptoException("Received data that failed decryption.");
        // NextNonce runs before decryption, so a failed record still uses up its counter value;
        // short input throws earlier and does not.
        return _aead.Open(NextNonce(), sealedData) ?? throw new CryptoException("Received data that failed decryption.");
    }

    public void Dispose() => _aead.Dispose();
}
