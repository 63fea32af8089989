using System.Linq;
using System.Text.Json;
using System.Collections.Generic;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Local unread/read store for received transfer cards.
///
/// Design intent:
/// - Never mutates Web visibility, expiry, acceptance, custody, or lifecycle state.
/// - Existing installs see their current inbox as read once.
/// - Cards created after the baseline are unread until their detail is opened.
/// - Local URI/clipboard outbox cards stay read because they are launcher-created,
///   not peer-delivered inbox cards.
///
/// The file stores only the transfer IDs that have been opened, so the set stays
/// small and bounded.
/// </summary>
internal static class TransferSeenStore
{
    private sealed class Document
    {
        public DateTimeOffset BaselineUtc { get; set; }
        public List<string> Opened { get; set; } = new();
    }

    private static readonly object Gate = new();
    private static readonly HashSet<string> Opened = new(System.StringComparer.Ordinal);
    private static readonly List<string> OpenedOrder = new();
    private static readonly HashSet<string> ForcedUnread = new(System.StringComparer.Ordinal);
    private static DateTimeOffset _baselineUtc;
    private static bool _loaded;

    private const string FileName = "transfers-seen.json";
    private const int MaxIds = 1000;

    internal static string? PathOverride { get; set; }

    private static string StorePath => PathOverride
        ?? LauncherRuntimeOptions.GetVellaTorPath(FileName);

    internal static bool CanBeUnread(TransferViewModel row) =>
        row.IsReceived && !row.IsLink && !row.IsClipboard;

    internal static void ResetForTests()
    {
        lock (Gate)
        {
            Opened.Clear();
            OpenedOrder.Clear();
            ForcedUnread.Clear();
            _loaded = false;
        }
    }

    private static void EnsureLoaded()
    {
        if (_loaded) return;
        _loaded = true;
        _baselineUtc = System.DateTimeOffset.UtcNow;
        try
        {
            if (!File.Exists(StorePath))
            {
                Save();
                return;
            }
            var doc = JsonSerializer.Deserialize<Document>(File.ReadAllText(StorePath));
            if (doc is null || doc.BaselineUtc == default)
            {
                Save();
                return;
            }
            _baselineUtc = doc.BaselineUtc;
            foreach (var id in doc.Opened) Remember(id);
        }
        catch (System.Exception ex)
        {
            // Corrupt file: preserve a sensible baseline (file write time) so
            // existing inbox history is not mass-promoted to unread, rewrite a
            // valid store, and leave a local breadcrumb.
            try { _baselineUtc = new System.DateTimeOffset(File.GetLastWriteTimeUtc(StorePath), System.TimeSpan.Zero); }
            catch { /* keep UtcNow */ }
            if (_baselineUtc > System.DateTimeOffset.UtcNow || _baselineUtc.Year < 2000)
                _baselineUtc = System.DateTimeOffset.UtcNow;
            DiagLog.Warn("TRANSFERS", $"transfers-seen store unreadable: {ex.Message}");
            Telemetry.CaptureNotice($"Transfers seen-store unreadable: {ex.GetType().Name}",
                "transfers", "transfers-seen-unreadable", ex.GetType().Name);
            Save();
        }
    }

    private static bool Remember(string id)
    {
        if (string.IsNullOrEmpty(id) || !Opened.Add(id)) return false;
        OpenedOrder.Add(id);
        while (OpenedOrder.Count > MaxIds)
        {
            Opened.Remove(OpenedOrder[0]);
            OpenedOrder.RemoveAt(0);
        }
        return true;
    }

    private static void Forget(string id)
    {
        if (Opened.Remove(id)) OpenedOrder.Remove(id);
    }

    private static void Save()
    {
        try
        {
            var path = StorePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var doc = new Document { BaselineUtc = _baselineUtc, Opened = OpenedOrder.ToList() };
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(doc));
            File.Move(tmp, path, overwrite: true);
        }
        catch (System.Exception ex)
        {
            DiagLog.Warn("TRANSFERS", $"transfers-seen store write failed: {ex.Message}");
            Telemetry.CaptureNotice($"Transfers seen-store write failed: {ex.GetType().Name}",
                "transfers", "transfers-seen-write-failed", ex.GetType().Name);
        }
    }

    internal static bool IsUnread(string id, DateTimeOffset createdAtUtc)
    {
        if (string.IsNullOrEmpty(id)) return false;
        lock (Gate)
        {
            EnsureLoaded();
            if (ForcedUnread.Contains(id)) return true;
            if (Opened.Contains(id)) return false; // seen already stays read
            return createdAtUtc != default && createdAtUtc > _baselineUtc;
        }
    }

    internal static void MarkOpened(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        lock (Gate)
        {
            EnsureLoaded();
            ForcedUnread.Remove(id);
            if (Remember(id)) Save();
        }
    }

    internal static int OpenedCountForTests { get { lock (Gate) return OpenedOrder.Count; } }
    internal static int MaxIdsForTests => MaxIds;

    /// <summary>
    /// QA-only: force cards back to unread WITHOUT touching Web state, so the
    /// unread sweep can be exercised safely.
    /// </summary>
    internal static void ForceUnreadForQa(params string[] ids)
    {
        lock (Gate)
        {
            EnsureLoaded();
            foreach (var id in ids) ForcedUnread.Add(id);
        }
    }

    internal static void ForgetForTests(params string[] ids)
    {
        lock (Gate)
        {
            EnsureLoaded();
            foreach (var id in ids) Forget(id);
        }
    }
}
