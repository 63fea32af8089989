namespace VellaTor.Agent;

/// <summary>
/// The user-/operator-visible lines and failure-reporting strings of the one-shot folder command,
/// bundled into one immutable record.
/// </summary>
internal sealed record OneShotFolderCommand(
    string InvalidFolderMessage,
    string NotBoundMessage,
    string ResidentMessage,
    string FailureMessagePrefix,
    string FailureSummary,
    string TelemetryDomain,
    string TelemetryFingerprint,
    string ProcessFingerprint);
