using System.Collections.Concurrent;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// Case-variant guard for case-sensitive hosts: finds on-disk siblings whose names fold to the same
/// identity as a candidate path, using a parent listing cached per directory modification time.
/// </summary>
internal static class LocalCaseVariantGuard
{
    private const int MaxCachedDirectories = 16384;

    /// <summary>
    /// Directory mtimes are coarse. A listing taken less than 1 s after the mtime may have missed a
    /// change stamped with that same mtime, so such a listing is reused for only 100 ms.
    /// </summary>
    private static readonly TimeSpan RacyWindow = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan RelistInterval = TimeSpan.FromMilliseconds(100);
    private static readonly Func<string, IEnumerable<string>> DefaultEnumerateEntries = directory =>
        Directory.EnumerateFileSystemEntries(directory);
    private static readonly ConcurrentDictionary<string, (DateTime MTimeUtc, DateTime ListedUtc, Dictionary<string, List<string>> ByIdentity)> Listings = new(StringComparer.Ordinal);

    /// <summary>
    /// Returns the relative path of the single on-disk sibling of <paramref name="relativePath"/>
    /// whose name folds to the same identity but is spelled differently, when the exact name itself
    /// is absent and that sibling is a file; otherwise <c>null</c>. Only active on case-sensitive hosts.
    /// </summary>
    public static string? FindOnDiskRespelling(string rootFolder, string relativePath)
    {
        if (!IsEnabled())
        {
            return null; // case-variant names cannot coexist on a case-insensitive host
        }

        // Relative paths use '/' whatever the host separator.
        var slash = relativePath.LastIndexOf('/');
        var parent = slash < 0 ? string.Empty : relativePath[..slash];
        var name = slash < 0 ? relativePath : relativePath[(slash + 1)..];

        var siblings = ListSiblings(rootFolder, parent, name, UtcNow());
        // This also catches the fallback result: an unreadable directory or an unmatched name
        // yields just the name, which means no respelling.
        if (siblings.Contains(name, StringComparer.Ordinal))
        {
            return null; // already the exact current name: nothing to rename
        }

        var respellings = siblings.Where(sibling => !string.Equals(sibling, name, StringComparison.Ordinal)).ToList();
        // For example, with siblings "Report.txt" and "REPORT.txt" for name "report.txt", two
        // remain, so the result is null.
        if (respellings.Count is not 1)
        {
            return null; // none, or several: no single rename candidate to name — report only the unambiguous case
        }

        var relativeRespelling = parent.Length == 0 ? respellings[0] : $"{parent}/{respellings[0]}";
        if (!File.Exists(Path.Combine(rootFolder, relativeRespelling.Replace('/', Path.DirectorySeparatorChar))))
        {
            return null; // only an existing file respelling counts
        }

        return relativeRespelling;
    }

    /// <summary>Exists only for snapshot tests of the bounded-root cache.</summary>
    internal static bool HasCachedListing(string directory)
        => Listings.ContainsKey(directory);

    /// <summary>Exists only to simulate a case-sensitive host.</summary>
    internal static Func<bool> IsEnabled { get; set; }
        = () => SyncRootOverlapPolicy.PathsAreCaseSensitive;

    /// <summary>Exists only to make the bounded listing snapshot deterministic.</summary>
    internal static Func<string, IEnumerable<string>> EnumerateEntries { get; set; }
        = DefaultEnumerateEntries;

    /// <summary>Exists only to make the listing clock deterministic.</summary>
    internal static Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    /// <summary>
    /// Returns a sibling of <paramref name="relativePath"/> that folds to the same name identity while
    /// being a distinct tracked path (or <c>null</c>) — see CaseVariantCollision, the authority this
    /// delegates to. <paramref name="freshAfter"/> is a read fence: a cached parent listing taken
    /// before it is re-listed.
    /// </summary>
    public static string? FindSyncingVariant(
        string rootFolder,
        string relativePath,
        Func<string, bool> isTracked,
        DateTime? freshAfter = null)
        => FindSyncingVariant(rootFolder, relativePath, isTracked, freshAfter, null);

