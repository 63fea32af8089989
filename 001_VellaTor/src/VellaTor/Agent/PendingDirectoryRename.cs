namespace VellaTor.Agent;

/// <summary>
/// A local empty-folder rename that could not yet be pushed losslessly. The
/// observation fingerprint lets the Agent replace stale work for the same
/// local item while preserving a true A -> B -> A history.
/// </summary>
internal sealed record PendingDirectoryRename(
    long Id,
    string Source,
    string Destination,
    string Observation);
