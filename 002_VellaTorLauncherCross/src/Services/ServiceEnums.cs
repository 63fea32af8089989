namespace VellaTor.Launcher.Cross.Services;

/// <summary>The headline condition of one folder row.</summary>
public enum FolderRowKind
{
    AgentAttention,
    AgentBlocked,
    AwaitingApproval,
    Backfill,
    BlockedGeneric,
    Checking,
    Conflicts,
    DiskFull,
    DonorUnreachable,
    DownloadIntegrityFailure,
    E2eDeviceWithoutEncryption,
    E2ePlaintextRevisionRefused,
    E2ePolicyDowngradeRefused,
    FileOverRelayLimit,
    FolderKeyUnavailable,
    FolderNotWritable,
    FullFolderDonorRequired,
    FullFolderDonorRequiredAllOffline,
    InSync,
    InSyncVerified,
    InitialIndexing,
    JoinedNotSyncing,
    LocalChangesNotShared,
    LocalDivergence,
    LocalFolderUnreadable,
    NoEligiblePeers,
    NoSubscriber,
    PathCollision,
    Paused,
    PeersOffline,
    Pending,
    Preparing,
    ProposedDivergent,
    ProposedFresh,
    Quota,
    RestingUnchanged,
    RootMissing,
    SignedOut,
    StrandedNoDonor,
    Syncing,
    Unavailable,
    UpToDate,
    UpToDateVerified,
    Verifying,
    WaitingDonor,
    WaitingFileInUse,
    WaitingForDonor,
    WaitingForPeer,
    WaitingPeer,
    WaitingRateLimited,
    WaitingRelayThrottled,
    WaitingServer,
    WaitingUploadsHeld,
}

/// <summary>How fresh the contact list is.</summary>
public enum ContactSnapshotHealth
{
    Fresh,
    Initial,
    Loading,
    NeverLoaded,
    StaleWithError,
    Unavailable,
}

/// <summary>Which manual-transfer list a poll reads.</summary>
public enum ManualTransferPollSource
{
    Batch,
    ContactOffers,
    Received,
    Sent,
}

/// <summary>Outcome of an e-mail sign-in step.</summary>
public enum EmailAuthOutcome
{
    BadRequest,
    CodeExpired,
    DeviceLimit,
    EmailAlreadyRegistered,
    EmailDeliveryFailed,
    Error,
    ExistingDevice,
    GuestWorkspaceAttachFailed,
    InvalidCode,
    InvalidResponse,
    LinkExpired,
    Ok,
    PlanDeviceLimit,
    ServerBusy,
    ServerError,
    ServerUnreachable,
    Success,
    TimedOut,
    TooManyAttempts,
}

/// <summary>Outcome of importing a folder key envelope.</summary>
public enum FolderKeyImportOutcome
{
    Imported,
    NoEnvelope,
    NoWrapSecret,
    StoreUnavailable,
    UnwrapFailed,
}

/// <summary>Outcome of renaming the account or a device.</summary>
public enum NameChangeOutcome
{
    AccountSessionUnavailable,
    HttpFailure,
    InvalidServerUrl,
    NameInvalid,
    NameRequired,
    NameTaken,
    NameTooLong,
    NetworkFailure,
    Ok,
    TargetMissing,
}

/// <summary>What an agent process event reports.</summary>
public enum AgentUiEventKind
{
    AllStopped,
    Error,
    Exited,
    Output,
    Rejected,
    Started,
    Stopping,
}

/// <summary>Why writing an agent auth session file failed.</summary>
public enum AuthSessionWriteFailureCause
{
    UnsafePath,
    SessionBusy,
    AccessDenied,
    NotMaterialized,
    FolderMissing,
    NotADirectory,
    DiskFull,
    WriteFailed,
}

/// <summary>Settings that apply the moment they change.</summary>
public enum ImmediateSetting
{
    ErrorReporting,
    StartAtLogin,
}

/// <summary>What raised a contact security review.</summary>
public enum ContactSecurityReviewOrigin
{
    Clipboard,
    FileKeyChange,
    OfferKeyChange,
}
