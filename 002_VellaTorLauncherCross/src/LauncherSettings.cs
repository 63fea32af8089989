using VellaTor.Launcher.Cross.Services.FolderSharing;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// launcher-settings.json in the profile: relay, identity, configured folders and the local
/// preferences that survive restarts. The agents read it too (Folders, ExcludePatterns,
/// FolderRestingStates), so the property names are the file's keys. The constructor's positional
/// order is the order the window builds it in.
/// </summary>
public sealed record LauncherSettings(
    string ServerUrl,
    string Token,
    int PollSeconds,
    string ExcludePatterns,
    bool EnableClipboardSync,
    string? DeviceId,
    string? UserId,
    List<FolderEntry>? Folders,
    string? DeviceName,
    string? ServerAddress,
    string? LastServerIp,
    bool EmailSkipped,
    string? BrowseRoots,
    string? ReceivedFolder,
    bool BackupNudgeDismissed,
    string? AccountEmail,
    bool RemoteAccessEnabled,
    bool SignedOutDeliberately,
    bool ErrorReportingEnabled,
    List<ServerFolderBinding>? ServerBindings,
    List<ClipboardDeviceCacheEntry>? ClipboardDevices,
    string? ClipboardSelfDeviceId,
    long ClipboardSelfServerStampMs,
    List<FolderRestingStateCacheEntry>? FolderRestingStates,
    bool StartAtLoginEnabled,
    List<AccountFolderBinding>? SignedOutFolderBindings,
    List<RemoteDesktopPreferenceCacheEntry>? RemoteDesktopPreferences,
    bool ClipboardSelfDisablePending,
    ClipboardHistoryDeletePreference? ClipboardHistoryDeletePreference,
    List<StoppedFolderBinding>? StoppedFolderBindings,
    string? ClipboardPendingOffUserId,
    long ClipboardPendingOffStampMs,
    bool AllowSharedFolderBrowse)
{
    /// <summary>The single folder of settings written before several folders were kept (read for migration).</summary>
    public string? FolderId { get; init; }

    /// <summary>The local path of that single legacy folder.</summary>
    public string? FolderPath { get; init; }

    /// <summary>The security model the launcher runs under ("account-e2e" once the account encryption transition is approved).</summary>
    public string? LauncherSecurityModel { get; init; }

    /// <summary>Folders whose removal a verified save committed but has not yet seen proven done.</summary>
    public IReadOnlyList<PendingFolderRemoval> PendingFolderIdRemovals { get; init; } = [];

    /// <summary>
    /// Keeps every pending removal in force: a folder that is still pending removal is taken out of
    /// the folder list again, and the rows stay.
    /// </summary>
    public LauncherSettings TombstoneRemainingCommittedFolderRemovals() => this with
    {
        Folders = Folders?.Where(folder => !PendingFolderIdRemovals.Any(row =>
            string.Equals(row.FolderId, folder.FolderId, StringComparison.Ordinal))).ToList(),
    };

    /// <summary>Resume the backup queue's network connection after the machine wakes.</summary>
    public bool RestorePhysicalNetworkAfterWake { get; init; }
}

/// <summary>A folder removal a save committed: its account generation and the local root it had (its host locator).</summary>
public sealed record PendingFolderRemoval(string FolderId, long AccountGeneration, string? LocalPath);

/// <summary>A pending removal row as a save read it back.</summary>
public sealed record PersistedFolderRemovalObservation(string FolderId, long AccountGeneration, string? LocalPath)
{
    public static PersistedFolderRemovalObservation Of(PendingFolderRemoval row) => new(row.FolderId, row.AccountGeneration, row.LocalPath);
}

/// <summary>An account device as the clipboard panel last saw it, kept so the panel shows before the relay answers.</summary>
public sealed record ClipboardDeviceCacheEntry(string DeviceId, string? DeviceName, string? Platform, bool Enabled, long LastSeenUtcMs);

/// <summary>A folder's resting state ("not-synced-here", ...) remembered across restarts.</summary>
public sealed record FolderRestingStateCacheEntry(string FolderId, string State);

/// <summary>A folder of an account that signed out on this device, parked until that account returns.</summary>
public sealed record AccountFolderBinding(string OwnerUserId, string? AccountEmail, FolderEntry Folder)
{
    /// <summary>The account the folder is parked for (the stored owner id; not written to settings twice).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string UserId => OwnerUserId;
}

/// <summary>A folder the user stopped syncing here, remembered for its account and relay.</summary>
public sealed record StoppedFolderBinding(string UserId, string ServerUrl, FolderEntry Folder);

/// <summary>The remote desktop choices made for one peer device: port, service and viewer.</summary>
public sealed record RemoteDesktopPreferenceCacheEntry(string DeviceId, int Port, string Service, string Viewer)
{
    public int RemotePort => Port;

    public string ServiceProfile => Service;

    public string ViewerKind => Viewer;
}

/// <summary>"Don't ask again" for clipboard history deletion, valid for one account, relay and device.</summary>
public sealed record ClipboardHistoryDeletePreference(string? AccountId, string? Relay, string? DeviceId);
