namespace Brarafen.Core;

/// <summary>
/// The Skylight ID: a nine-digit code to share.
/// </summary>
/// <remarks>
/// The first digit is never zero; the other eight are random.
/// </remarks>
public static class SkylightID
{
    /// <summary>Makes a fresh ID.</summary>
    /// <returns>nine digits, the first nonzero</returns>
    public static string Generate()
    {
        // The upper bound is exclusive, so the first digit is 1–9 and the ID never starts with
        // zero.
        var id = System.Security.Cryptography.RandomNumberGenerator.GetInt32(1, 10).ToString();
        for (var i = 0; i < 8; i++)
        {
            id += System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, 10).ToString();
        }

        return id;
    }

    /// <summary>Groups three triples with spaces for the session line.</summary>
    /// <param name="id">nine digits</param>
    /// <returns>the same digits, ``123 456 789`` style, for a user to read back</returns>
    public static string Format(string id)
    {
        // Any length but nine comes back unchanged, so the slices never run past the end.
        return id.Length != 9
            ? id
            : $"{id[..3]} {id[3..6]} {id[6..]}";
    }
}
