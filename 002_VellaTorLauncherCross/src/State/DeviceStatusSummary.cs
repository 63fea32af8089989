using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.State;

/// <summary>
/// This device's coherence as the devices page shows it: one kind for the status line and the
/// number of folders that gave it. Identity and server facts beat the folder states.
/// </summary>
public sealed record DeviceStatusSummary(DeviceCoherenceKind Kind, int FolderCount)
{
    /// <summary>The secure key store could not be opened; the status line says so after the kind.</summary>
    public bool KeyStoreUnavailable { get; init; }

    public static DeviceStatusSummary FromFolderStates(
        IReadOnlyCollection<FolderSyncState> states,
        bool identityBlocked,
        bool serverUnreachable)
    {
        if (identityBlocked)
            return new DeviceStatusSummary(DeviceCoherenceKind.Blocked, 0);
        if (serverUnreachable)
            return new DeviceStatusSummary(DeviceCoherenceKind.Unreachable, 0);
        if (states.Count == 0)
            return new DeviceStatusSummary(DeviceCoherenceKind.Connected, 0);
        var attention = states.Count(IsAttention);
        if (attention > 0)
            return new DeviceStatusSummary(DeviceCoherenceKind.Attention, attention);
        var syncing = states.Count(IsProgress);
        if (syncing > 0)
            return new DeviceStatusSummary(DeviceCoherenceKind.Syncing, syncing);
        // Only folders whose state says nothing about this device: the status is not known yet.
        if (states.All(s => s is FolderSyncState.Unrecognized or FolderSyncState.AgentNotRunning))
            return new DeviceStatusSummary(DeviceCoherenceKind.Unknown, states.Count);
        return new DeviceStatusSummary(DeviceCoherenceKind.UpToDate, states.Count(IsSettled));
    }

    public DeviceStatusSummary WithKeyStoreUnavailable(bool unavailable) => this with { KeyStoreUnavailable = unavailable };

    /// <summary>Headline, then " · " and the detail where there is one (the view splits on it).</summary>
    public string ToStatusText()
    {
        var text = Kind switch
        {
            DeviceCoherenceKind.Blocked => Loc.T("Devices_Coherence_IdentityBlocked"),
            DeviceCoherenceKind.Unreachable => Loc.T("Devices_Status_Offline") + " · " + Loc.T("Devices_Coherence_ServerUnreachable"),
            DeviceCoherenceKind.Unknown => Loc.T("Devices_Status_Unknown") + " · " + Loc.T("Devices_Status_UnknownDetail"),
            DeviceCoherenceKind.Attention => Loc.T("Devices_Status_Online") + " · " + Loc.TF("Home_Attention_FoldersNeedAttention", FolderCount),
            DeviceCoherenceKind.Syncing => Loc.T("Dash_State_Syncing"),
            DeviceCoherenceKind.UpToDate => Loc.T("Dash_State_UpToDate"),
            _ => Loc.T("Devices_Status_Connected"),
        };
        return KeyStoreUnavailable ? text + " · " + Loc.T("Security_KeyStoreUnavailable_Title") : text;
    }

    private static bool IsAttention(FolderSyncState state) => state is FolderSyncState.Error
        or FolderSyncState.DiskError or FolderSyncState.StorageFull or FolderSyncState.Missing
        or FolderSyncState.NoPermission or FolderSyncState.PermissionRequired or FolderSyncState.PortConflict
        or FolderSyncState.InitialSyncStalled or FolderSyncState.FolderKeyUnavailable
        or FolderSyncState.FolderKeyNeverOffered or FolderSyncState.Revoked;

    private static bool IsProgress(FolderSyncState state) => state is FolderSyncState.Syncing
        or FolderSyncState.Scanning or FolderSyncState.Checking or FolderSyncState.Connected
        or FolderSyncState.Pending or FolderSyncState.Retrying or FolderSyncState.RequestingKey
        or FolderSyncState.UpdatingKey or FolderSyncState.VersionTransition;

    private static bool IsSettled(FolderSyncState state) => state is FolderSyncState.InSync
        or FolderSyncState.InitiallySynced or FolderSyncState.Idle or FolderSyncState.NoDevices;
}
