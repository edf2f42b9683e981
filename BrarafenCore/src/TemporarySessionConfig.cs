using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brarafen.Core;

/// <summary>
/// Names and settings for a one-off session's temporary Tailscale device, as passed to the helper.
/// Only names made of the prefix followed by 16 lowercase hexadecimal characters are accepted.
/// </summary>
public static class TemporarySessionConfig
{
    public const string Prefix = "skylight-temp-";

    /// <summary>A new session name built from the first eight random bytes.</summary>
    public static string NewName(byte[] random) => Prefix + Convert.ToHexString(random.AsSpan(0, 8)).ToLowerInvariant();

    /// <summary>
    /// True only for the prefix followed by exactly 16 lowercase hexadecimal characters.
    /// </summary>
    public static bool IsSessionName(string name) =>
        name != null && name.Length == Prefix.Length + 16 && name.StartsWith(Prefix, StringComparison.Ordinal) &&
        name[Prefix.Length..].All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// The JSON settings for the helper. The name and the last part of the state folder must both be session names,
    /// and the token must be 64 hexadecimal characters.
    /// </summary>
    public static string Build(string stateDir, string name, string token)
    {
        if (!IsSessionName(name))
            throw new ArgumentException("Not a temporary session name.", nameof(name));
        // Upper- and lowercase hex digits are both accepted here, unlike in the session name.
        if (token.Length != 64 || !token.All(Uri.IsHexDigit))
            throw new ArgumentException("The token must be 64 hex characters.", nameof(token));
        string trimmed = stateDir.TrimEnd('/', '\\');
        // The last segment after trailing separators are removed; "C:\x\skylight-temp-…\" gives
        // "skylight-temp-…". With no separator, LastIndexOfAny returns -1, so the whole string is
        // taken.
        string folder = trimmed[(trimmed.LastIndexOfAny(new[] { '/', '\\' }) + 1)..];
        if (!IsSessionName(folder))
            throw new ArgumentException("The state folder must be a skylight-temp folder.", nameof(stateDir));

        // The anonymous type's member names become the JSON keys exactly as written, so renaming
        // one changes what the helper reads.
        return JsonSerializer.Serialize(new
        {
            stateDir,
            hostID = "",
            localPort = 0,
            token,
            provider = "tailscale",
            controlURL = "",
            hostname = name,
            ephemeral = true,
        });
    }
}
