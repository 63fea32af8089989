using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace VellaTor.Agent;

/// <summary>
/// Which on-disk spellings an upload may act on. Mac "safe save" temporaries (NSDocument's
/// <c>name.sb-xxxxxxxx-XXXXXX</c> files and the "(A Document Being Saved By …)" folders) that local
/// state does not track are skipped while fresh: the app renames them over the real file a moment
/// later. On case-insensitive volumes a path that differs from a tracked path only in letter case
/// is the same file under the tracked spelling, unless the user renamed it on purpose (an explicit
/// case rename, later confirmed by the relay's receipt).
/// </summary>
internal static partial class LocalSavePathPolicy
{
    /// <summary>A temporary still present after this long was left behind, and syncs like any file.</summary>
    public static readonly TimeSpan TemporaryStaleAfter = TimeSpan.FromMinutes(10);

    private static readonly ConcurrentDictionary<(string Root, string NewPath), string> ExplicitCaseRenames = new();

    [GeneratedRegex(@"\.sb-[0-9a-f]{8}-[0-9A-Za-z]{6}$", RegexOptions.CultureInvariant)]
    private static partial Regex SafeSaveName();

    [GeneratedRegex(@"^\(A Document Being Saved By .+\)$", RegexOptions.CultureInvariant)]
    private static partial Regex SafeSaveFolder();

    public static bool IsNewMacSaveTemporary(string fullPath, string rootFolder, LocalStateStore stateStore, DateTimeOffset? nowUtc)
    {
        if (!TryRelative(rootFolder, fullPath, out var relative)) return false;
        var segments = relative.Split('/');
        if (!SafeSaveName().IsMatch(segments[^1]) && !segments.Any(segment => SafeSaveFolder().IsMatch(segment))) return false;
        if (stateStore.Get(relative) is not null) return false;
        var info = new FileInfo(fullPath);
        var written = info.Exists ? info.LastWriteTimeUtc : Directory.Exists(fullPath) ? Directory.GetLastWriteTimeUtc(fullPath) : (DateTime?)null;
        return written is null || (nowUtc ?? DateTimeOffset.UtcNow) - new DateTimeOffset(written.Value, TimeSpan.Zero) < TemporaryStaleAfter;
    }

    /// <summary>
    /// A rename that moves a file into a new temporary (the original set aside during a safe
    /// save) or shuffles between temporaries. A temporary landing on the real name is not one: the
    /// destination is an ordinary change.
    /// </summary>
    public static bool IsNewMacSaveTemporaryRename(string oldFullPath, string newFullPath, string rootFolder, LocalStateStore stateStore)
        => IsNewMacSaveTemporary(newFullPath, rootFolder, stateStore, null);

    /// <summary>Remembers a case-only rename the user made, so the new spelling is not folded back into the tracked one.</summary>
    public static void ObserveExplicitCaseRename(string oldFullPath, string newFullPath, string rootFolder, LocalStateStore stateStore)
    {
        if (!TryRelative(rootFolder, oldFullPath, out var oldRelative) || !TryRelative(rootFolder, newFullPath, out var newRelative)
            || oldRelative == newRelative || !string.Equals(oldRelative, newRelative, StringComparison.OrdinalIgnoreCase)
            || stateStore.Get(oldRelative) is null) return;
        ExplicitCaseRenames[(rootFolder, newRelative)] = oldRelative;
    }

    /// <summary>
    /// The path under the tracked spelling when <paramref name="fullPath"/> is a case alias of a
    /// tracked file on a case-insensitive volume (both spellings open the same file, only one is
    /// listed); otherwise the path itself.
    /// </summary>
    public static string ResolveTrackedCaseAlias(string fullPath, string rootFolder, LocalStateStore stateStore)
        => FindTrackedAlias(fullPath, rootFolder, stateStore) is { } alias && Classify(fullPath, alias.FullPath) == AliasOnDisk.SameFile
            ? alias.FullPath
            : fullPath;

