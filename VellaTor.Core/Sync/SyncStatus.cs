using System.Text.Json;
using System.Text.Json.Serialization;

namespace VellaTor.Core.Sync;

/// <summary>What a folder's sync is doing, as the agent reports it and the launcher shows it.</summary>
public enum SyncPhase
{
    Uninitialized,
    Idle,
    Scanning,
    Analyzed,
    ComparingDigest,
    Verifying,
    SyncPending,
    SyncCurrent,
    Synced,
    Live,
    Converging,
    Uploading,
    UploadProgress,
    Sending,
    Downloading,
    DownloadProgress,
    Receiving,
    Saving,
    Conflict,
    Blocked,
    BlockedGeneric,
    Error,
}

/// <summary>Why a folder is not (yet) in sync. <see cref="None"/> means nothing holds it.</summary>
public enum SyncCause
{
    None,
    Ok,
    // Holds that stop the folder until something outside the agent changes.
    SignedOut,
    RootMissing,
    LocalFolderUnreadable,
    LocalStateUnavailable,
    RestartRequired,
    DiskFull,
    StorageFull,
    QuotaExceeded,
    RelayCapacityExceeded,
    ContentKeyUnavailable,
    ReceiveOnlyE2eRequired,
    E2ePolicyDowngradeRefused,
    E2ePlaintextRevisionRefused,
    E2eDeviceWithoutEncryption,
    DeviceWithoutE2eKeyPending,
    CaseVariantConflict,
    PathCollision,
    FileOverRelayLimit,
    LocalDownloadSuspended,
    OriginProviderUnavailable,
    AwaitingApproval,
    StrandedNoDonor,
    FullFolderDonorRequired,
    DonorRequired,
    WaitingForDonor,
    WaitingForInitialDownload,
    WaitingForShadow,
    WaitingForPeer,
    AwaitingPriorityPeerChanges,
    UploadsHeld,
    NoSubscriberHold,
    NoSubscriber,
    NoRecipients,
    NoEligiblePeers,
    NoPeersFound,
    LocalChangesNotShared,
    EncryptedUploadWaitingForRelay,
    FileInUse,
    VersionTransition,
    // Transient conditions the agent retries on its own.
    ServerUnreachable,
    OfflineNoNetwork,
    ReconnectingExplicit,
    RateLimited,
    RemoteReadsStale,
    RecoveryStale,
    RecoveryTreeRace,
    SettledSessionTransport,
    CheckTimeout,
    CoverageIncomplete,
    PeersOffline,
    PeerOffline,
    PeerStatusUnknown,
    PeerSyncing,
    SyncingLocalNotReady,
    Paused,
    Uploads,
    InitialIndexing,
    StartupReconcileComplete,
    TransferCompleted,
}

/// <summary>
/// Which cause a report names when several apply: the one earlier in <see cref="Order"/> wins,
/// so a state-invariant hold (signed out, missing root, key problems) is never hidden behind a
/// countdown or a transient transport condition.
/// </summary>
public static class SyncCausePriority
{
    private static readonly SyncCause[] Order =
    [
        SyncCause.SignedOut, SyncCause.RootMissing, SyncCause.LocalFolderUnreadable, SyncCause.LocalStateUnavailable,
        SyncCause.RestartRequired, SyncCause.DiskFull, SyncCause.StorageFull, SyncCause.QuotaExceeded,
        SyncCause.RelayCapacityExceeded, SyncCause.ContentKeyUnavailable, SyncCause.ReceiveOnlyE2eRequired,
        SyncCause.E2ePolicyDowngradeRefused, SyncCause.E2ePlaintextRevisionRefused, SyncCause.E2eDeviceWithoutEncryption,
        SyncCause.DeviceWithoutE2eKeyPending, SyncCause.CaseVariantConflict, SyncCause.PathCollision,
        SyncCause.FileOverRelayLimit, SyncCause.LocalDownloadSuspended, SyncCause.OriginProviderUnavailable,
        SyncCause.AwaitingApproval, SyncCause.StrandedNoDonor, SyncCause.FullFolderDonorRequired, SyncCause.DonorRequired,
        SyncCause.WaitingForDonor, SyncCause.WaitingForInitialDownload, SyncCause.WaitingForShadow, SyncCause.WaitingForPeer,
        SyncCause.AwaitingPriorityPeerChanges, SyncCause.NoSubscriberHold, SyncCause.UploadsHeld, SyncCause.NoSubscriber,
        SyncCause.NoRecipients, SyncCause.NoEligiblePeers, SyncCause.NoPeersFound, SyncCause.LocalChangesNotShared,
        SyncCause.EncryptedUploadWaitingForRelay, SyncCause.FileInUse, SyncCause.VersionTransition, SyncCause.ServerUnreachable,
        SyncCause.OfflineNoNetwork, SyncCause.ReconnectingExplicit, SyncCause.RateLimited, SyncCause.RemoteReadsStale,
        SyncCause.RecoveryStale, SyncCause.RecoveryTreeRace, SyncCause.SettledSessionTransport, SyncCause.CheckTimeout,
        SyncCause.CoverageIncomplete, SyncCause.PeersOffline, SyncCause.PeerOffline, SyncCause.PeerStatusUnknown,
        SyncCause.PeerSyncing, SyncCause.SyncingLocalNotReady, SyncCause.Paused,
        SyncCause.Uploads, SyncCause.InitialIndexing, SyncCause.StartupReconcileComplete, SyncCause.TransferCompleted,
        SyncCause.Ok, SyncCause.None,
    ];

