using System;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.State;

/// <summary>
/// The enums in this file have no explicit values, so each number follows declaration order and
/// inserting a member renumbers every later one.
/// </summary>
public enum ClipboardTabState
{
    Stream,
    Empty,
    Offline,
    Error,
}

public enum DeviceCoherenceKind
{
    Attention,
    Syncing,
    UpToDate,
    Connected,
    Blocked,
    Unreachable,
    Unknown,

    // Names other callers use for the same values.
    Offline = Unreachable,
}

/// <summary>
/// Folder-status bucket order: ready/empty (healthy), in-progress, waiting,
/// attention, destructive choice, informational.
/// </summary>
public enum FolderStatusSeverity
{
    /// <summary>
    /// Declaration order is the bucket order given in the summary; moving a member changes both its
    /// number and its bucket position.
    /// </summary>
    Healthy,
    Progress,
    Waiting,
    Attention,
    Choice,
    Info,
    Error,

    // Names other callers use for the same values.
    Warning = Attention,
}

/// <summary>
/// Semantic status-icon and palette slot: success, active, informational, waiting,
/// unknown, action, destructive choice, critical.
/// </summary>
public enum FolderStatusTone
{
    /// <summary>
    /// Shares names with FolderStatusSeverity but not positions: Waiting is 2 there and 3 here, and
    /// 2 here is Info, so a numeric cast between the two mislabels.
    /// </summary>
    Healthy,
    Progress,
    Info,
    Waiting,
    Unknown,
    Action,
    Choice,
    Critical,
}

/// <summary>
/// Stable contract identifiers for the folder status model's actions.
/// </summary>
public enum FolderStatusActionId
{
    /// <summary>
    /// These identifiers stay stable only while members are appended, since their numbers come from
    /// position.
    /// </summary>
    CheckAgain,
    OpenDevices,
    OpenFolderScope,
    StopSyncingHere,
    OpenFolder,
    ReviewNameProblems,
    ResumeFolder,
    EnableOnThisDevice,
    RestartAgent,
    SignIn,
    ReselectFolder,
    ManageRelayStorage,
    ReviewFilesInUse,
    ShowConflictCopies,
    RevealConflictCopy,
    ReviewLocalChanges,
    RetryAuthorizedChanges,
    KeepLocalOnly,
    RestoreSharedCopy,
    KeepSharedCopiesAndAcknowledgeRemoval,
    OpenRecovery,
    CopyDiagnostics,
}

public enum FolderStatusEvidenceFreshness
{
    Current,
    Stale,
    Unavailable,
}

internal enum FolderStatusLocalCondition
{
    None,
    AccessRevoked,
    VoluntaryLeave,
    RootOverlap,
    RootOverlapRestartRequired,
    RootBindingRefused,
    AgentObservationsIncomplete,
}

public enum TransfersState
{
    Loading,
    Populated,
    Empty,
    Unauthenticated,
    Partial,
    Error,
    RecoveryRequired,

    // Names other callers use for the same values.
    NeedsLogin = Unauthenticated,
}

/// <summary>Per-source outcome of one transfers refresh.</summary>
public enum TransferSourceRefreshState
{
    /// <summary>Loaded this refresh.</summary>
    Succeeded,

    Unauthenticated,

    Failed,

    /// <summary>A newer refresh was started before this one finished.</summary>
    Superseded,

    NotSupported,

    Loading,
    Disabled,

    // Names other callers use for the same values.
    Loaded = Succeeded,
    Success = Succeeded,
    Authoritative = Succeeded,
    Unauthorized = Unauthenticated,
    NoSession = Unauthenticated,
    Unavailable = Failed,
    StoreUnreadable = Failed,
    Unsupported = NotSupported,
    Unknown = Loading,
}

public enum MenubarTrayState
{
    Healthy = 0,
    Offline,
    Paused,
    Error,
}

public enum SyncDashboardState
{
    Loading = 0,
    Populated,
    Idle,
    Empty,
    Paused,
    Offline,
    Error,
    OverQuota,
}

public enum SendContentMode
{
    File = 0,
    Clipboard,
}

public enum SendObservationKind
{
    /// <summary>
    /// Same count and order as SendResultStatus, so each kind has the same number as its status;
    /// only the two failure members are named differently.
    /// </summary>
    Uploading,
    Publishing,
    Reconciling,
    WaitingForDevice,
    WaitingForAccept,
    LinkReady,
    Delivered,
    Applied,
    Copied,
    Accepted,
    Declined,
    Recalled,
    Expired,
    Revoked,
    RetryableFailure,
    TerminalFailure,
    OutcomeUnknown,
}

public enum SendResultStatus
{
    Uploading,
    Publishing,
    Reconciling,
    WaitingForDevice,
    WaitingForAccept,
    LinkReady,
    Delivered,
    Applied,
    Copied,
    Accepted,
    Declined,
    Recalled,
    Expired,
    Revoked,
    FailedRetryable,
    FailedTerminal,
    OutcomeUnknown,
    Submitted,
    Pending,
    Cancelled,

    // Names other callers use for the same values.
    Failed = FailedTerminal,
}

public enum DevicesScreenState
{
    Loading,
    Populated,
    Empty,
    Error,
    NotSignedIn,
    Revoked,

    // The name the device page uses for a populated list.
    Rows = Populated,
}

public enum DeviceRevokeState
{
    Confirm,
    Submitting,
    Success,
    Error,
}

public enum MenubarTrayIndicatorKind
{
    None,
    Dot,
    Symbol,
    Spinner,
}
