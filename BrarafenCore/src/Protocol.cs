using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Brarafen.Core;

/// <summary>
/// Skylight's wire protocol constants.
/// </summary>
public static class Skylight
{
    public const ushort ProtocolVersion = 1;
    public const ushort DefaultPort = 47800;
    public const string BonjourType = "_skylight._tcp";
    /// <summary>
    /// Kept under the 65507-byte IPv4 UDP payload limit with room for a datagram header. A
    /// 150000-byte frame splits into 60000, 60000 and 30000.
    /// </summary>
    public const int ChunkSize = 60000;               // <= ~65507 (IPv4 UDP datagram payload)
    public const string ProductName = "Skylight";
}

/// <summary>
/// One step of the cleanup that runs when a session ends.
/// </summary>
public enum CleanupStep
{
    /// <summary>
    /// Values are implicit from declaration order (EndRemoteSession 0 through DeleteInstallFolder
    /// 7), so inserting or reordering members renumbers those after it.
    /// </summary>
    EndRemoteSession,
    RemoveFromTailnet,
    DeleteSessionFolder,
    ClearClipboard,
    ClearMemory,
    DeleteAppData,
    RemoveRunAtLogin,
    DeleteInstallFolder,
}

/// <summary>How a cleanup step turned out.</summary>
public enum StepOutcome
{
    Done,
    Skipped,
    Failed,
}

/// <summary>Message kinds carried in every control frame.</summary>
public enum MsgType : byte
{
    // handshake / auth
    ClientHello = 0x01,
    HostHello = 0x02,
    ClientAuth = 0x03,
    AuthResult = 0x04,

    SessionInfo = 0x10,
    PrivacyRequest = 0x11,
    PrivacyState = 0x12,

    // video / feedback
    VideoFrame = 0x20,
    VideoAck = 0x21,
    RequestKeyframe = 0x22,
    StreamSettings = 0x23,
    MediaRequest = 0x24,
    MediaOffer = 0x25,
    MediaReady = 0x26,
    AudioPacket = 0x30,

    // input / cursor
    Input = 0x40,
    CursorShape = 0x50,
    CursorPosition = 0x51,

    // clipboard
    Clipboard = 0x60,

    // files / folders
    ListDirectory = 0x84,
    DirectoryListing = 0x85,
    FileRequest = 0x86,
    FileCancel = 0x87,
    /// <summary>
    /// Values are explicit, so listing order doesn't matter; file kinds occupy 0x80–0x87.
    /// </summary>
    FileBegin = 0x80,
    FileChunk = 0x81,
    FileEnd = 0x82,
    FileResult = 0x83,

    Ping = 0x70,
    Pong = 0x71,

    Bye = 0x90,
    Notice = 0x91,
    License = 0x92,
    DiagnosticsRequest = 0x93,
    Diagnostics = 0x94,

    TrustDevice = 0xA0,
    TrustResult = 0xA1,
}

/// <summary>Kinds of media datagram.</summary>
public enum MediaKind : byte
{
    /// <summary>
    /// These values overlap MsgType's (Hello and ClientHello are both 0x01), so a byte means
    /// nothing without knowing whether it is a media or a control kind.
    /// </summary>
    Hello = 0x01,
    HelloAck = 0x02,
    /// <summary>One chunk of an encoded frame.</summary>
    Video = 0x03,
    /// <summary>Parity over a group of video chunks.</summary>
    Parity = 0x04,
    Feedback = 0x05,
    /// <summary>One audio packet.</summary>
    Audio = 0x06,
    Keepalive = 0x07,
}

/// <summary>
/// Result of a client's authentication attempt.
/// </summary>
public enum AuthCode : byte
{
    /// <summary>
    /// Ok is 0, which is also default(AuthCode).
    /// </summary>
    Ok = 0,
    BadPassword = 1,
    Declined = 2,
    Busy = 3,
    LockedOut = 4,
    VersionMismatch = 5,
    SharingOff = 6,
}

/// <summary>
/// User-facing license messages.
/// </summary>
public static class LicenseMessages
{
    public const string NeedsSubscription = "Remote access needs a Skylight purchase on this Mac or the viewing device, or an active trial. Open Settings › License to unlock it, or connect on the same network for free.";
}
