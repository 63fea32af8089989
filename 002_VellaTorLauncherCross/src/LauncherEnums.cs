namespace VellaTor.Launcher.Cross;

/// <summary>Why an invite, join or membership call failed.</summary>
public enum InviteFailureReason
{
    None,
    AuthRejected,
    ClipboardE2eDeviceNotReady,
    Conflict,
    DeviceOwnedByOtherAccount,
    Expired,
    FolderAccessDenied,
    FolderNotFound,
    HttpFailure,
    InviteAlreadyConsumed,
    InviteConsumed,
    InviteExpired,
    InviteNotFound,
    InviteOwnerOnly,
    InviteRecipientIsOwner,
    InviteRevoked,
    InviteSecretInvalid,
    JoinAlreadyDecided,
    NotFound,
    NotSignedIn,
    Offline,
    OwnerOutOfSeats,
    RateLimited,
    RequestDenied,
    RequestTimedOut,
    ServerBusy,
    ServerTimeout,
    ServerUnreachable,
    Timeout,
    TooManyActiveInvites,
    TransportFailure,
    TransportUnavailable,
    UnexpectedError,
    UntrustedRelay,
}

/// <summary>What a transfer row carries; a row that names no kind (a file batch's row) carries files.</summary>
public enum TransferContentKind
{
    File,
    Clipboard,
    Link,
}

/// <summary>A contact's presence as far as this account may see it.</summary>
public enum ContactPresence
{
    Unknown,
    Hidden,
    Offline,
    Online,
    Unavailable,
}

/// <summary>Which way a transfer row went, seen from this account.</summary>
public enum TransferDirection
{
    Account,
    In,
    Incoming,
    Out,
    Outgoing,
    Received,
    Sent,
}

/// <summary>Where a transfer row stands.</summary>
public enum TransferActivityStatus
{
    Active,
    Applied,
    ConfirmationPending,
    Copied,
    Declined,
    Deleted,
    Delivered,
    Expired,
    Failed,
    Locked,
    Queued,
    Received,
    Revoked,
    Unconfirmed,
    Waiting,
    Withdrawn,
}

/// <summary>Which leg of the network path is failing, if any.</summary>
public enum NetworkPathStatus
{
    Unknown,
    Healthy,
    NoInternet,
    RelayUnhealthy,
    VellaTorUnreachable,
}

/// <summary>Outcome of recovering this Mac's own keys.</summary>
public enum MacKeyRecoveryResult
{
    ActivationUnresolved,
    BackedUp,
    Cancelled,
    Changed,
    FileCustodyActive,
    NoExistingKeys,
    NoMacOwnKeys,
    PausedForRestart,
    Restarting,
    Unavailable,
}

/// <summary>Outcome of changing the account clipboard policy on the relay.</summary>
public enum ClipboardPolicyMutationState
{
    Applied,
    Committed,
    NotAttempted,
    RefusedByConnection,
    RollbackFailed,
    RolledBack,
    ServerRejected,
    TransportFailed,
}

/// <summary>The choice made in the contact security dialog.</summary>
public enum ContactSecurityDialogResult
{
    Dismissed,
    DoNotProceed,
    Mismatch,
    RepairLocal,
    ReplaceUnverified,
    Verified,
}

/// <summary>Outcome of opening an encrypted clipboard item.</summary>
public enum EncryptedOpenResult
{
    Invalid,
    KeyNotHeld,
    KeyStoreUnavailable,
    Opened,
}

/// <summary>Whether a clipboard write was read back as written.</summary>
public enum ClipboardCopyVerificationResult
{
    Copied,
    DifferentValueObserved,
    Mismatched,
    ReadbackUnavailable,
    WriteFailed,
}

/// <summary>Outcome of deleting a clipboard history item.</summary>
public enum ClipboardHistoryDeleteOutcome
{
    Cancelled,
    Deleted,
    DeletedPreferenceNotSaved,
    Failed,
    Ignored,
}

/// <summary>Outcome of refreshing the device list.</summary>
public enum DeviceCatalogRefreshResult
{
    Ok,
    Unreachable,
}

/// <summary>Where a folder's local session stands.</summary>
public enum FolderSessionState
{
    Expired,
    Revoked,
    Valid,
}

/// <summary>How the invite dialog closed.</summary>
public enum InviteDialogResult
{
    Cancelled,
    Closed,
    InviteRevoked,
    LinkCopied,
    LinkCopyFailed,
    NewLinkRequested,
    Revoked,
    RevokedClosed,
    WindowClosed,
}

/// <summary>Why a participant could not be resolved.</summary>
public enum ParticipantResolveFailure
{
    None,
    Invalid,
    NotReady,
}

/// <summary>Where an accepted share is placed.</summary>
public enum AcceptShareDestinationChoice
{
    Cancel,
    UseDefault,
    ChooseDifferentLocation,
}

/// <summary>Outcome of approving or denying an access request.</summary>
public enum AccessRequestMutationStatus
{
    DuplicateMutationNoOp,
    Refused,
    Succeeded,
}

/// <summary>Outcome of an account reset.</summary>
public enum AccountResetOutcome
{
    Failed,
    OwnershipTransferRequired,
    ServerUnreachable,
    TimedOut,
    Reset,
}

/// <summary>Outcome of a plan change request.</summary>
public enum BillingPlanChangeOutcome
{
    Applied,
    CapacityExceeded,
    Conflict,
    NoActiveSubscription,
    Scheduled,
    Unauthorized,
    /// <summary>The relay could not be reached or refused for another reason.</summary>
    Unavailable,
}

/// <summary>Outcome of opening the billing portal.</summary>
public enum BillingPortalOutcome
{
    CustomerNotFound,
    Ok,
    Unauthorized,
    /// <summary>The relay could not be reached or refused for another reason (payments disabled, for one).</summary>
    Unavailable,
}

/// <summary>What to do when a folder is joined twice.</summary>
public enum DuplicateJoinChoice
{
    Cancel,
    KeepBothAtSuggested,
    UseDifferentLocation,
}

/// <summary>What the first sync of a folder is expected to do.</summary>
public enum InitialSyncOutlook
{
    ActivelySyncing,
    WaitingForPeer,
    Stalled,
}

/// <summary>Which start-at-login mechanism applies.</summary>
public enum LoginItemPlatform
{
    MacOS,
    Linux,
    Windows,
    Unsupported,
}

/// <summary>Outcome of acknowledging a received transfer.</summary>
public enum ReceivedTransferAckAttempt
{
    Accepted,
    Gone,
    Retry,
}

/// <summary>Outcome of copying a remote-access command.</summary>
public enum RemoteAccessCommandCopyResult
{
    Copied,
    CopiedWithoutUsername,
    ListenerUnavailable,
    TargetOffline,
    TargetUnverified,
    TunnelClosed,
    UsernameUnavailable,
}

/// <summary>What to do with a clipboard event that cannot be decrypted yet.</summary>
public enum UndecryptableEventAction
{
    HoldForKeyDelivery,
    HoldForKeyStore,
    Retire,
}
