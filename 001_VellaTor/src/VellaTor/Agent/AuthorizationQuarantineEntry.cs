namespace VellaTor.Agent;

/// <summary>
/// One local mutation held back because it happened while this device was not authorized to
/// publish: the path, what kind of mutation it was ("watcher-create", "rename-source-delete", ...)
/// and, for renames, the other path. The content fields identify the bytes that were held.
/// Incarnation changes when the path's hold is replaced by a new one; Revision advances on every
/// update of the same hold.
/// </summary>
internal sealed record AuthorizationQuarantineEntry(
    string RelativePath,
    string MutationKind,
    string? RelatedPath,
    string? ContentHash,
    long SizeBytes,
    long? LastWriteTicks,
    long Incarnation,
    long Revision);
