using VellaTor.Core.Paths;
using VellaTor.Core.Sync;

namespace VellaTor.Launcher.Cross.State;

/// <summary>A folder's preserved-local listing as the review reads it: the preserved relative paths.</summary>
public interface IPreservedLocalListing
{
    IReadOnlyList<string> RelativePaths { get; }
}

/// <summary>
/// What the kept-local-copies review shows: each folder's preserved local copies, and the folders
/// whose list could not be read.
/// </summary>
public sealed record PreservedLocalPresentation(
    IReadOnlyList<PreservedLocalPresentedEntry> Entries,
    IReadOnlyList<string> UnreadableFolders)
{
    public bool HasAnythingToReport => Entries.Count > 0 || UnreadableFolders.Count > 0;

    /// <summary>
    /// Reads the listing of every folder whose root exists (each root once) from the folder's
    /// service directory; a null listing counts as unreadable. Paths that could leave the root are
    /// dropped.
    /// </summary>
    public static PreservedLocalPresentation Build(
        IReadOnlyList<(string DisplayName, string LocalPath)> folders,
        Func<string, IPreservedLocalListing?> tryReadListing,
        Func<string, bool> directoryExists)
    {
        var entries = new List<PreservedLocalPresentedEntry>();
        var unreadable = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (displayName, localPath) in folders)
        {
            if (string.IsNullOrWhiteSpace(localPath) || !seen.Add(localPath) || !directoryExists(localPath))
                continue;
            var serviceRoot = SyncPathSafety.ResolveServiceDirectoryPath(localPath);
            var listed = tryReadListing(serviceRoot);
            if (listed is null)
            {
                unreadable.Add(displayName);
                continue;
            }
            entries.AddRange(listed.RelativePaths
                .Where(PreservedLocalResolution.IsSafeRelativePath)
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal)
                .Select(relative => new PreservedLocalPresentedEntry(relative, localPath, serviceRoot, displayName)));
        }
        return new PreservedLocalPresentation(entries, unreadable);
    }
}
