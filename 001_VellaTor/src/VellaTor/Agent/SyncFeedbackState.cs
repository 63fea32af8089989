using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using VellaTor.Agent;
using VellaTor.Core.Paths;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// Process-local state backing the device's sync-progress report: which (folder, reason) refusals have
/// already been logged, and whether a refusal reason is one that gets a diagnostics notice.
/// </summary>
internal static class SyncProgressReportState
{
    /// <summary>
    /// This is used as a concurrent set, and the byte value is never read. Entries are never
    /// removed, so each pair is logged at most once per process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> Forbidden = new(StringComparer.Ordinal);

    /// <summary>
    /// Logs a report refusal once per (folder, reason). A diagnostics notice is captured only the first time
    /// a (folder, reason) pair is seen, and only when the <c>403</c> does <i>not</i> name one of the two
    /// expected causes.
    /// </summary>
    /// <param name="folderId">The folder the report was sent for.</param>
    /// <param name="responseBody">The relay's 403 body, which is searched for the known reason strings.</param>
    public static void NoteForbidden(string folderId, string responseBody)
    {
        var reason = ClassifyRefusal(responseBody);

        // TryAdd is the once-only gate. Of several threads reporting the same (folder, reason)
        // pair at the same moment, only one gets past it, so the console line and the notice
        // happen once per pair for the process lifetime.
        if (!Forbidden.TryAdd(folderId + "|" + reason, 0))
        {
            return;
        }

        // Expected reasons are still logged once. Only the diagnostics notice below depends on the
        // reason.
        Console.WriteLine($"[sync][STATE] relay is not accepting this device's sync-progress report for folder {folderId} (reason={reason})");

        if (!ShouldCaptureRefusal(reason))
        {
            return;
        }

        VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
            "The relay refused this device's sync-progress report for a reason this build does not recognize, so peers cannot see what this device still has left to upload and the cause is not one of the known expected states.",
            "agent.sync-progress",
            ["sync-progress-report-forbidden-unrecognized"]);
    }

    /// <summary>
    /// Whether this refusal reason gets a diagnostics notice. <c>folder_access_denied</c> and
    /// <c>folder_subscription_disabled</c> are the two named expected states and are only logged; every
    /// other reason, including <c>unrecognized</c>, is captured.
    /// </summary>
    internal static bool ShouldCaptureRefusal(string reason)
        => reason != "folder_access_denied" && reason != "folder_subscription_disabled";

    /// <summary>
    /// Maps the relay's 403 body to the refusal reason: <c>folder_subscription_disabled</c> wins over
    /// <c>folder_access_denied</c>, and a body naming neither is <c>unrecognized</c>.
    /// </summary>
    internal static string ClassifyRefusal(string responseBody)
    {
        // Both reasons are matched as plain substrings, case-sensitive, and in this order. A body
        // that names both reasons therefore classifies as folder_subscription_disabled.
        if (responseBody.Contains("folder_subscription_disabled", StringComparison.Ordinal))
        {
            return "folder_subscription_disabled";
        }

        return responseBody.Contains("folder_access_denied", StringComparison.Ordinal)
            ? "folder_access_denied"
            : "unrecognized";
    }
}

/// <summary>
/// Process-scoped state backing the device's relay-quota feedback: a device-wide quota-blocked flag,
/// an optional marker file that persists that flag as <c>relay_quota_exceeded</c>, and the re-announce
/// window used to limit how often a relay-capacity refusal is announced. Thread-safe (atomic flag reads;
/// the rest take a gate).
/// </summary>
internal static class UploadQuotaState
{
    private static readonly object Gate = new();
    private static int _blocked;
    private static long _lastRefusalCaptureTicks;
    // Where a refusal's marker is written.
    private static string? _markerPath;

    public static bool IsQuotaBlocked => Volatile.Read(ref _blocked) != 0;

