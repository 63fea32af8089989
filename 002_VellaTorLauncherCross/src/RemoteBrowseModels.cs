namespace VellaTor.Launcher.Cross;

/// <summary>One directory entry a server agent listed in a remote folder browse.</summary>
public sealed record RemoteBrowseEntry(string Name, string Path, bool IsDirectory);

/// <summary>Answer of a remote browse: the entries, or why there are none.</summary>
public sealed record RemoteBrowseResult(bool Ok, string? Error, IReadOnlyList<RemoteBrowseEntry> Entries)
{
    public static RemoteBrowseResult Fail(string error) => new(false, error, []);
}

/// <summary>Where an agent command (add-folder on a server device) ended: completed, failed or still pending.</summary>
public sealed record AgentCommandResult(bool Ok, string Status, string? ErrorCode, string? Error)
{
    /// <summary>A folder's agent took the placement.</summary>
    public static readonly AgentCommandResult Accepted = new(true, "accepted", null, null);

    /// <summary>Not known yet whether the agent took it (still stopping, or the proof unreadable).</summary>
    public static readonly AgentCommandResult Uncertain = new(false, "uncertain", null, null);

    /// <summary>The placement is not the folder's current one, or its root names another folder.</summary>
    public static readonly AgentCommandResult Rejected = new(false, "rejected", null, null);
}
