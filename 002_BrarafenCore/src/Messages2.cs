namespace Brarafen.Core;

/// <summary>
/// User-facing text for each authentication result, kept in one place
/// so the wording stays the same everywhere.
/// </summary>
public static class AuthCodes
{
    /// <summary>
    /// Any code without its own case, including a value cast from an unexpected byte, gets the
    /// generic refusal text.
    /// </summary>
    public static string Message(this AuthCode c) => c switch
    {
        AuthCode.Ok => "Connected.",
        AuthCode.BadPassword => "The password is incorrect.",
        AuthCode.Declined => "The person at the remote computer declined the connection.",
        AuthCode.Busy => "The remote computer is busy with another connection.",
        AuthCode.LockedOut => "Too many wrong passwords. Try again in a few minutes.",
        AuthCode.VersionMismatch => "The remote computer is running an incompatible version of Skylight.",
        AuthCode.SharingOff => "Remote access is turned off on that computer.",
        _ => "The remote computer refused the connection.",
    };
}

public sealed record DisplayInfo(
    uint Id,
    string Name,
    int WidthPoints,
    int HeightPoints,
    double Scale);
