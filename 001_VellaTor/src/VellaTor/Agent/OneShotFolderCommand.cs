namespace VellaTor.Agent;

/// <summary>
/// The user-/operator-visible lines and failure-reporting strings of the one-shot folder command,
/// bundled into one immutable record.
/// </summary>
internal sealed record OneShotFolderCommand(
    string UsageLine,
    string NotBoundLine,
    string LockHeldLine,
    string FailedLine,
    string FailureMessage,
    string FailureCategory,
    string FailureFingerprint,
    string FailureStage);