    private static int Rank(SyncCause cause)
    {
        int index = Array.IndexOf(Order, cause);
        return index < 0 ? Order.Length : index;
    }

    /// <summary>The cause to report of the two; on a tie the current one stays.</summary>
    public static SyncCause SelectPrimary(SyncCause current, SyncCause candidate) =>
        Rank(candidate) < Rank(current) ? candidate : current;

    /// <summary>
    /// True for causes that stop the folder until the user or another device acts. A version
    /// transition (what a report without a cause is judged as) is the least of them.
    /// </summary>
    public static bool IsBlocking(SyncCause cause) => Rank(cause) <= Rank(SyncCause.VersionTransition);
}

/// <summary>Why a relay-capacity issue was raised.</summary>
public enum SyncStatusIssueReason
{
    RelayStorageFull,
    RelayAccountCapExceeded,
}

/// <summary>The relay's total-staging numbers that came with an account-cap refusal (any may be absent).</summary>
public sealed record SyncRelayCapacity(long? MaxTotalStagedBytes, long? TotalStagedBytes, long? ReservedBytes, long? RequestedBytes);

/// <summary>A typed relay refusal: which capacity ran out, and the numbers when the relay sent them.</summary>
public sealed record RelayCapacityFailure(SyncStatusIssueReason Reason, SyncRelayCapacity? Capacity);

/// <summary>One secondary problem a status report carries, stamped with the report it belongs to.</summary>
public sealed record SyncStatusIssue
{
    public string Code { get; init; } = "";
    public int? Count { get; init; }
    public string? AgentInstanceId { get; init; }
    public long ReportSequence { get; init; }
    public long AssignmentGeneration { get; init; }
    public DateTimeOffset ObservedAtUtc { get; init; }
    public SyncStatusIssueReason? Reason { get; init; }
    public SyncRelayCapacity? Capacity { get; init; }
    /// <summary>False once the problem has cleared; a line without the field carries an active issue.</summary>
    public bool Active { get; init; } = true;
}

/// <summary>
/// A folder's sync status as one line on the agent's standard output; the launcher reads it back
/// with <see cref="TryParse"/>.
/// </summary>
public sealed partial record SyncStatusReport
{
    /// <summary>Marks a status line among the agent's other output.</summary>
    public const string LinePrefix = "[sync][STATUS] ";

    private static readonly JsonSerializerOptions LineJson = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>The status-line contract version the report was written under.</summary>
    public int V { get; init; } = 1;
    public string FolderId { get; init; } = "";
    public string? AgentInstanceId { get; init; }
    public long AssignmentGeneration { get; init; }
    public long ReportSequence { get; init; }
    public DateTimeOffset? ReportedAtUtc { get; init; }
    public SyncPhase Phase { get; init; }
    public SyncCause Cause { get; init; }
    public int FilesDone { get; init; }
    public int FilesTotal { get; init; }
    public long BytesDone { get; init; }
    public long BytesTotal { get; init; }
    public int QueuedUploads { get; init; }
    public int NoSubscriberHoldHours { get; init; }
    public int PeerExcludedItems { get; init; }
    /// <summary>Free bytes on the folder's volume when the agent measured them; 0 when unknown.</summary>
    public long DiskFreeBytes { get; init; }
    public bool ManifestRestaging { get; init; }
    public bool Verified { get; init; }
    public IReadOnlyList<SyncStatusIssue>? Issues { get; init; }
    public bool IssuesComplete { get; init; }

    public string ToLogLine() => LinePrefix + JsonSerializer.Serialize(this, LineJson);

    /// <summary>Reads a line written by <see cref="ToLogLine"/>; any other line gives false.</summary>
    public static bool TryParse(string? line, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out SyncStatusReport? report)
    {
        report = null;
        if (line is null) return false;
        int start = line.IndexOf(LinePrefix, StringComparison.Ordinal);
        if (start < 0) return false;
        try
        {
            report = JsonSerializer.Deserialize<SyncStatusReport>(line[(start + LinePrefix.Length)..], LineJson);
        }
        catch (JsonException)
        {
            return false;
        }
        return report is not null;
    }
}

