using VellaTor.Core.Localization;
using VellaTor.Core.Sync;

namespace VellaTor.Launcher.Cross;

/// <summary>A folder's verdict in an explicit sync check across the account's devices.</summary>
internal enum SyncCheckStatus
{
    /// <summary>Every answering device holds this device's content.</summary>
    Fresh,
    /// <summary>Fresh here, but some device holds other content or lacks the folder root.</summary>
    FreshDivergent,
    /// <summary>The devices disagree and this device is not known to be current.</summary>
    Discordant,
    /// <summary>A device waits for files another device must provide.</summary>
    Waiting,
    /// <summary>A device is still syncing or comparing.</summary>
    PeerBusy,
    /// <summary>The folder root is missing on this device.</summary>
    RootMissing,
    /// <summary>The check started a convergence refresh that is still running.</summary>
    ConvergenceRefreshInProgress,
    /// <summary>No device could be asked.</summary>
    Unavailable,
}

/// <summary>One device's answer for one folder.</summary>
internal enum SyncCheckCellState
{
    Fresh,
    Waiting,
    Busy,
    /// <summary>Busy only with the digest comparison itself.</summary>
    ComparisonBusy,
    /// <summary>The device's digest is in a format this device cannot compare yet.</summary>
    FormatUnverified,
    Divergent,
    RootMissing,
    Offline,
}

internal sealed record SyncCheckCell(
    string DeviceId,
    string DeviceName,
    bool IsThisDevice,
    SyncCheckCellState State,
    string? Digest);

internal sealed record SyncCheckFolderResult(
    string FolderId,
    string DisplayName,
    SyncCheckStatus Status,
    IReadOnlyList<SyncCheckCell> Cells);

/// <summary>A finished check: its folders, and whether every subscribed device answered.</summary>
internal sealed record SyncCheckOutcome(IReadOnlyList<SyncCheckFolderResult> Folders, bool Complete);

/// <summary>What the check knows about one folder before it asks the other devices (from the UI's last-known state).</summary>
internal sealed record SyncCheckFolderInput(
    string FolderId,
    string DisplayName,
    string LocalPath,
    string? LastDigest,
    long LastDigestFiles,
    long LastDigestBytes,
    string Phase,
    bool SubscriptionEnabled,
    bool Busy,
    bool WaitingForDonor,
    int WaitingForDonorFiles,
    int DonorWaitHours);

/// <summary>The rules the check applies to reports and answers.</summary>
internal static class SyncCheckEvaluator
{
    /// <summary>The phase word a report stands for in the check ("synced", "syncing", "only-on-this-device", ...).</summary>
    public static string ReportPhase(SyncPhase? phase, SyncCause? cause)
    {
        if (cause == SyncCause.NoSubscriber) return "only-on-this-device";
        if (cause == SyncCause.RootMissing) return "root-missing";
        return phase switch
        {
            null => "unknown",
            SyncPhase.Synced or SyncPhase.SyncCurrent or SyncPhase.Live
                => cause is null or SyncCause.None or SyncCause.Ok ? "synced" : "held",
            SyncPhase.Uninitialized or SyncPhase.Idle => "idle",
            SyncPhase.Scanning or SyncPhase.Analyzed or SyncPhase.ComparingDigest or SyncPhase.Verifying => "checking",
            SyncPhase.Conflict => "conflict",
            SyncPhase.Blocked or SyncPhase.BlockedGeneric or SyncPhase.Error => "blocked",
            _ => "syncing",
        };
    }

    /// <summary>Busy only because other devices' digests could not be compared yet.</summary>
    public static bool IsPureComparisonFormatUnverified(SyncCheckFolderResult folder)
    {
        var pending = folder.Cells.Where(c => c.State != SyncCheckCellState.Fresh).ToArray();
        return pending.Length > 0 && pending.All(c => c.State == SyncCheckCellState.FormatUnverified);
    }
}

/// <summary>How a check result shows on a folder row.</summary>
internal static class SyncCheckPresentation
{
    internal sealed record FolderRowPresentation(FolderSyncState State, string StatusText, string Detail);

