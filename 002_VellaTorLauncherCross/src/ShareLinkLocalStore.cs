using System.Text.Json;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// What this device knows about the share links it created: the full link (with its key fragment),
/// the source file, its name and plain size. Keyed by share link id and bounded.
/// </summary>
internal static class ShareLinkLocalStore
{
    internal sealed record Entry(string Url, string? SourcePath, string? OriginalFileName, long? PlainSizeBytes)
    {
        /// <summary>The link's key fragment (after '#'), null when the link carries none.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string? Secret => Url?.IndexOf('#') is int hash and >= 0 && hash < Url.Length - 1 ? Url[(hash + 1)..] : null;
    }

    private const int MaxEntries = 400;
    private static readonly object Gate = new();
    private static Dictionary<string, Entry>? _cache;

    internal static string? PathOverride { get; set; }

    private static string FilePath =>
        PathOverride ?? LauncherRuntimeOptions.GetVellaTorPath("share-links-local.json");

    public static void Record(string linkId, Entry entry)
    {
        if (string.IsNullOrWhiteSpace(linkId) || string.IsNullOrWhiteSpace(entry.Url)) return;
        lock (Gate)
        {
            var map = Load();
            map[linkId] = entry;
            if (map.Count > MaxEntries)
            {
                foreach (var stale in map.Keys.Take(map.Count - MaxEntries).ToList())
                    map.Remove(stale);
            }
            Save(map);
        }
    }

    public static Entry? TryGet(string linkId)
    {
        if (string.IsNullOrWhiteSpace(linkId)) return null;
        lock (Gate)
        {
            return Load().TryGetValue(linkId, out var entry) ? entry : null;
        }
    }

    /// <summary>Drops the in-memory copy, e.g. after the account's stores moved on disk.</summary>
    internal static void InvalidateCache()
    {
        lock (Gate) _cache = null;
    }

    private static Dictionary<string, Entry> Load()
    {
        if (_cache != null) return _cache;
        try
        {
            var file = FilePath;
            _cache = File.Exists(file)
                ? JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(file)) ?? new(StringComparer.Ordinal)
                : new(StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable file starts empty; the next write replaces it.
            _cache = new(StringComparer.Ordinal);
        }
        return _cache;
    }

    private static void Save(Dictionary<string, Entry> map)
    {
        _cache = map;
        try
        {
            var file = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, JsonSerializer.Serialize(map));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Local link metadata is best-effort; the relay list still shows the link.
        }
    }
}
