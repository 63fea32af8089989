using System.Text.Json;

namespace VellaTor.Core.Sync;

/// <summary>
/// One copy the agent kept when a remote rename met a local change: the name the file had
/// (<see cref="SourceRelativePath"/>), where this device's copy now stays
/// (<see cref="PreservedRelativePath"/>, inside the folder when <see cref="Parked"/> is false,
/// else under the service root's parked directory) and when it was kept.
/// </summary>
public sealed record RenamePreservedCopyEntry(
    string SourceRelativePath,
    string DestinationRelativePath,
    string PreservedRelativePath,
    bool Parked,
    DateTimeOffset PreservedAtUtc)
{
    /// <summary>What identifies this notice when it is dismissed: the preserved path and when it was kept.</summary>
    public string DismissKey() => PreservedRelativePath + "|" + PreservedAtUtc.ToUnixTimeMilliseconds();
}

/// <summary>
/// The rename-preserved copies of one folder, kept as <c>rename-preserved.json</c> under its
/// service root: the agent records each kept copy, the launcher lists and dismisses them.
/// </summary>
public static class RenamePreservedCopiesListing
{
    public const string FileName = "rename-preserved.json";
    public const string ParkedDirectoryName = "rename-preserved";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly object Gate = new();

    public static string ResolvePath(string serviceRoot) => Path.Combine(serviceRoot, FileName);

    /// <summary>The recorded copies; empty when none were recorded or the listing cannot be read.</summary>
    public static IReadOnlyList<RenamePreservedCopyEntry> Read(string serviceRoot)
    {
        try
        {
            var path = ResolvePath(serviceRoot);
            if (!File.Exists(path)) return [];
            return (JsonSerializer.Deserialize<List<RenamePreservedCopyEntry>>(File.ReadAllBytes(path), Json) ?? [])
                .Where(entry => PreservedLocalResolution.IsSafeRelativePath(entry.PreservedRelativePath)
                    && PreservedLocalResolution.IsSafeRelativePath(entry.SourceRelativePath))
                .ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return [];
        }
    }

    /// <summary>Adds one kept copy; a copy already recorded for the same rename is left as it is. False when the listing cannot be written.</summary>
    public static bool Record(string serviceRoot, RenamePreservedCopyEntry entry)
    {
        lock (Gate)
        {
            var entries = Read(serviceRoot).ToList();
            if (entries.Any(existing => existing.PreservedRelativePath == entry.PreservedRelativePath
                                        && existing.DestinationRelativePath == entry.DestinationRelativePath))
                return true;
            entries.RemoveAll(existing => existing.PreservedRelativePath == entry.PreservedRelativePath);
            entries.Add(entry);
            return Write(serviceRoot, entries);
        }
    }

    /// <summary>Removes the notice with this dismiss key; true when it is gone afterwards.</summary>
    public static bool Dismiss(string serviceRoot, string dismissKey)
    {
        lock (Gate)
        {
            var entries = Read(serviceRoot).ToList();
            return entries.RemoveAll(entry => entry.DismissKey() == dismissKey) == 0 || Write(serviceRoot, entries);
        }
    }

    private static bool Write(string serviceRoot, IReadOnlyList<RenamePreservedCopyEntry> entries)
    {
        try
        {
            Directory.CreateDirectory(serviceRoot);
            var path = ResolvePath(serviceRoot);
            var temp = path + ".tmp";
            File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(entries, Json));
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