    /// <summary>
    /// Sets where the quota marker is written as <c>relay_quota_exceeded</c> (null/whitespace disables
    /// marker writing), re-arms the re-announce window, and restores the blocked flag from a marker
    /// that is already in place.
    /// </summary>
    public static void Configure(string? markerPath)
    {
        // The marker is compared after trimming, so the trailing newline written by
        // MarkQuotaBlocked still matches. A file with any other content restores the flag as
        // cleared.
        lock (Gate)
        {
            _markerPath = string.IsNullOrWhiteSpace(markerPath) ? null : markerPath;
            _lastRefusalCaptureTicks = 0;
            // Preserve a marker a previous run left in place.
            Volatile.Write(ref _blocked, _markerPath is not null
                && FolderSessionPathSafety.TryReadTextFile(_markerPath, out var existing)
                && string.Equals(existing?.Trim(), "relay_quota_exceeded", StringComparison.Ordinal)
                    ? 1
                    : 0);
        }
    }

    /// <summary>
    /// Records a refusal and writes the marker under the same lock that <see cref="ClearQuotaBlocked"/>
    /// deletes it under, so the write and the delete cannot interleave.
    /// </summary>
    public static void MarkQuotaBlocked()
    {
        // The flag is set before the lock is taken, so IsQuotaBlocked turns true right away even
        // if the marker write waits on the gate. The flag stays set whatever TryWriteAtomicFile
        // returns.
        Interlocked.Exchange(ref _blocked, 1);
        lock (Gate)
        {
            if (_markerPath is not null)
            {
                FolderSessionPathSafety.TryWriteAtomicFile(_markerPath, "relay_quota_exceeded\n");
            }
        }
    }

    /// <summary>
    /// Marks the device quota-blocked when the response is a per-folder <c>429 relay_quota_exceeded</c>
    /// refusal and returns its numbers; any other status or shape leaves the state unchanged and returns
    /// <c>false</c>.
    /// </summary>
    public static bool TryMarkQuotaBlocked(HttpStatusCode statusCode, string body, out RelayQuotaFailure failure)
    {
        failure = default;
        // Only the per-folder element counts here. A 507 or a global-scope 429 fills only the
        // typed element, so this returns false and leaves the flag and the marker as they were.
        var (mapped, _) = ClassifyRefusal(statusCode, body);
        if (!mapped.HasValue)
        {
            return false;
        }

        failure = mapped.Value;
        MarkQuotaBlocked();
        return true;
    }

