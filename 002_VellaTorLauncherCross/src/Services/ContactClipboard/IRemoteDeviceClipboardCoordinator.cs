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
}

internal enum ContactClipboardPresentationPhase
{
    Decision,
    Applying,
    Recovery,
    Acknowledgement,
    History,
    Unavailable,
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
