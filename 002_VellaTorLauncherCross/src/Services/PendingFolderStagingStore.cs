using System.Text.Json;
using VellaTor.Core.Paths;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Accepted folder invitations whose local folder is not set up yet, kept on disk so a restart can
/// finish them. One record per folder id.
/// </summary>
public static class PendingFolderStagingStore
{
    private static readonly object Gate = new();

    private static string StorePath => LauncherRuntimeOptions.GetVellaTorPath("pending-folder-staging.json");

    public static IReadOnlyList<PendingFolderStagingRecord> All()
    {
        lock (Gate) return Read();
    }

    public static PendingFolderStagingRecord? Get(string folderId)
    {
        lock (Gate)
            return Read().FirstOrDefault(r => string.Equals(r.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Adds or replaces the folder's record; false when it could not be written.</summary>
    public static bool Save(PendingFolderStagingRecord record)
    {
        if (string.IsNullOrWhiteSpace(record.FolderId)) return false;
        lock (Gate)
        {
            var records = Read()
                .Where(r => !string.Equals(r.FolderId, record.FolderId, StringComparison.OrdinalIgnoreCase))
                .Append(record)
                .ToList();
            return Write(records);
        }
    }

    public static bool Remove(string folderId)
    {
        lock (Gate)
        {
            var records = Read();
            var kept = records
                .Where(r => !string.Equals(r.FolderId, folderId, StringComparison.OrdinalIgnoreCase))
                .ToList();
            return kept.Count != records.Count && Write(kept);
        }
    }

    private static List<PendingFolderStagingRecord> Read()
    {
        try
        {
            return File.Exists(StorePath)
                ? JsonSerializer.Deserialize<List<PendingFolderStagingRecord>>(File.ReadAllText(StorePath)) ?? []
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A garbled or unreadable file reads as "nothing staged".
            return [];
        }
    }

    private static bool Write(List<PendingFolderStagingRecord> records) =>
        FolderSessionPathSafety.TryWriteAtomicFile(StorePath, JsonSerializer.Serialize(records));
}