    public static void ClearQuotaBlocked()
    {
        // The flag is cleared outside the lock for the same reason as in MarkQuotaBlocked. Readers
        // see the clear even if deleting the marker fails.
        Interlocked.Exchange(ref _blocked, 0);
        lock (Gate)
        {
            // Reset the announce window so a CLEAR followed by a new SET re-announces the condition
            // instead of suppressing it inside the window.
            _lastRefusalCaptureTicks = 0;
            try
            {
                if (_markerPath is not null && File.Exists(_markerPath))
                {
                    File.Delete(_markerPath);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Best-effort: a marker that could not be deleted never blocks the flag clear.
            }
        }
    }

    /// <summary>
    /// Whether the refusal is announced now: at most once per <paramref name="window"/> within one
    /// process. The timestamp is recorded when the announce is granted.
    /// </summary>
    public static bool ShouldAnnounceRefusal(TimeSpan window)
    {
        var nowTicks = DateTimeOffset.UtcNow.UtcTicks;
        var lastTicks = Interlocked.Read(ref _lastRefusalCaptureTicks);
        // A stored value of 0 means nothing has been announced since Configure or the last clear,
        // so the next call always announces. Example with a 5-minute window and the last announce
        // at T: a call at T+3m returns false, and a call at T+5m returns true because the gap is
        // no longer below the window.
        if (lastTicks != 0 && nowTicks - lastTicks < window.Ticks)
        {
            return false;
        }

        Interlocked.Exchange(ref _lastRefusalCaptureTicks, nowTicks);
        return true;
    }

    /// <summary>
    /// Classifies a relay refusal: any <c>507</c> is a typed relay-storage-full failure with no numbers; a
    /// <c>429 relay_quota_exceeded</c> with <c>"scope": "global"</c> is a typed account-cap failure carrying
    /// the four total-staging numbers; any other <c>429 relay_quota_exceeded</c> is a per-folder failure
    /// with its four numbers (missing numbers read as 0).
    /// </summary>
    /// <returns>Both elements <c>null</c> for anything else (another status, a body that is not JSON or not
    /// an object, or a <c>reason</c> this build does not recognize) — never a crash.</returns>
    public static (RelayQuotaFailure? folder, RelayCapacityFailure? typed) ClassifyRefusal(
        HttpStatusCode statusCode,
        string body)
    {
        // The status alone decides this case, and the body is not parsed.
        if (statusCode == HttpStatusCode.InsufficientStorage)
        {
            return (null, new RelayCapacityFailure(SyncStatusIssueReason.RelayStorageFull, null));
        }

        if (statusCode != HttpStatusCode.TooManyRequests)
        {
            return (null, null);
        }

        try
        {
            // An empty or malformed body throws JsonException, which maps to two nulls below.
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return (null, null);
            }

            if (!root.TryGetProperty("reason", out var reason) || reason.ValueKind != JsonValueKind.String)
            {
                return (null, null);
            }

            // The reason here is compared case-insensitively, unlike the case-sensitive substring
            // match used for 403 bodies.
            if (!string.Equals(reason.GetString(), "relay_quota_exceeded", StringComparison.OrdinalIgnoreCase))
            {
                return (null, null);
            }

            // The folder/global discriminator: an absent "scope" stays a folder refusal.
            var isGlobal = root.TryGetProperty("scope", out var scope)
                && scope.ValueKind == JsonValueKind.String
                && string.Equals(scope.GetString(), "global", StringComparison.OrdinalIgnoreCase);
            if (isGlobal)
            {
                return (null, new RelayCapacityFailure(
                    SyncStatusIssueReason.RelayAccountCapExceeded,
                    new SyncRelayCapacity(
                        ReadLong(root, "maxTotalStagedBytes"),
                        ReadLong(root, "totalStagedBytes"),
                        ReadLong(root, "reservedBytes"),
                        ReadLong(root, "requestedBytes"))));
            }

            // Missing per-folder numbers become 0, while the global branch keeps them null.
            // Example: {"reason":"relay_quota_exceeded","stagedBytes":10} gives (0, 10, 0, 0).
            return (new RelayQuotaFailure(
                    ReadLong(root, "relayQuotaBytes") ?? 0,
                    ReadLong(root, "stagedBytes") ?? 0,
                    ReadLong(root, "requestedBytes") ?? 0,
                    ReadLong(root, "missingBytes") ?? 0),
                null);
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// A value that is a JSON string, a fraction such as 1.5, or a number outside the Int64 range
    /// reads as null.
    /// </summary>
    private static long? ReadLong(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)
            ? number
            : null;
}

/// <summary>
/// The four numbers of a relay per-folder <c>relay_quota_exceeded</c> (429) refusal, as an immutable value.
/// </summary>
internal readonly record struct RelayQuotaFailure(
    long RelayQuotaBytes,
    long StagedBytes,
    long RequestedBytes,
    long MissingBytes);

/// <summary>
/// The parsed response listing the relay's outstanding browse requests.
/// </summary>
internal sealed record BrowsePendingResponse(List<BrowsePendingItem>? Requests);

/// <summary>
/// One outstanding browse request.
/// </summary>
/// <param name="Scope">Optional; absent when the relay does not send it.</param>
internal sealed record BrowsePendingItem(
    string? RequestId,
    string? FolderId,
    string? RequesterDeviceId,
    string? Path,
    string? Kind,
    string? NewName = null,
    DateTimeOffset? ExpiresAtUtc = default,
    string? Scope = null);

/// <summary>
/// One result entry from the agent ↔ browsing device transport: a file or directory with its
/// path, size and modification time.
/// </summary>
internal sealed record AgentBrowseEntry(
    string? Name,
    string? Path,
    bool IsDirectory,
    long SizeBytes,
    string? ModifiedAtUtc);

/// <summary>
/// The parsed response listing the agent's pending commands.
/// </summary>
internal sealed record AgentCommandPendingResponse(List<AgentCommandPendingItem>? Commands);
