using VellaTor.Core.Crypto;
using VellaTor.Core.RemoteAccess;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// No explicit values, so Saved is 0 and is also what an unassigned field of this type holds.
/// </summary>
internal enum ContactClipboardSaveResult
{
    Saved,
    RecordRejected,
    MetadataLimit,
    ContentLimit,
    KeyUnavailable,
    StoreUnavailable,
    DisabledPolicy,

    // Names other callers use for the same values.
    TooLarge = ContentLimit,
    DigestMismatch = RecordRejected,
}

internal enum ContactClipboardSharedSaveAction
{
    Kept,
    Retry,
    Settle,
}

/// <summary>
/// Numbered by declaration order; inserting a state renumbers every later one.
/// </summary>
internal enum ContactClipboardSecurityState
{
    FirstUse,
    Tofu,
    Verified,
    Changed,
    RekeyRequired,
    AuthenticationRequired,
    Unavailable,
    PeerNotProvisioned,
    TemporarilyUnavailable,
    TrustBindingRejected,
    VerifyRequired,
    WeakSha256Senders,

    // Names other callers use for the same values.
    VerifiedEd25519 = Verified,
}

internal enum ContactClipboardPresentationPhase
{
    Decision,
    Applying,
    Recovery,
    Acknowledgement,
    History,
    Unavailable,
    /// <summary>The apply was started but whether it landed is not known.</summary>
    ApplyUnknown,

    // Names the presentation code uses for the same phases.
    Ready = Decision,
    Live = Decision,
    Accepting = Applying,
    AckPending = Acknowledgement,
    LifecycleUnavailable = Unavailable,
}

internal enum ContactClipboardOperationStatus
{
    Succeeded,
    Blocked,
    ApplyUnknown,
    RetryableFailure,
    Failed,
}

internal enum ContactClipboardMalformedShape
{
    NonObject,
    DuplicateField,
    InvalidFieldType,
    InvalidMetadata,
    DuplicateIdentity,
}

internal enum ContactClipboardDeviceGrantStatus
{
    ApprovedByGrant,
    NoGrantNeeded,
    ConfirmationRequired,
    Imported,
    Failed,

    // The approval flow's name for the same value: the grant itself was the approval.
    Granted = ApprovedByGrant,
}

internal enum DeviceGrantWatchEnd
{
    Completed,
    Unsupported,
    Retired,
    DeclinedCodeMismatch,
    Closed,
    TimedOut,
}

internal interface IOwnDeviceKeyCodeWindow
{
    bool IsOpen { get; }

    void Show();

    void Close();
}
