namespace Brarafen.Core;

/// <summary>How the client wants the stream shaped.</summary>
public enum StreamQuality : byte
{
    /// <summary>
    /// Implicit values: Best 0, Balanced 1, LowBandwidth 2; reordering changes the byte each one
    /// is.
    /// </summary>
    Best,
    Balanced,
    LowBandwidth,
}

/// <summary>Where a file transfer is.</summary>
public enum TransferPhase
{
    Preparing,
    /// <summary>Bytes are moving.</summary>
    Running,
    /// <summary>The transfer finished.</summary>
    Done,
    /// <summary>The transfer failed.</summary>
    Failed,
}