    /// <summary>
    /// Consults the watcher's parent-folder snapshot when one is available and no read fence is
    /// requested; missing coverage falls back to the mtime-cached enumeration.
    /// </summary>
    public static string? FindSyncingVariant(
        string rootFolder,
        string relativePath,
        Func<string, bool> isTracked,
        DateTime? freshAfter,
        LocalFolderScanSnapshot? folderScanSnapshot)
    {
        // The snapshot is skipped when a read fence is requested or when tests have replaced the
        // enumerator, so those paths always enumerate.
        var useSnapshot = freshAfter is null
            && folderScanSnapshot is not null
            && ReferenceEquals(EnumerateEntries, DefaultEnumerateEntries);
        return CaseVariantCollision.FindSyncingVariant(
            relativePath,
            listCandidates: (parent, name) =>
            {
                if (useSnapshot)
                {
                    var absoluteParent = parent.Length == 0
                        ? rootFolder
                        : Path.Combine(rootFolder, parent.Replace('/', Path.DirectorySeparatorChar));
                    // If the snapshot does not cover this parent, the code falls back to the
                    // cached enumeration.
                    if (folderScanSnapshot!.TryListCaseVariantSiblings(
                            absoluteParent,
                            name,
                            out var snapshotCandidates))
                    {
                        return snapshotCandidates;
                    }
                }

                return ListSiblings(rootFolder, parent, name, freshAfter);
            },
            isTracked: isTracked);
    }

    /// <summary>
    /// The entries of <paramref name="parent"/> whose CaseVariantCollision name identity equals that of
    /// <paramref name="name"/>, in their exact on-disk spellings. The listing is cached per directory
    /// and parent mtime; a listing taken within <see cref="RacyWindow"/> of the mtime is served only
    /// while younger than <see cref="RelistInterval"/> and not older than <paramref name="freshAfter"/>.
    /// An unreadable directory, or no match, yields just <paramref name="name"/>.
    /// </summary>
    private static IReadOnlyCollection<string> ListSiblings(
        string rootFolder, string parent, string name, DateTime? freshAfter)
    {
        var absoluteDirectory = parent.Length == 0
            ? rootFolder
            : Path.Combine(rootFolder, parent.Replace('/', Path.DirectorySeparatorChar));
        DateTime directoryMTime;
        try
        {
            // A missing directory does not throw here. The enumeration below then fails and yields
            // just the name.
            directoryMTime = Directory.GetLastWriteTimeUtc(absoluteDirectory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new[] { name }; // unreadable directory: nothing else to judge
        }

        // A cached listing is reused only while the mtime is unchanged. It also must either have
        // been taken at least 1 s after that mtime, or be under 100 ms old and not older than
        // freshAfter. For example, with an mtime of 10:00:00.000 and a listing at 10:00:00.400,
        // the listing is served only until 10:00:00.500.
        if (!(Listings.TryGetValue(absoluteDirectory, out var cached)
            && cached.MTimeUtc == directoryMTime
            && (cached.ListedUtc - directoryMTime >= RacyWindow
                || (UtcNow() - cached.ListedUtc < RelistInterval
                    && !(freshAfter is { } bound && cached.ListedUtc < bound)))))
        {
            // The timestamp is taken before enumerating, so a listing is never stamped later than
            // what it read.
            var listedAt = UtcNow();
            var byIdentity = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var entry in EnumerateEntries(absoluteDirectory))
                {
                    var sibling = Path.GetFileName(entry);
                    if (!byIdentity.TryGetValue(CaseVariantCollision.NameIdentity(sibling), out var list))
                    {
                        byIdentity[CaseVariantCollision.NameIdentity(sibling)] = list = new List<string>();
                    }

                    list.Add(sibling);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new[] { name };
            }

            cached = (directoryMTime, listedAt, ByIdentity: byIdentity);
            // When the cache is full, the whole cache is dropped before inserting, which caps it
            // at 16384 directories.
            if (Listings.Count >= MaxCachedDirectories)
            {
                Listings.Clear(); // bounded: start over when the cache fills
            }

            // Concurrent callers may each list the same directory; the last store wins.
            Listings[absoluteDirectory] = cached;
        }

        if (!cached.ByIdentity.TryGetValue(CaseVariantCollision.NameIdentity(name), out var bucket))
        {
            return new[] { name }; // the caller's own spelling always survives
        }

        // This is the cached list itself, shared with later calls.
        return bucket;
    }
}
