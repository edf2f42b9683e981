using System.Security.Cryptography;
using System.Text;

namespace Brarafen.Core;

/// <summary>
/// Six-digit time-based codes for a host, using the algorithm in RFC 6238 with the HMAC-SHA1, six digits and 30-second
/// period that every authenticator app writes.
///
/// A code is sent after the password, separated by a unit separator character. A new secret is 20 bytes. One code
/// either side of the current one is accepted.
/// </summary>
public static class Totp
{
    public const int Digits = 6;
    public const int Period = 30;
    public const int SecretBytes = 20;

    /// <summary>The message for a wrong password or code.</summary>
    public const string BadCodeMessage = "The password or verification code is incorrect.";

    public static byte[] NewSecret() => RandomNumberGenerator.GetBytes(SecretBytes);

    /// <summary>
    /// The time step, rounded down also before the unix epoch, where dividing toward zero would round up.
    /// </summary>
    public static long Counter(long unixSeconds)
    {
        long c = Math.DivRem(unixSeconds, Period, out long r);
        // Worked example: -1 gives quotient 0 with remainder -1, so the counter is -1; 59 gives 1;
        // 60 gives 2.
        return c - (r < 0 ? 1 : 0);
    }

    /// <summary>Six digits, padded with leading zeros.</summary>
    public static string Code(byte[] secret, long counter)
    {
        byte[] message = new byte[8];
        // The counter is hashed as eight big-endian bytes.
        System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(message, counter);
        byte[] hash = HMACSHA1.HashData(secret, message);

        // The low four bits of the last byte pick an offset from 0 to 15, so hash[i + 3] stays
        // within the 20-byte SHA-1 result.
        int i = hash[^1] & 0x0F;
        uint binary =
            ((uint)(hash[i] & 0x7F) << 24) |
            ((uint)hash[i + 1] << 16) |
            ((uint)hash[i + 2] << 8) |
            hash[i + 3];
        // Leading zeros are kept, so 42 becomes "000042".
        return (binary % 1000000).ToString("D6");
    }

    public static string CodeAt(byte[] secret, long unixSeconds) => Code(secret, Counter(unixSeconds));

    /// <summary>
    /// Exactly six digits, with whitespace removed, because an authenticator app prints "123 456". Null otherwise.
    /// </summary>
    public static string? CleanCode(string entered)
    {
        // A null entry is treated as empty and ends up as null.
        string digits = new string((entered ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
        // IsAsciiDigit refuses digits from other scripts that char.IsDigit would accept.
        return digits.Length == Digits && digits.All(char.IsAsciiDigit) ? digits : null;
    }

    /// <summary>What the client really sends to the host.</summary>
    public static string EffectivePassword(string password, string? code) =>
        code == null ? password : password + "\u001F" + code;

    /// <summary>
    /// The counters accepted for a moment: the one for the time and the two either side of it.
    /// </summary>
    public static long[] AcceptedCounters(long unixSeconds)
    {
        long now = Counter(unixSeconds);
        // A window of three 30-second steps; at 59 seconds counters 0, 1 and 2 are accepted.
        return new[] { now - 1, now, now + 1 };
    }

    public static bool IsValid(byte[] secret, string? code, long unixSeconds)
    {
        // A null code is turned away by CleanCode.
        string? clean = CleanCode(code!);
        if (clean == null) return false;

        // Both sides are six ASCII bytes, so FixedTimeEquals always compares equal lengths.
        byte[] entered = Encoding.ASCII.GetBytes(clean);
        bool any = false;
        foreach (long counter in AcceptedCounters(unixSeconds))
        {
            // evaluate all three unconditionally rather than returning at the first match, so that the time taken does not
            // say which counter matched.
            any |= CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Code(secret, counter)), entered);
        }
        return any;
    }

    /// <summary>
    /// The address an authenticator app reads from the QR code. The account name is the host's name followed by its
    /// formatted ID in parentheses.
    /// </summary>
    public static string SetupUrl(string hostName, string hostID, byte[] secret)
    {
        string account = hostName + " (" + SkylightID.Format(hostID) + ")";
        // Base32.Encode writes no padding, so the secret needs no escaping here.
        return "otpauth://totp/Skylight:" + PercentEncode(account) +
               "?secret=" + Base32.Encode(secret) + "&issuer=Skylight&algorithm=SHA1&digits=6&period=30";
    }

    /// <summary>The account name in a setup address: UTF-8, everything outside letters and digits written as %XX.</summary>
    public static string PercentEncode(string text)
    {
        var sb = new StringBuilder();
        foreach (byte b in Encoding.UTF8.GetBytes(text))
        {
            // Each UTF-8 byte is handled separately; bytes of 128 or more are always escaped, so
            // "é" becomes "%C3%A9" and a space becomes "%20".
            char c = (char)b;
            bool plain = b < 128 && (char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' or '~');
            if (plain) sb.Append(c);
            else sb.Append('%').Append(b.ToString("X2"));
        }
        return sb.ToString();
    }
}

/// <summary>
/// Base 32 as an authenticator app expects it: A-Z then 2-7, no padding. Every app reads this, so the secret can be
/// typed as well as scanned.
/// </summary>
public static class Base32
{
    const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string Encode(byte[] data)
    {
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (byte b in data)
        {
            // Masking after each byte keeps fewer than five bits in the buffer, so the shift
            // cannot overflow an int.
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
            buffer &= (1 << bits) - 1;
        }
        // Leftover bits are padded with zeros on the right: 20 bytes (160 bits) give exactly 32
        // characters, while one byte gives two.
        if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }

    public static byte[]? Decode(string text)
    {
        var output = new List<byte>();
        int buffer = 0, bits = 0;
        // Spaces, hyphens and '=' are skipped, so grouped or padded text decodes; lowercase is
        // accepted through ToUpperInvariant.
        foreach (char c in text.Where(c => c != ' ' && c != '-' && c != '='))
        {
            int value = Alphabet.IndexOf(char.ToUpperInvariant(c));
            if (value < 0) return null; // a character outside the alphabet is a mistake, not something to skip over
            buffer = (buffer << 5) | value;
            bits += 5;
            // Fewer than eight bits left over at the end are dropped, so 32 characters give
            // exactly 20 bytes.
            if (bits >= 8)
            {
                output.Add((byte)(buffer >> (bits - 8)));
                bits -= 8;
                buffer &= (1 << bits) - 1;
            }
        }
        return output.ToArray();
    }

    /// <summary>Four letters at a time, as an authenticator app shows a secret for typing.</summary>
    public static string Grouped(string s) =>
        string.Join(" ", Enumerable.Range(0, (s.Length + 3) / 4)
            .Select(i => s.Substring(i * 4, Math.Min(4, s.Length - i * 4))));
}
