using VellaTor.Core.Trash;

namespace VellaTor.Agent;

/// <summary>
/// Before a local edit is queued over a synced version, that version's bytes (kept in the object
/// store under their hash) are copied into the local trash so the user can restore them.
/// </summary>
internal static class LocalOverwriteCapture
{
    public const string EntryKind = "local-overwrite";

    /// <summary>Objects sit at <c>objectsRoot/ab/12/ab12….ext</c>; a copy staged without the extension is found too.</summary>
    public static string? FindObjectPath(string objectsRoot, string contentHash, string originalPath)
    {
        if (string.IsNullOrEmpty(contentHash) || contentHash.Length < 4) return null;
        foreach (var hash in new[] { contentHash, contentHash.ToLowerInvariant(), contentHash.ToUpperInvariant() }.Distinct())
        {
            var directory = Path.Combine(objectsRoot, hash[..2], hash[2..4]);
            var ext = Path.GetExtension(originalPath);
            foreach (var candidate in new[] { Path.Combine(directory, hash + ext), Path.Combine(directory, hash) })
            {
                if (File.Exists(candidate)) return candidate;
            }
        }
        return null;
    }

    /// <summary>Captures the displaced version unless the new bytes are the same; missing objects or no trash capture nothing.</summary>
    public static async Task<LocalTrashItem?> CaptureDisplacedAsync(LocalTrashStore? trash, string objectsRoot, string relativePath,
        LocalStateEntry? displaced, string newContentHash, CancellationToken cancellationToken, TrashVersionInfo? versionInfo)
    {
        if (trash is null || displaced?.LastSyncedHash is not { Length: > 0 } displacedHash
            || string.Equals(displacedHash, newContentHash, StringComparison.OrdinalIgnoreCase)
            || FindObjectPath(objectsRoot, displacedHash, relativePath) is not { } objectPath) return null;
        // The displaced version stays on the relay as a version, so retention may evict the copy as it does a replacement.
        return await trash.CaptureFileAsync(objectPath, relativePath, displaced.Version, TrashReason.RemoteReplace, EntryKind, cancellationToken,
            versionInfo ?? VersionAttribution.ToTrashInfo(displaced, displacedHash, EntryKind));
    }
}
