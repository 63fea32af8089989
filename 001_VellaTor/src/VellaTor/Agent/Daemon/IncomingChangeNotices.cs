using System.Collections.Concurrent;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// The incoming-change notices a folder's status report carries: a pass that pulled a peer's
/// version emptying or cutting down a file this device held ("truncated"), or replacing many
/// synced files at once ("bulk-overwrite"). Notices stay for <see cref="IncomingChangeNoticeTracker.Retention"/>.
/// </summary>
internal static class IncomingChangeNotices
{
    /// <summary>A pass that replaces at least this many synced files with peers' versions is a bulk overwrite.</summary>
    public const int BulkOverwriteThreshold = 10;

    private static readonly ConcurrentDictionary<string, List<IncomingChangeNotice>> ByFolder = new(StringComparer.Ordinal);

    /// <summary>
    /// Whether a peer's version (<paramref name="newSize"/> bytes) truncates the synced local one
    /// (<paramref name="previousSize"/> bytes): it is empty, or under a tenth of it.
    /// </summary>
    public static bool IsTruncation(long? previousSize, long newSize)
        => previousSize is > 0 && (newSize == 0 || newSize * 10 < previousSize);

    /// <summary>Records one pass's replaced and truncated paths as the notices they amount to.</summary>
    public static void RecordPass(string folderId, IReadOnlyList<string> overwritten, IReadOnlyList<string> truncated, DateTimeOffset nowUtc)
    {
        var notices = new List<IncomingChangeNotice>();
        if (truncated.Count > 0)
            notices.Add(new($"truncated-{nowUtc.UtcTicks}", "truncated", truncated.Count, nowUtc, SyncStatusReport.SanitizeAffectedPaths(truncated, bounded: true)));
        if (overwritten.Count >= BulkOverwriteThreshold)
            notices.Add(new($"bulk-overwrite-{nowUtc.UtcTicks}", "bulk-overwrite", overwritten.Count, nowUtc, SyncStatusReport.SanitizeAffectedPaths(overwritten, bounded: true)));
        if (notices.Count == 0) return;
        var list = ByFolder.GetOrAdd(folderId, _ => []);
        lock (list) list.AddRange(notices);
        foreach (var notice in notices)
            Console.WriteLine($"[sync][INCOMING] {notice.Kind}: {notice.Count} file(s) changed by a peer, first {LogValue.Escape(notice.Paths.FirstOrDefault() ?? "")}");
    }

    /// <summary>The folder's notices observed within the retention, oldest first; null when there are none.</summary>
    public static IReadOnlyList<IncomingChangeNotice>? Current(string folderId, DateTimeOffset nowUtc)
    {
        if (!ByFolder.TryGetValue(folderId, out var list)) return null;
        lock (list)
        {
            list.RemoveAll(n => nowUtc - n.ObservedUtc > IncomingChangeNoticeTracker.Retention);
            return list.Count > 0 ? list.ToArray() : null;
        }
    }
}
