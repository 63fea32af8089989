using VellaTor.Core.Paths;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Where a starter or joined folder may go without landing on a signed-out account's folder. A
/// folder root is bound to its relay folder by the "folder-id" file in its service directory.
/// </summary>
internal static class StarterFolderPlacement
{
    /// <summary>The chosen path; when it was moved off a parked folder, the path and folder left behind.</summary>
    public sealed record Placement(string FolderPath, bool Relocated = false, string? LeftBehindPath = null,
        string? LeftBehindFolderId = null, string? ResumedFolderId = null);

    public static bool SamePath(string? a, string? b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        return string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The relay folder id the root is bound to on disk, or null.</summary>
    public static string? ReadBinding(string? folderRoot)
    {
        if (string.IsNullOrWhiteSpace(folderRoot)) return null;
        try
        {
            var file = Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(folderRoot), "folder-id");
            if (!File.Exists(file)) return null;
            var id = File.ReadAllText(file).Trim();
            return id.Length == 0 ? null : id;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    public static IReadOnlySet<string> ParkedFolderIds(IEnumerable<AccountFolderBinding> bindings) =>
        bindings.Select(b => b.Folder.FolderId).Where(id => !string.IsNullOrWhiteSpace(id)).ToHashSet(StringComparer.Ordinal);

    /// <summary>Parked folders of accounts other than <paramref name="userId"/>.</summary>
    public static IReadOnlySet<string> OtherAccountsParkedFolderIds(IEnumerable<AccountFolderBinding> bindings, string? userId) =>
        ParkedFolderIds(bindings.Where(b => !string.Equals(b.OwnerUserId, userId, StringComparison.Ordinal)));

    /// <summary>Other accounts' parked folders that are not also live here.</summary>
    public static IReadOnlySet<string> PreviousAccountFolderIds(IEnumerable<AccountFolderBinding> bindings, string? userId,
        IEnumerable<string> liveFolderIds)
    {
        var live = liveFolderIds.ToHashSet(StringComparer.Ordinal);
        return OtherAccountsParkedFolderIds(bindings, userId).Where(id => !live.Contains(id)).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>The path is still bound on disk to one of <paramref name="folderIds"/> (other than <paramref name="exceptFolderId"/>).</summary>
    public static bool HoldsPreviousAccountsFolder(string path, IReadOnlySet<string> folderIds, out string? folderId,
        string? exceptFolderId = null)
    {
        folderId = ReadBinding(path);
        if (folderId is not null && folderIds.Contains(folderId)
            && !string.Equals(folderId, exceptFolderId, StringComparison.Ordinal))
            return true;
        folderId = null;
        return false;
    }

    /// <summary>
    /// A signed-out account's folder at, inside or around the picked path that is not live here,
    /// or null when none is.
    /// </summary>
    public static string? PreviousAccountFolderAround(string pickedPath, IEnumerable<AccountFolderBinding> bindings,
        IReadOnlySet<string> otherAccountsFolderIds, string? takingFolderId, IEnumerable<string> livePaths)
    {
        var live = livePaths.ToArray();
        return bindings
            .Where(b => otherAccountsFolderIds.Contains(b.Folder.FolderId)
                && !string.Equals(b.Folder.FolderId, takingFolderId, StringComparison.Ordinal)
                && !live.Any(path => SamePath(path, b.Folder.LocalPath))
                && (SamePath(b.Folder.LocalPath, pickedPath) || IsUnder(b.Folder.LocalPath, pickedPath) || IsUnder(pickedPath, b.Folder.LocalPath))
                && string.Equals(ReadBinding(b.Folder.LocalPath), b.Folder.FolderId, StringComparison.Ordinal))
            .Select(b => b.Folder.LocalPath)
            .FirstOrDefault();
    }

    /// <summary>Other accounts' parked folder paths still bound on disk and not live here: left unsynced.</summary>
    public static IReadOnlyList<string> LeftBehindFolders(IEnumerable<AccountFolderBinding> bindings, string? userId,
        IEnumerable<FolderEntry> liveFolders)
    {
        var live = liveFolders.ToArray();
        return bindings
            .Where(b => !string.Equals(b.OwnerUserId, userId, StringComparison.Ordinal)
                && !live.Any(f => SamePath(f.LocalPath, b.Folder.LocalPath))
                && string.Equals(ReadBinding(b.Folder.LocalPath), b.Folder.FolderId, StringComparison.Ordinal))
            .Select(b => b.Folder.LocalPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>The default path, or a fresh one beside it when a parked folder holds the default.</summary>
    public static Placement Resolve(string defaultFolder, IReadOnlySet<string> parkedFolderIds, string? folderId)
    {
        if (!HoldsPreviousAccountsFolder(defaultFolder, parkedFolderIds, out var heldBy, folderId))
            return new Placement(defaultFolder);
        var fresh = LauncherHelpers.GetUniqueFolderPath(defaultFolder, path => Directory.Exists(path) || File.Exists(path));
        return new Placement(fresh, true, defaultFolder, heldBy);
    }

    /// <summary>
    /// The first-run folder: this account's own parked starter when it is still bound on disk (and
    /// resuming is allowed), else the default, moved beside it when a previous account's folder or a
    /// rejected candidate holds it.
    /// </summary>
    public static Placement ResolveStarter(string defaultFolder, string? userId, IEnumerable<AccountFolderBinding> bindings,
        IReadOnlySet<string> previousAccountFolderIds, IReadOnlySet<string>? rejectedPaths, bool allowOwnedResume)
    {
        var list = bindings.ToArray();
        if (allowOwnedResume && !string.IsNullOrWhiteSpace(userId))
        {
            var own = list.LastOrDefault(b => string.Equals(b.OwnerUserId, userId, StringComparison.Ordinal)
                && b.Folder.StarterFolder
                && !IsRejected(b.Folder.LocalPath, rejectedPaths)
                && string.Equals(ReadBinding(b.Folder.LocalPath), b.Folder.FolderId, StringComparison.Ordinal));
            if (own is not null) return new Placement(own.Folder.LocalPath, ResumedFolderId: own.Folder.FolderId);
        }
        if (!IsRejected(defaultFolder, rejectedPaths)
            && !HoldsPreviousAccountsFolder(defaultFolder, previousAccountFolderIds, out _))
            return new Placement(defaultFolder);
        HoldsPreviousAccountsFolder(defaultFolder, previousAccountFolderIds, out var heldBy);
        var fresh = LauncherHelpers.GetUniqueFolderPath(defaultFolder, path =>
            Directory.Exists(path) || File.Exists(path) || IsRejected(path, rejectedPaths));
        return heldBy is null
            ? new Placement(fresh)
            : new Placement(fresh, true, defaultFolder, heldBy);
    }

    /// <summary>The folder's name as the relay shows it: the last segment of its path.</summary>
    public static string StarterDisplayName(string folderPath)
    {
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(folderPath));
        return string.IsNullOrWhiteSpace(name) ? folderPath : name;
    }

    private static bool IsRejected(string path, IReadOnlySet<string>? rejectedPaths) =>
        rejectedPaths is not null && rejectedPaths.Any(rejected => SamePath(rejected, path));

    private static bool IsUnder(string path, string ancestor)
    {
        var root = Normalize(ancestor) + Path.DirectorySeparatorChar;
        return Normalize(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalize(string path)
    {
        try
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path.Trim();
        }
    }
}

/// <summary>Checks that a starter placement is a private destination this account may create and activate.</summary>
internal static class StarterFolderDestination
{
    /// <summary>
    /// The candidate when its parent exists (or can be created) and neither it nor an ancestor is a
    /// link to elsewhere; false otherwise.
    /// </summary>
    public static bool TryCreate(StarterFolderPlacement.Placement candidate, out StarterFolderPlacement.Placement destination)
    {
        destination = candidate;
        try
        {
            var full = Path.GetFullPath(candidate.FolderPath);
            var parent = Path.GetDirectoryName(full);
            if (string.IsNullOrEmpty(parent)) return false;
            Directory.CreateDirectory(parent);
            return !HasLinkedComponent(full);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Still safe to activate: no link on the way, and the root is bound to nothing, to the new
    /// folder, or to this account's own resumed folder — never to another account's parked folder.
    /// </summary>
    public static bool IsReadyForActivation(StarterFolderPlacement.Placement placement, string? userId,
        IEnumerable<AccountFolderBinding> bindings, string? createdFolderId = null)
    {
        if (HasLinkedComponent(placement.FolderPath)) return false;
        var bound = StarterFolderPlacement.ReadBinding(placement.FolderPath);
        if (bound is null) return true;
        if (string.Equals(bound, createdFolderId, StringComparison.Ordinal)
            || string.Equals(bound, placement.ResumedFolderId, StringComparison.Ordinal))
            return true;
        return !bindings.Any(b => string.Equals(b.Folder.FolderId, bound, StringComparison.Ordinal)
            && !string.Equals(b.OwnerUserId, userId, StringComparison.Ordinal));
    }

    private static bool HasLinkedComponent(string path)
    {
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            if ((Directory.Exists(current) || File.Exists(current))
                && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                return true;
        }
        return false;
    }
}

/// <summary>Why no starter folder could be placed.</summary>
internal sealed class StarterFolderPlacementException(StarterFolderPlacementFailureReason reason, string message)
    : Exception(message)
{
    public StarterFolderPlacementFailureReason Reason { get; } = reason;
}
