namespace VellaTor.Core.Trash;

/// <summary>One indexed trash entry: the retained bytes of a file and what displaced them.</summary>
public sealed record LocalTrashItem(
    string Id,
    string RelativePath,
    TrashReason Reason,
    int? ServerVersion,
    long SizeBytes,
    DateTimeOffset CapturedAtUtc,
    string Source,
    string PayloadPath,
    string? EntryKind,
    DateTimeOffset? VersionCreatedAtUtc,
    string? AuthorLabel,
    string? AuthorScope,
    string? ActorLabel,
    string? ActorScope);
