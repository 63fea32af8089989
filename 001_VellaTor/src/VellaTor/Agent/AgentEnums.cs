/*
 * Enumerations naming the outcomes and reasons the agent reports, such as how it shut down, how a
 * finished download was settled, why a full scan ran, why hashing timed out and why an upload
 * drain lost authorization.
 */
namespace VellaTor.Agent;
internal enum AgentShutdownDisposition
{
    Fatal,
    CleanShutdown,
    SyncRootRemoved,
}
internal enum BrowseAuthAction
{
    RequestRefresh,
    Wait,
    Count,
}
public enum ChangeFeedOutcome
{
    Parsed,
    LegacySnapshotRequired,
}
internal enum DownloadFinalizationDisposition
{
    Committed,
    Quarantined,
    Resumable,
    CleanupSafe,
}
internal enum DownloadPayloadRepresentation
{
    AutoDetect,
    Plaintext,
}
internal enum FileHashTimeoutCause
{
    Stall,
    Ceiling,
}
internal enum FullScanReason
{
    StartupEmptyState,
    StartupReconciliation,
    PeriodicAudit,
    WatcherError,
    ManualRequest,
    IntegrityHeal,
}
internal enum HeldRestoreRequestOwnership
{
    Accept,
    AlreadyOwned,
    Unavailable,
}
internal enum InboundProfileCandidateUse
{
    VisiblePublication,
    OwnedRetention,
}
internal enum LocalMutationEffectKind
{
    Created,
    Changed,
    Renamed,
    Deleted,
    /// <summary>
    /// Added and Modified alias Created and Changed with the same underlying values, so they
    /// compare equal and cannot be separate switch labels.
    /// </summary>
    Added = Created,
    Modified = Changed,
}
internal enum RootedPathResolutionFailure
{
    None,
    Invalid,
    NotFound,
}
internal enum StartupRecoveryStatus
{
    Ready,
    RootBindingRefused,
    OwnerUnavailable,
}
internal enum UploadDrainAuthKind
{
    SessionRejected,
    DeviceRevoked,
    FolderAccessDenied,
    SubscriptionDisabled,
    WriteAccessDenied,
}