    /// <summary>
    /// An "in sync" pass is refused while the check could not hear every subscribed device, or
    /// while any other device of a fresh folder has not confirmed this device's content.
    /// </summary>
    public static bool ShouldRefusePass(SyncCheckOutcome outcome, SyncCheckFolderResult folder) =>
        folder.Status == SyncCheckStatus.Fresh
        && (!outcome.Complete
            || folder.Cells.Any(c => !c.IsThisDevice && c.State is not SyncCheckCellState.Fresh));

    public static bool HasNoSubscribedDevices(SyncCheckFolderResult folder) => folder.Cells.All(c => c.IsThisDevice);

    /// <summary>Every busy device is busy only with the comparison itself.</summary>
    public static bool HasOnlyComparisonBusy(SyncCheckFolderResult folder)
    {
        var busy = folder.Cells.Where(c => c.State is SyncCheckCellState.Busy or SyncCheckCellState.ComparisonBusy).ToArray();
        return busy.Length > 0 && busy.All(c => c.State == SyncCheckCellState.ComparisonBusy);
    }

    public static FolderRowPresentation FolderRow(SyncCheckOutcome outcome, SyncCheckFolderResult folder) =>
        FolderRow(folder, ShouldRefusePass(outcome, folder));

    public static FolderRowPresentation FolderRow(SyncCheckFolderResult folder, bool refusePass)
    {
        string Names(params SyncCheckCellState[] states) => string.Join(", ", folder.Cells
            .Where(c => states.Contains(c.State))
            .Select(c => string.IsNullOrWhiteSpace(c.DeviceName) ? c.DeviceId : c.DeviceName));
        if (refusePass)
            return Row(FolderSyncState.Pending, Loc.T("SyncCheck_Row_WaitingPeer",
                Names(SyncCheckCellState.Waiting, SyncCheckCellState.Busy, SyncCheckCellState.ComparisonBusy,
                    SyncCheckCellState.FormatUnverified, SyncCheckCellState.Divergent, SyncCheckCellState.Offline,
                    SyncCheckCellState.RootMissing)));
        return folder.Status switch
        {
            SyncCheckStatus.Fresh when HasNoSubscribedDevices(folder) => Row(FolderSyncState.NoDevices, Loc.T("SyncCheck_Row_OnlyHere")),
            SyncCheckStatus.Fresh => Row(FolderSyncState.InSync, Loc.T("SyncCheck_Row_InSync")),
            SyncCheckStatus.RootMissing => Row(FolderSyncState.Error, Loc.T("SyncCheck_Row_RootMissing",
                folder.Cells.FirstOrDefault(c => c.IsThisDevice)?.DeviceName ?? string.Empty)),
            SyncCheckStatus.Discordant => Row(FolderSyncState.Error, Loc.T("SyncCheck_Row_Discordant")),
            SyncCheckStatus.FreshDivergent when folder.Cells.Any(c => c is { State: SyncCheckCellState.RootMissing, IsThisDevice: true })
                => Row(FolderSyncState.Error, Loc.T("SyncCheck_Row_RootMissing",
                    folder.Cells.First(c => c.IsThisDevice).DeviceName)),
            SyncCheckStatus.FreshDivergent => Row(FolderSyncState.Pending, Loc.T("SyncCheck_Row_WaitingPeer",
                Names(SyncCheckCellState.Divergent, SyncCheckCellState.RootMissing))),
            SyncCheckStatus.Waiting => Row(FolderSyncState.Pending, Loc.T("SyncCheck_Row_WaitingDonor")),
            SyncCheckStatus.PeerBusy when SyncCheckEvaluator.IsPureComparisonFormatUnverified(folder)
                => Row(FolderSyncState.Checking, Loc.T("SyncCheck_Row_Checking")),
            SyncCheckStatus.PeerBusy when HasOnlyComparisonBusy(folder)
                => Row(FolderSyncState.Pending, Loc.T("SyncCheck_Row_WaitingPeer", Names(SyncCheckCellState.ComparisonBusy))),
            SyncCheckStatus.PeerBusy => Row(FolderSyncState.Syncing, Loc.T("SyncCheck_Row_Busy",
                Names(SyncCheckCellState.Busy, SyncCheckCellState.ComparisonBusy))),
            _ => Row(FolderSyncState.Checking, Loc.T("SyncCheck_Row_Checking")),
        };
    }

    private static FolderRowPresentation Row(FolderSyncState state, string text) => new(state, text, text);
}
