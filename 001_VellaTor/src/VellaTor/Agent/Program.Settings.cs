using System.Globalization;

namespace VellaTor.Agent;

/// <summary>
/// Settings and path helpers of the agent's upload and modification passes. A numeric or boolean
/// setting that is missing or unparsable takes its default; a number out of range is clamped.
/// </summary>
internal partial class Program
{
    private static string? ReadOptionalString(string name)
        => Environment.GetEnvironmentVariable(name) is { } value && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;

    private static long ReadRequiredBoundedLong(string name, long defaultValue, long minimum, long maximum)
        => long.TryParse(ReadOptionalString(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? Math.Clamp(value, minimum, maximum)
            : defaultValue;

    /// <summary>"1", "true", "yes" or "on" is true; "0", "false", "no" or "off" is false.</summary>
    internal static bool ReadRequiredBool(string name, bool defaultValue)
        => ReadOptionalString(name)?.ToLowerInvariant() switch
        {
            "1" or "true" or "yes" or "on" => true,
            "0" or "false" or "no" or "off" => false,
            _ => defaultValue,
        };

    private static bool TryGetLocalRelativePath(string rootFolder, string fullPath, out string relativePath)
        => global::Program.TryGetRelativePath(rootFolder, fullPath, out relativePath);

    private static bool IsPathExcluded(string fullPath, string rootFolder, IReadOnlySet<string> excludePatterns)
        => global::Program.IsExcluded(fullPath, rootFolder, excludePatterns);

    private static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
        => (await FileContentHasher.ComputeAsync(path, cancellationToken))!;

    /// <summary>The synced folder an upload-queue object belongs to (objects live in its service
    /// directory); null for a path outside any synced folder.</summary>
    private static string? ResolveRootFolderForObjectPath(string objectPath) => SyncRootGuard.SyncRootForDb(objectPath);

    private static string ResolveDurableUploadLocalPath(DurableUploadQueueEntry entry, string rootFolder)
        => global::Program.ResolveEntryPath(entry, rootFolder);
}
