namespace VellaTor.Agent.RemoteAccess;

/// <summary>
/// Remote folder creation is for the device owner's own picker only: a request scoped to a shared folder may
/// read, never write.
/// </summary>
internal static class BrowseMkdirPolicy
{
    /// <summary>The refusal for a folder-scoped request; null when the request may create a folder.</summary>
    public static string? Refusal(string? folderId) =>
        string.IsNullOrWhiteSpace(folderId)
            ? null
            : "Creating folders is not allowed when browsing a shared folder.";
}