/// <summary>Rules every status report keeps before it is written or shown.</summary>
public static class SyncStatusInvariant
{
    /// <summary>
    /// Counters never go negative and "done" never passes "total"; a report that names a cause or
    /// still has queued uploads is not verified.
    /// </summary>
    public static SyncStatusReport Normalize(SyncStatusReport report)
    {
        int filesTotal = Math.Max(0, report.FilesTotal);
        long bytesTotal = Math.Max(0L, report.BytesTotal);
        int queued = Math.Max(0, report.QueuedUploads);
        bool verified = report.Verified && report.Cause is SyncCause.None or SyncCause.Ok && queued == 0;
        return report with
        {
            FilesTotal = filesTotal,
            FilesDone = Math.Clamp(report.FilesDone, 0, filesTotal),
            BytesTotal = bytesTotal,
            BytesDone = Math.Clamp(report.BytesDone, 0L, bytesTotal),
            QueuedUploads = queued,
            NoSubscriberHoldHours = Math.Max(0, report.NoSubscriberHoldHours),
            PeerExcludedItems = Math.Max(0, report.PeerExcludedItems),
            Verified = verified,
        };
    }
}

/// <summary>Projects a report (and the holds the agent knows of) into its list of issues.</summary>
public static class SyncStatusIssueProjection
{
    public const string FolderKeyUnavailable = "folder_key_unavailable";
    public const string DeviceWithoutEncryption = "e2e_device_without_encryption";
    public const string RelayCapacity = "relay_capacity";

    public static SyncStatusIssue[] FromReport(
        SyncStatusReport report,
        string? agentInstanceId,
        long reportSequence,
        long assignmentGeneration,
        DateTimeOffset observedAtUtc,
        bool folderKeyBlocked,
        bool deviceVersionHeld,
        bool reportsDowngradeHold,
        bool forceStaleHold,
        bool deviceWithoutE2eHeld,
        SyncStatusIssueReason? relayCapacityReason = null,
        SyncRelayCapacity? relayCapacity = null)
    {
        var issues = new List<SyncStatusIssue>();
        void Add(string code, int? count = null, SyncStatusIssueReason? reason = null, SyncRelayCapacity? capacity = null) =>
            issues.Add(new SyncStatusIssue
            {
                Code = code,
                Count = count,
                AgentInstanceId = agentInstanceId,
                ReportSequence = reportSequence,
                AssignmentGeneration = assignmentGeneration,
                ObservedAtUtc = observedAtUtc,
                Reason = reason,
                Capacity = capacity,
            });

        if (folderKeyBlocked) Add(FolderKeyUnavailable);
        if (deviceVersionHeld) Add("device_version_held");
        if (reportsDowngradeHold || report.Cause == SyncCause.E2ePolicyDowngradeRefused) Add("e2e_policy_downgrade_refused");
        if (deviceWithoutE2eHeld || report.Cause == SyncCause.DeviceWithoutE2eKeyPending) Add(DeviceWithoutEncryption);
        if (report.Cause == SyncCause.E2ePlaintextRevisionRefused) Add("e2e_plaintext_revision_refused");
        if (forceStaleHold) Add("stale_hold");
        if (relayCapacityReason is { } capacityReason) Add(RelayCapacity, reason: capacityReason, capacity: relayCapacity);
        if (report.Cause is SyncCause.UploadsHeld or SyncCause.AwaitingPriorityPeerChanges)
            Add("uploads_held", report.QueuedUploads);
        if (report.Cause == SyncCause.NoSubscriberHold) Add("no_subscriber_hold", report.NoSubscriberHoldHours);
        if (report.Cause == SyncCause.FileOverRelayLimit || report.OverRelayLimitFiles > 0) Add("file_over_relay_limit", report.OverRelayLimitFiles);
        if (report.WaitingForDonorFiles > 0) Add("donor_wait", report.WaitingForDonorFiles);
        if (report.Conflicts > 0) Add("conflicts", report.Conflicts);
        if (report.LocalChangesNotSharedCount > 0) Add("local_changes_not_shared", report.LocalChangesNotSharedCount);
        if (report.PathCollisions > 0) Add("path_collision", report.PathCollisions);
        if (report.FilesInUse > 0) Add("file_in_use", report.FilesInUse);
        if (report.IntegrityFailures > 0) Add("download_integrity_failure", report.IntegrityFailures);
        if (report.OwnerPendingDecisions > 0) Add("owner_pending_decisions", report.OwnerPendingDecisions);
        return issues.ToArray();
    }

    public static bool ReportsFolderKeyBlocked(SyncStatusReport? report) => Has(report, FolderKeyUnavailable);

    public static bool ReportsDeviceWithoutE2eHold(SyncStatusReport? report) => Has(report, DeviceWithoutEncryption);

    public static SyncStatusIssue? RelayCapacityIssue(SyncStatusReport? report) =>
        report?.Issues?.FirstOrDefault(issue => issue.Code == RelayCapacity);

    private static bool Has(SyncStatusReport? report, string code) =>
        report?.Issues?.Any(issue => issue.Code == code) == true;
}
