namespace VellaTor.Core.Trash;

/// <summary>Attribution of the version a trash entry holds: what kind of displacement, and who wrote or acted.</summary>
public sealed record TrashVersionInfo(
    string? EntryKind,
    DateTimeOffset? VersionCreatedAtUtc,
    string? AuthorLabel,
    string? AuthorScope,
    string? ActorLabel,
    string? ActorScope)
{
    /// <summary>
    /// Fills in <paramref name="entryKind"/> where the attribution has none. Without attribution a
    /// default kind still yields an entry; without either there is nothing to record.
    /// </summary>
    public static TrashVersionInfo? WithDefaultEntryKind(TrashVersionInfo? info, string? entryKind)
    {
        if (info is null)
            return entryKind is null ? null : new TrashVersionInfo(entryKind, null, null, null, null, null);
        return info.EntryKind is null && entryKind is not null ? info with { EntryKind = entryKind } : info;
    }
}
