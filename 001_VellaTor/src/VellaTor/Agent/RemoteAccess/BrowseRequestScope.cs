namespace VellaTor.Agent.RemoteAccess;

/// <summary>
/// What one browse request may reach: the roots it resolves against, whether it is folder-scoped (a member of a
/// shared folder browsing that folder) and that folder's exclude patterns.
/// </summary>
internal sealed record BrowseRequestScope(IReadOnlyList<string> Roots, bool FolderScoped, string? ExcludePatterns)
{
    private const string FolderScope = "folder";

    /// <summary>
    /// A request naming a folder id reaches only that folder's root on this device; one without reaches the
    /// device's approved roots (the own-account picker). A request that asks for folder scope without a folder
    /// id, or names a folder not synced here, is refused: null with <paramref name="refusal"/> set.
    /// </summary>
    public static BrowseRequestScope? Resolve(
        string? folderId,
        string? scope,
        IEnumerable<string> approvedRoots,
        IReadOnlyDictionary<string, BrowseFolderRoot> folderRootLookup,
        out string? refusal)
    {
        refusal = null;
        if (string.IsNullOrWhiteSpace(folderId))
        {
            if (string.Equals(scope, FolderScope, StringComparison.OrdinalIgnoreCase))
            {
                refusal = "This shared folder is not available on this device.";
                return null;
            }

            return new BrowseRequestScope(approvedRoots.ToList(), FolderScoped: false, ExcludePatterns: null);
        }

        if (!folderRootLookup.TryGetValue(folderId, out var root) || string.IsNullOrWhiteSpace(root.Path))
        {
            refusal = "This shared folder is not synced on this device.";
            return null;
        }

        return new BrowseRequestScope([root.Path], FolderScoped: true, root.ExcludePatterns);
    }
}
