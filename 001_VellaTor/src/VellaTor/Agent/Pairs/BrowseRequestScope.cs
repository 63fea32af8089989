using VellaTor.Agent.RemoteAccess;

namespace VellaTor.Agent.Pairs;

/// <summary>
/// The roots one browse request may see. A request without a folder id comes from the owner's
/// own-account picker and sees every approved root. A folder-scoped request sees only the local
/// root this device pairs with that folder id (narrowed to the scope subfolder when one is
/// given), together with that folder's exclude patterns.
/// </summary>
internal sealed record BrowseRequestScope(IReadOnlyList<string> Roots, bool FolderScoped, string? ExcludePatterns)
{
    public const string NotSyncedHere = "This folder is not synced on this device.";

    public static BrowseRequestScope? Resolve(
        string? folderId,
        string? scope,
        IEnumerable<string> approvedRoots,
        IReadOnlyDictionary<string, BrowseFolderRoot> folderRootLookup,
        out string? refusal)
    {
        refusal = null;
        if (string.IsNullOrWhiteSpace(folderId))
            return new BrowseRequestScope(approvedRoots.Select(Path.GetFullPath).ToList(), false, null);
        if (!folderRootLookup.TryGetValue(folderId, out var root) || string.IsNullOrWhiteSpace(root.Path))
        {
            refusal = NotSyncedHere;
            return null;
        }
        var rootPath = Path.GetFullPath(root.Path);
        var trimmedScope = scope?.Trim().Trim('/') ?? string.Empty;
        if (trimmedScope.Length > 0)
        {
            // The scope must be a real folder inside the paired root; anything else is refused
            // rather than widened to the whole root.
            var scoped = RootedPathGuard.ResolveExistingPath(rootPath, trimmedScope, out _);
            if (scoped is null || !Directory.Exists(scoped))
            {
                refusal = NotSyncedHere;
                return null;
            }
            rootPath = scoped;
        }
        return new BrowseRequestScope([rootPath], true, root.ExcludePatterns);
    }
}
