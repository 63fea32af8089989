using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Maps a sent transfer id to the local file path that was placed on the clipboard.
/// Lets sent-file cells show a real thumbnail (from the on-disk path) instead of
/// a placeholder.
/// Bounded so it never grows without bound.
/// </summary>
internal static class SentFileLocalStore
{
    private const int MaxEntries = 400;
    private static readonly object Gate = new();
    private static Dictionary<string, string>? _cache;

    internal static string? PathOverride { get; set; }

    private static string FilePath =>
        PathOverride ?? LauncherRuntimeOptions.GetVellaTorPath("sent-files-local.json");

    public static void Record(string transferId, string sourcePath)
    {
        // Blank ids or paths are ignored rather than stored.
        if (string.IsNullOrWhiteSpace(transferId) || string.IsNullOrWhiteSpace(sourcePath))
        {
            return;
        }

        lock (Gate)
        {
            var map = Load();
            map[transferId] = sourcePath;
            if (map.Count > MaxEntries)
            {
                // Drops the surplus keys that come first in enumeration order, so 401 entries lose
                // one and settle back at 400. The map is then rebuilt, so a later key takes no
                // freed slot ahead of older ones and stays last in enumeration order.
                foreach (var stale in map.Keys.Take(map.Count - MaxEntries).ToList())
                {
                    map.Remove(stale);
                }

                map = new Dictionary<string, string>(map, StringComparer.Ordinal);
            }

            Save(map);
        }
    }

    public static string? TryGet(string transferId)
    {
        if (string.IsNullOrWhiteSpace(transferId))
        {
            return null;
        }

        lock (Gate)
        {
            return Load().TryGetValue(transferId, out var path) ? path : null;
        }
    }

    private static Dictionary<string, string> Load()
    {
        if (_cache != null)
        {
            return _cache;
        }

        try
        {
            var file = FilePath;
            _cache = File.Exists(file)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? new(StringComparer.Ordinal)
                : new(StringComparer.Ordinal);
        }
        catch
        {
            // An unreadable or malformed file starts an empty map; the next Save overwrites it.
            _cache = new(StringComparer.Ordinal);
        }

        return _cache;
    }

    private static void Save(Dictionary<string, string> map)
    {
        // The cache is set before writing, so a failed write still leaves this process seeing the
        // new entry.
        _cache = map;
        try
        {
            var file = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, JsonSerializer.Serialize(map));
        }
        catch
        {
            // Non-critical metadata; sent thumbnails are best-effort.
        }
    }

    /// <summary>For tests: drops the in-memory cache after the file was replaced on disk.</summary>
    internal static void InvalidateCache()
    {
        lock (Gate)
        {
            _cache = null;
        }
    }

    /// <summary>
    /// Runs <paramref name="rewrite"/> under the store's lock, dropping the in-memory cache
    /// before and after.
    /// </summary>
    internal static T RewriteExclusive<T>(Func<T> rewrite)
    {
        lock (Gate)
        {
            // Cleared before so reads inside rewrite come from disk, and after so later calls
            // reload what it wrote; the lock is reentrant, so rewrite may call Record or TryGet.
            _cache = null;
            try
            {
                return rewrite();
            }
            finally
            {
                _cache = null;
            }
        }
    }

    internal static void ResetForTests()
    {
        lock (Gate)
        {
            _cache = null;
        }
    }
}
