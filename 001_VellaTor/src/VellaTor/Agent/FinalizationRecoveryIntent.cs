namespace VellaTor.Agent;

/// <summary>
/// The recovery.json a download finalization leaves in its workspace before it replaces a local
/// file: the path being replaced, where the replaced bytes were preserved (one entry under the
/// namespace's replaced folder), and the hash the staged replacement should have.
/// </summary>
internal sealed record FinalizationRecoveryIntent(
    string RelativePath,
    string PreservedRelativePath,
    string? ExpectedHash);
