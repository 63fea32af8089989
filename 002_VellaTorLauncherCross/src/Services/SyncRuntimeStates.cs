/*
 * Declares the sync runtime's decision and failure codes: root binding checks, what to do for a
 * folder root, second-instance outcomes, starter folder placement failures, subscription outcomes,
 * reasons sync refuses to start, and upload ledger failures.
 */
namespace VellaTor.Launcher.Cross.Services;

internal enum RootBindingCheck
{
    /// <summary>
    /// Safe is zero, so an unset check reads as Safe.
    /// </summary>
    Safe = 0,
    BindingRefused,
    IoUnavailable,
    Unavailable,
}

public enum RootSpawnDecision
{
    Spawn = 0,
    Materialize,
    ParkRootMissing,
    SkipParked,
    StartMissingAwaitingRecovery,
    AwaitingUserConfirmation,
}

public enum SecondInstanceKind
{
    SameOrNewerAlreadyRunning = 0,
    NewerBuildBlocked,
    UnknownBuildBlocked,
}

internal enum StarterFolderPlacementFailureReason
{
    UnverifiedOwner = 0,
    NoDestination,
    LinkedParent,
}

public enum SubscriptionOutcome
{
    Ok = 0,
    NotFound,
    Denied,
    BadRequest,
    Conflict,
    Busy,
    Unauthorized,
    ServerUnreachable,
    DeviceCannotFullFolderSync,
    Error,
    RequestTimedOut,
    ServerBusy,

    // Names other callers use for the same values.
    Success = Ok,
    /// <summary>
    /// Success and Succeeded both alias Ok, so all three compare equal; AlreadyGone likewise equals
    /// NotFound.
    /// </summary>
    Succeeded = Ok,
    AlreadyGone = NotFound,
}

internal enum SyncStartRefusal
{
    /// <summary>
    /// None is zero, so a default refusal value means no refusal.
    /// </summary>
    None = 0,
    DeviceIdentityBlocked,
    NoFolders,
    NoLiveFolders,
    ServerUrlMissing,
    ServerUrlInvalid,
    NoSession,
    PollIntervalInvalid,
    NoAgentSpawned,
    Faulted,
    RunningAgent,
}

internal enum UploadLedgerFailureKind
{
    /// <summary>
    /// None is zero, so an unset failure kind reads as None.
    /// </summary>
    None = 0,
    OtherAgents,
    Busy,
    TimedOut,
    LedgerLost,
    Other,
    AgentMissing,
    AgentTooOld,
    OwnFolderAgents,
    LedgerUnwritable,
}
