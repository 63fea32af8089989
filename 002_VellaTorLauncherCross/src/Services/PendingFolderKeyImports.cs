/*
 * Keeps the refused folder-key imports as one JSON array file. Record, Clear and All each reload
 * the whole file under the instance lock and, when something changed, write it back, so calls on
 * one instance never lose each other's updates. Record adds or replaces an entry by folder id,
 * Clear drops one, and All lists them oldest observation first.
 */
using System.IO;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>One joined folder whose key the local secure store refused.</summary>
internal sealed record PendingFolderKeyImport(string FolderId, FolderKeyImportOutcome Outcome, DateTimeOffset ObservedAtUtc);

/// <summary>
/// Joined folders still without a stored key, kept on disk so the next launch can say so once.
/// </summary>
internal sealed class PendingFolderKeyImports
{
    private readonly object _gate = new();
    private readonly string _path;

    internal PendingFolderKeyImports(string path) => _path = path;

    internal void Record(string folderId, FolderKeyImportOutcome outcome, DateTimeOffset observedAtUtc)
    {
        lock (_gate)
        {
            var all = Load();
            all[folderId] = new PendingFolderKeyImport(folderId, outcome, observedAtUtc);
            Save(all);
        }
    }

    internal void Clear(string folderId)
    {
        lock (_gate)
        {
            var all = Load();
            // The file is rewritten only when the id was present, so clearing an unknown folder
            // leaves the disk alone.
            if (all.Remove(folderId)) Save(all);
        }
    }

    internal IReadOnlyList<PendingFolderKeyImport> All()
    {
        lock (_gate) return Load().Values.OrderBy(item => item.ObservedAtUtc).ToList();
    }

    private Dictionary<string, PendingFolderKeyImport> Load()
    {
        // Ids compare case-insensitively, so "ABC" and "abc" share one entry, and a later
        // duplicate in the file wins.
        var all = new Dictionary<string, PendingFolderKeyImport>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // A missing, unreadable or malformed file loads as empty, and entries with a blank
            // folder id are dropped.
            if (File.Exists(_path) && JsonSerializer.Deserialize<PendingFolderKeyImport[]>(File.ReadAllText(_path)) is { } stored)
                foreach (var item in stored.Where(item => !string.IsNullOrWhiteSpace(item.FolderId)))
                    all[item.FolderId] = item;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return all;
    }

    private void Save(Dictionary<string, PendingFolderKeyImport> all)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to a .tmp sibling first means a failed write leaves the previous file in
            // place instead of a truncated one.
            var temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(all.Values.ToArray()));
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Nothing to surface: the record only feeds a launch-time notice.
        }
    }
}
