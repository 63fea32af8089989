namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>What an incoming offer's apply journal says must happen next.</summary>
internal enum ContactClipboardRecoveryAction
{
    /// <summary>The content landed here; only the acknowledgement is still owed.</summary>
    RetryAcknowledgement,
    /// <summary>The apply started but whether it landed cannot be told.</summary>
    ObservableApplyUnknown,
}