    /// <summary>A tracked case variant exists but cannot stand for this path: the tracked spelling is gone from disk, so a rename must settle first.</summary>
    public static bool HasUnresolvedTrackedCaseAlias(string fullPath, string rootFolder, LocalStateStore stateStore)
        => FindTrackedAlias(fullPath, rootFolder, stateStore) is { } alias && Classify(fullPath, alias.FullPath) == AliasOnDisk.TrackedSpellingGone;

    /// <summary>An accepted case rename onto this spelling whose source spelling is still held in quarantine.</summary>
    public static bool HasHeldAcceptedCaseSource(string fullPath, string rootFolder, LocalStateStore stateStore, Func<string, bool> isHeld)
        => TryRelative(rootFolder, fullPath, out var relative)
           && stateStore.ListAcceptedCaseSources(relative, 17).Any(isHeld);

    /// <summary>
    /// The relay accepted a local case-only rename: once the source still verifies, the baseline
    /// moves to the new spelling (or the old spelling's row retires) and the rename-source holds
    /// of the old spelling are released.
    /// </summary>
    public static void ApplyAcceptedCaseReceipt(string oldFullPath, string newFullPath, string rootFolder, LocalStateStore stateStore,
        AuthorizationMutationQuarantineStore quarantine, string receipt, int sourceVersion, string sourceHash, Func<bool> verifySource)
    {
        if (!TryRelative(rootFolder, oldFullPath, out var oldRelative) || !TryRelative(rootFolder, newFullPath, out var newRelative)) return;
        if (quarantine.TryCompleteLocalCaseRenameSource(oldRelative, newRelative, receipt,
                () => verifySource()
                      && (stateStore.RebindCaseBaseline(oldRelative, newRelative, sourceVersion, sourceHash, verifiedMove: true)
                          || stateStore.TryRetireCaseSpelling(oldRelative, newRelative, sourceVersion, sourceHash)),
                false))
        {
            ExplicitCaseRenames.TryRemove((rootFolder, newRelative), out _);
        }
    }

    private static (string Relative, string FullPath)? FindTrackedAlias(string fullPath, string rootFolder, LocalStateStore stateStore)
    {
        if (!TryRelative(rootFolder, fullPath, out var relative) || stateStore.Get(relative) is not null) return null;
        var variant = stateStore.FindCaseVariant(relative);
        if (variant is null
            || ExplicitCaseRenames.TryGetValue((rootFolder, relative), out var renamedFrom) && renamedFrom == variant
            || stateStore.FindAcceptedCaseDestination(variant) == relative) return null;
        return (variant, Path.Combine(rootFolder, variant.Replace('/', Path.DirectorySeparatorChar)));
    }

    private enum AliasOnDisk { DistinctFiles, SameFile, TrackedSpellingGone }

    /// <summary>
    /// Both names listed: two files (case-sensitive volume). Only the tracked name listed: the path is
    /// an alias of it. Only the observed name listed: the tracked spelling was renamed away.
    /// </summary>
    private static AliasOnDisk Classify(string fullPath, string aliasFullPath)
    {
        var parent = Path.GetDirectoryName(aliasFullPath);
        var names = parent is not null && Directory.Exists(parent)
            ? Directory.EnumerateFileSystemEntries(parent).Select(Path.GetFileName).ToHashSet(StringComparer.Ordinal)
            : [];
        var tracked = names.Contains(Path.GetFileName(aliasFullPath));
        return tracked && names.Contains(Path.GetFileName(fullPath)) ? AliasOnDisk.DistinctFiles
            : tracked ? AliasOnDisk.SameFile
            : AliasOnDisk.TrackedSpellingGone;
    }

    private static bool TryRelative(string rootFolder, string fullPath, out string relative)
    {
        relative = Path.GetRelativePath(Path.GetFullPath(rootFolder), Path.GetFullPath(fullPath)).Replace('\\', '/');
        return relative != "." && relative != ".." && !relative.StartsWith("../", StringComparison.Ordinal) && !Path.IsPathRooted(relative);
    }
}
