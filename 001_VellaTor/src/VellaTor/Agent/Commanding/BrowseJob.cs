namespace VellaTor.Agent.Commanding;

/// <summary>
/// One remote browse request the relay hands to this device: what to do ("list", "fetch",
/// "mkdir", "rename", "delete", ...), on which path, and for a folder-scoped request the folder
/// and scope it is confined to. An answer after ExpiresAtUtc has no reader any more.
/// </summary>
internal sealed class BrowseJob
{
    public required string RequestId { get; init; }
    public string? Kind { get; init; }
    public string? Path { get; init; }
    public string? NewName { get; init; }
    public string? FolderId { get; init; }
    public string? Scope { get; init; }
    public DateTimeOffset ExpiresAtUtc { get; init; }
}

/// <summary>
/// Creating folders over remote browse is allowed only from the owner's own-account picker; a
/// request scoped to a shared folder may read but not create.
/// </summary>
internal static class BrowseMkdirPolicy
{
    public const string FolderScopedRefusal = "Creating folders is not allowed in a shared folder view.";

    /// <summary>The refusal for a folder-scoped request, or null when mkdir may proceed.</summary>
    public static string? Refusal(string? folderId)
        => string.IsNullOrWhiteSpace(folderId) ? null : FolderScopedRefusal;
}
