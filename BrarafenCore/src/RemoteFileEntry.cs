namespace Brarafen.Core;

/// <summary>One directory entry served by the file browser.</summary>
public sealed record RemoteFileEntry(string Name, bool IsDirectory, bool IsPackage, ulong Size, DateTime Modified);
