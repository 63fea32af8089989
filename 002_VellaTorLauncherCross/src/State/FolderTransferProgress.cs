namespace VellaTor.Launcher.Cross.State;

/// <summary>Which way a folder's agent is moving file content.</summary>
public enum FolderTransferDirection
{
    None = 0,
    Receiving,
    Sending,
}

/// <summary>
/// A folder agent's live transfer: bytes and files done against what was planned, and the direction.
/// Done may exceed the plan when files grow while they are sent.
/// </summary>
public sealed record FolderTransferProgress(
    long BytesDone,
    long BytesPlanned,
    int FilesDone,
    int FilesPlanned,
    FolderTransferDirection Direction)
{
    /// <summary>The agent reported no progress for longer than its stall window.</summary>
    public bool IsStalled { get; init; }

    /// <summary>A transfer is under way: a direction and planned work not yet done.</summary>
    public bool IsActive => Direction != FolderTransferDirection.None
        && (BytesDone < BytesPlanned || FilesDone < FilesPlanned);

    /// <summary>Bytes done as a whole percentage of the plan, 0-100 (0 with nothing planned).</summary>
    public int Percent => BytesPlanned <= 0 ? 0 : (int)Math.Clamp(BytesDone * 100 / BytesPlanned, 0, 100);
}
