namespace VellaTor.Launcher.Cross;

/// <summary>
/// One folder this device syncs, as kept in launcher-settings.json: where it lives, which
/// relay folder it binds to, and the local flags that survive restarts.
/// </summary>
public sealed record FolderEntry(
    string LocalPath,
    string FolderId,
    string DisplayName,
    string StateLabel = "",
    bool HasConflict = false,
    bool Received = false,
    bool Paused = false,
    bool RootMissingParked = false)
{
    /// <summary>Added because a folder of this account turned up on the relay, not by the user.</summary>
    public bool AutoDiscovered { get; init; }

    /// <summary>The local root was seen to exist when the folder was added.</summary>
    public bool RootEstablished { get; init; }

    /// <summary>The account's starter folder, created at first sign-in.</summary>
    public bool StarterFolder { get; init; }

    /// <summary>Why this device lost access to the folder, if it did.</summary>
    public FolderAccessRemovalReason AccessRemovalReason { get; init; }

    /// <summary>The relay folder this entry binds to.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string ServerFolderId => FolderId;

    /// <summary>The stored state label read as a folder state; an unknown label is Unrecognized.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public FolderSyncState Status => Enum.TryParse<FolderSyncState>(StateLabel, true, out var state) ? state : FolderSyncState.Unrecognized;

    /// <summary>The account the folder is bound to on this device, when recorded.</summary>
    public string? OwnerUserId { get; init; }

    /// <summary>The transfer state a transfer claimed for the folder, if any (see ProtectedTransferringState).</summary>
    public string? ClaimedTransferringState { get; init; }

    /// <summary>An entry built from a folder summary: the summary is its state label, a removal its access reason.
    /// Internal, so that the settings file reads back through the primary constructor.</summary>
    internal FolderEntry(
        string LocalPath,
        string FolderId,
        string DisplayName,
        string Summary,
        bool SyncRequested,
        bool ClientAuthoritative,
        bool LastSyncSucceeded,
        bool HadLocalChanges,
        bool HasAdvisories,
        FolderAccessRemovalReason ProtectedRemoval,
        bool DeviceLimitReached)
        : this(LocalPath, FolderId, DisplayName, Summary, HasConflict: HadLocalChanges && !LastSyncSucceeded, Paused: !SyncRequested && !ClientAuthoritative)
    {
        AccessRemovalReason = ProtectedRemoval;
    }

    /// <summary>Same relay folder at the same local path (paths compared case-insensitively).</summary>
    public bool MatchesFolderAndPath(string? folderId, string? localPath)
        => string.Equals(FolderId, folderId, StringComparison.Ordinal)
           && string.Equals(LocalPath, localPath, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Why a folder is no longer reachable from this account.</summary>
public enum FolderAccessRemovalReason
{
    None,
    LeftByCurrentUser,
}
