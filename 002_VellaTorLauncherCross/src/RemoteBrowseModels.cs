namespace VellaTor.Launcher.Cross;

/// <summary>One directory entry a server agent listed in a remote folder browse.</summary>
public sealed record RemoteBrowseEntry(string Name, string Path, bool IsDirectory);

/// <summary>Answer of a remote browse: the entries, or why there are none.</summary>
public sealed record RemoteBrowseResult(bool Ok, string? Error, IReadOnlyList<RemoteBrowseEntry> Entries)
{
    public static RemoteBrowseResult Fail(string error) => new(false, error, []);
}

/// <summary>Where an agent command (add-folder on a server device) ended: completed, failed or still pending.</summary>
public sealed record AgentCommandResult(bool Ok, string Status, string? ErrorCode, string? Error);
