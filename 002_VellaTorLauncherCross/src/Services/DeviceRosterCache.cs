using System.Text.Json;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.Services;

public sealed record CachedDeviceRoster(
    string FolderId,
    string SavedAtUtc,
    IReadOnlyList<FolderDeviceInfo> Devices);

/// <summary>
/// Stable device rows keyed by folder id. This cache preserves the last
/// device list per folder so an app restart can replay it without fetching
/// it again. Best-effort by design — any I/O problem means the rows are
/// fetched normally.
/// </summary>
public sealed class DeviceRosterCache
{
    internal const int MaxFolders = 12;
    /// <summary>
    /// Property names are matched case-insensitively on read, so a file whose property names differ
    /// only in casing still loads.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
    private static readonly object Gate = new();
    /// <summary>
    /// This counter is static like Gate, so every instance compares its own snapshot against one
    /// shared version.
    /// </summary>
    private static long _rewriteVersion;
    private readonly string _path;
    private List<CachedDeviceRoster> _items;
    private long _loadedRewriteVersion;

    internal static System.Action<string, string, string[]> NoticeSink { get; set; } =
        (message, category, fingerprint) =>
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                message,
                category: category,
                fingerprint: fingerprint);
    /// <summary>Once per instance: a read-only profile silently disables roster
    /// persistence; one notice surfaces that persistence is off without
    /// spamming on every write.</summary>
    private bool _writeFailureReported;

    public DeviceRosterCache() : this(LauncherRuntimeOptions.GetVellaTorPath("device-roster.json")) { }

    public DeviceRosterCache(string path)
    {
        _path = path;
        // Loading under Gate keeps a new instance from reading the file while a rewrite holds the
        // lock.
        lock (Gate)
        {
            _items = LoadFrom(path);
            _loadedRewriteVersion = _rewriteVersion;
        }
    }

    /// <summary>
    /// Serializes a publication that writes more than one durable record.
    /// Other instances re-read the file after the rewrite completes.
    /// </summary>
    internal static T RewriteExclusive<T>(System.Func<T> rewrite)
    {
        lock (Gate)
        {
            // The counter is bumped on entry and again in finally, even if the rewrite throws. The
            // lock is re-entrant, so instances loaded before the rewrite and any that load during
            // it on this thread all reload on their next access.
            _rewriteVersion++;
            try
            {
                return rewrite();
            }
            finally
            {
                _rewriteVersion++;
            }
        }
    }

    private void EnsureCurrent()
    {
        // Any version difference forces a full re-read.
        if (_loadedRewriteVersion == _rewriteVersion) return;
        _items = LoadFrom(_path);
        _loadedRewriteVersion = _rewriteVersion;
    }

    /// <summary>
    /// Clears the in-memory mirror and re-reads the file, so rows loaded for
    /// a previous identity are not kept after a re-login in one process.
    /// </summary>
    public void Reload()
    {
        lock (Gate)
        {
            // Unlike EnsureCurrent, this always re-reads, even when the version matches.
            _items = LoadFrom(_path);
            _loadedRewriteVersion = _rewriteVersion;
        }
    }

    public CachedDeviceRoster? TryLoad(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId)) return null;
        lock (Gate)
        {
            EnsureCurrent();
            return _items.FirstOrDefault(x => string.Equals(x.FolderId, folderId, System.StringComparison.Ordinal));
        }
    }

    public CachedDeviceRoster? TryLoadLatest()
    {
        lock (Gate)
        {
            EnsureCurrent();
            return _items.FirstOrDefault();
        }
    }

    /// <summary>
    /// Adds/ replaces a folder's device roster and keeps the
    /// newest <see cref="MaxFolders"/> folders.
    /// </summary>
    public void Save(string folderId, IReadOnlyList<FolderDeviceInfo> devices, string savedAtUtc)
    {
        if (string.IsNullOrWhiteSpace(folderId) || devices is null) return;
        lock (Gate)
        {
            EnsureCurrent();
            // Removing before inserting keeps at most one row per folder id, compared ordinally.
            _items.RemoveAll(x => string.Equals(x.FolderId, folderId, System.StringComparison.Ordinal));
            // Index 0 holds the newest row, which TryLoadLatest returns. ToList copies the list,
            // so later changes to the caller's list don't reach the cache.
            _items.Insert(0, new CachedDeviceRoster(folderId, savedAtUtc, devices.ToList()));
            // With 12 folders cached, saving a 13th new folder drops the oldest one at the end.
            if (_items.Count > MaxFolders) _items = _items.Take(MaxFolders).ToList();
            try
            {
                var dir = System.IO.Path.GetDirectoryName(_path);
                if (!string.IsNullOrWhiteSpace(dir)) System.IO.Directory.CreateDirectory(dir);
                // The in-memory list has already been updated, so reads in this process see the
                // new rows even if this write fails.
                AtomicWriteAllText(_path, Serialize(_items));
            }
            catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
            {
                DiagLog.Write("[DEVICES] persist device-roster.json skipped: " + ex.GetType().Name);
                // Only I/O and access failures raise a notice, at most once per instance. Other
                // exceptions are only logged.
                if (!_writeFailureReported)
                {
                    _writeFailureReported = true;
                    NoticeSink(
                        "Device roster cache could not be written (" + ex.GetType().Name + ")",
                        "devices",
                        new[] { "device-roster-cache-write-unavailable", ex.GetType().Name });
                }
            }
            catch (System.Exception ex)
            {
                DiagLog.Fail("DEVICES", "persist device-roster.json", "write failed", ex);
            }
        }
    }

    /// <summary>
    /// Cache file written through a sibling temp file and atomic move, so
    /// a power loss mid-write cannot truncate the stored device rosters.
    /// </summary>
    private static void AtomicWriteAllText(string path, string content)
    {
        // A unique sibling name keeps concurrent writers from colliding and keeps the move within
        // one directory.
        var temp = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(path)!,
            System.IO.Path.GetFileName(path) + ".tmp-" + System.Guid.NewGuid().ToString("N"));
        try
        {
            System.IO.File.WriteAllText(temp, content);
            System.IO.File.Move(temp, path, true);
        }
        catch
        {
            // Cleanup errors are swallowed so the original write or move exception propagates.
            try { System.IO.File.Delete(temp); } catch { }
            throw;
        }
    }

    public static string Serialize(IEnumerable<CachedDeviceRoster> items) =>
        JsonSerializer.Serialize(items.ToList(), WriteOptions);

    public static List<CachedDeviceRoster> Deserialize(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new();
        // Malformed JSON or a literal null yields an empty list instead of throwing.
        try { return JsonSerializer.Deserialize<List<CachedDeviceRoster>>(json, ReadOptions) ?? new(); }
        catch { return new(); }
    }

    private static List<CachedDeviceRoster> LoadFrom(string path)
    {
        try { return System.IO.File.Exists(path) ? Deserialize(System.IO.File.ReadAllText(path)) : new(); }
        catch (System.Exception ex)
        {
            DiagLog.Fail("DEVICES", "read device-roster.json", "load failed -> empty", ex);
            return new();
        }
    }
}
