using System;
using System.Collections.Concurrent;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Deduplicates the folder-gone notice per terminal-rejection condition.
///
/// <para>
/// A folder the relay will not let this device sync — the owner removed it, its keys were
/// rotated without wrapping this device's key, or this device was never an owner-shared
/// member — answers HTTP 404 or HTTP 403 on its status probe. The folder entry itself stays in
/// the local configuration, so every probe pass classifies the folder as terminally rejected
/// again. Without a dedup seam the tray would say the same thing once per pass.
/// </para>
///
/// <para>
/// A report is owed once per condition and re-armed only when the folder's local
/// configuration changes: the rejection is a property of that configuration, so a materially
/// different state owes its own notice. Add re-arms too — re-adding an access-lost folder is
/// exactly what the notice promises the next worker pass will confirm.
/// </para>
///
/// <para>
/// Bounded by the number of distinct rejected folders: each marker is removed on re-arm.
/// </para>
/// </summary>
internal sealed class FolderGoneNoticeGate
{
    /// <summary>
    /// Used as a set; the byte value is never read. TryAdd and TryRemove are atomic, so concurrent
    /// passes for one folder get a single true between re-arms. A blank id never reports.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _reported = new(StringComparer.Ordinal);

    /// <summary>True exactly once per key between re-arms: the caller should report the
    /// folder-gone notice. False when the notice already went out and the key has not been
    /// re-armed.</summary>
    public bool TryReport(string folderId) =>
        !string.IsNullOrWhiteSpace(folderId) && _reported.TryAdd(folderId, 0);

    /// <summary>Drops the report marker for a folder whose rejection condition changed —
    /// called from Add, the one moment the folder's local configuration changes.</summary>
    public void Rearm(string folderId)
    {
        // Blank ids are never recorded, so there is nothing to drop for them. Removing an id that
        // was never reported changes nothing.
        if (!string.IsNullOrWhiteSpace(folderId))
            _reported.TryRemove(folderId, out _);
    }

    /// <summary>
    /// Fingerprint for the notice endpoint's contract code. A 404 and a terminal 403 can
    /// <em>carry</em> the same code, and the folder can sit on each of them in turn as the relay
    /// commits its two-phase destructive removal. Without a code, the outcome decides:
    /// <c>not_found</c> for a 404, <c>http_403</c> otherwise.
    /// </summary>
    internal static string Fingerprint(SubscriptionOutcome outcome, string? errorCode) =>
        string.IsNullOrWhiteSpace(errorCode)
            ? outcome == SubscriptionOutcome.NotFound ? "not_found" : "http_403"
            : errorCode.Trim();
}
