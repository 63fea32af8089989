namespace VellaTor.Core.Clipboard;

/// <summary>Whether a clipboard event may be used under the signed-in account principal.</summary>
public enum ClipboardAccountPrincipalDecision
{
    Allow,
    Allowed,
    AllowAndPersistOwner,
    DenyOwnerMismatch,
    DenyUnverified,
    ServerIdentityUnknown,
    SessionIdentityUnknown,
}

/// <summary>The desktop clipboard family a native adapter targets.</summary>
public enum ClipboardNativePlatform
{
    Windows,
    MacOs,
    Linux,
}

/// <summary>What to do after the relay refused a clipboard publish as conflicting.</summary>
public enum ClipboardPublishConflictResolution
{
    RetryWithFreshBody,
    RetryWhenSenderReady,
    SuppressUntilClipboardChanges,
}

/// <summary>Whether a remote clipboard event has reached the local clipboard.</summary>
public enum LocalClipboardDeliveryState
{
    Unknown,
    Waiting,
    Applied,
}

/// <summary>How a plaintext clipboard event is treated while end-to-end policy is known or not.</summary>
public enum PlaintextClipboardEventDecision
{
    AcceptLegacy,
    HoldUntilPolicyConfirmed,
    RejectE2ePlaintext,
}
