using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.State;

/// <summary>
/// Everything one folder's diagnosis is built from, captured at one moment (<see cref="NowUtc"/>,
/// the capture time unless given): the sync state and row kind, the agent's structured report
/// and when it arrived, a legacy signal, local conditions, peers, deadlines and version facts.
/// The projector judges every deadline and freshness against NowUtc, so re-projecting a kept
/// snapshot shows exactly what was rendered.
/// </summary>
internal sealed record FolderStatusDiagnosisSnapshot
{
    public FolderSyncState State { get; init; }
    public bool NotSyncedHere { get; init; }
    public FolderRowKind RowKind { get; init; }
    public SyncStatusReport? Report { get; init; }
    public DateTimeOffset? ReportReceivedUtc { get; init; }
    public MainWindow.FolderStatusSignal LegacySignal { get; init; }
    public DateTimeOffset? LegacySignalObservedUtc { get; init; }
    public string? CurrentRole { get; init; }
    public DateTimeOffset? CurrentRoleObservedUtc { get; init; }
    public DateTimeOffset NowUtc { get; init; } = DateTimeOffset.UtcNow;
    public bool AgentRunning { get; init; }
    public string? RefinementEvidence { get; init; }
    public string? FolderKeyNeverOfferedLabel { get; init; }
    public bool FolderKeyNeverOfferedViewerIsOwner { get; init; }
    public bool DeviceWithoutE2eHoldEscalated { get; init; }
    public string? FolderKeyOfferDiagnostics { get; init; }
    public IReadOnlyList<string> PeerDeviceNames { get; init; } = [];
    public IReadOnlyDictionary<string, string> PeerDeviceNamesById { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);
    public IReadOnlySet<string> OnlinePeerDeviceIds { get; init; } = new HashSet<string>(StringComparer.Ordinal);
    public MainWindow.DonorWaitPeers DonorPeers { get; init; }
    public string? AppVersion { get; init; }
    public string? AgentVersion { get; init; }
    public FolderStatusLocalCondition LocalCondition { get; init; }
    public DateTimeOffset? CheckingDeadlineUtc { get; init; }
    public DateTimeOffset? InitialSyncDeadlineUtc { get; init; }
    public DateTimeOffset? SyncCheckDeadlineUtc { get; init; }
    public DateTimeOffset? LastAttemptUtc { get; init; }
    public DateTimeOffset? NextRetryUtc { get; init; }
}
