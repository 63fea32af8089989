using System.Collections.Concurrent;

namespace VellaTor.Core.Sync;

/// <summary>How many times a request that changes the relay's authority (commit, rename) is tried.</summary>
public static class SyncRetryPolicy
{
    public const int AuthorityRequestAttempts = 3;
}

/// <summary>How many chunk streams one upload may use.</summary>
public static class UploadConcurrencyPolicy
{
    public const int DefaultStreams = 4;
    public const int MaxStreams = 16;

    /// <summary>
    /// <c>VELLATOR_PARALLEL_UPLOAD_STREAMS</c> (1..16) or 4; on a network under the transport
    /// budget (parallel connections get throttled there) a single stream.
    /// </summary>
    public static int ResolveParallelUploadStreams(string? configured, bool transportBudgetActive)
    {
        if (transportBudgetActive) return 1;
        return int.TryParse(configured?.Trim(), out int streams) && streams >= 1
            ? Math.Min(streams, MaxStreams)
            : DefaultStreams;
    }
}

/// <summary>The relay's soft quota figures from <c>GET /metrics</c>.</summary>
public sealed record RelayStats(long RelayQuotaBytes, long StagedBytes);

/// <summary>Set once the relay refused the <c>/metrics</c> probe, so it is not asked again this run.</summary>
public static class RelayStatsProbeState
{
    private static volatile bool _probeUnauthorized;

    public static bool ProbeUnauthorized
    {
        get => _probeUnauthorized;
        set => _probeUnauthorized = value;
    }
}

/// <summary>How one chunk send ended.</summary>
public enum ChunkSendOutcomeKind
{
    /// <summary>The relay accepted the chunk.</summary>
    Completed,
    /// <summary>The session already listed the chunk; nothing was sent.</summary>
    Preconfirmed,
    /// <summary>The send failed but a session read shows the chunk present.</summary>
    VerifiedPresent,
    /// <summary>No confirmation in time; the chunk's fate is unknown.</summary>
    TimedOut,
    /// <summary>The connection ended without an answer.</summary>
    NoResponse,
}

/// <summary>The relay's answer to <c>POST /ack-batch</c>.</summary>
public sealed class DownloadAckBatchResponse
{
    public List<DownloadAckBatchResult>? Items { get; set; }
}

/// <summary>One acknowledged item: <c>status</c> "acked", "already_acked", "not_found", "expired" are terminal.</summary>
public sealed class DownloadAckBatchResult
{
    public string Id { get; set; } = "";
    public int Version { get; set; }
    public string Status { get; set; } = "";
}

/// <summary>The relay's file operation codes (<c>ServerFileRecord.Operation</c>).</summary>
public static class FileOperation
{
    public const int Upload = 0;
    public const int Delete = 1;
    public const int Rename = 2;
}

/// <summary>Forces the free-space probe to read zero, for disk-full runs (<c>VELLATOR_TEST_FORCE_DISK_FULL=1</c>).</summary>
public static class DiskFullTestSeam
{
    public static bool IsForced() => Environment.GetEnvironmentVariable("VELLATOR_TEST_FORCE_DISK_FULL") == "1";
}

/// <summary>An unusable environment override is reported once per key per process.</summary>
public static class EnvOverrideReportLatch
{
    private static readonly ConcurrentDictionary<string, byte> Reported = new(StringComparer.Ordinal);

    public static bool ShouldReport(string key) => Reported.TryAdd(key, 0);
}

/// <summary>Uploads refused (413) by something other than the relay's size check are reported at most daily per path.</summary>
public static class UnattributedUploadRefusalNotices
{
    private static readonly TimeSpan Interval = TimeSpan.FromHours(24);
    private static readonly ConcurrentDictionary<string, DateTimeOffset> LastReported = new(StringComparer.Ordinal);

    public static bool ShouldReport(string key, DateTimeOffset nowUtc)
    {
        bool due = true;
        LastReported.AddOrUpdate(key, nowUtc, (_, last) =>
        {
            if (nowUtc - last < Interval)
            {
                due = false;
                return last;
            }
            return nowUtc;
        });
        return due;
    }
}

/// <summary>Uploads are held only on a fresh verdict that the folder has no enabled peer.</summary>
public static class PeerUploadGate
{
    public static bool ShouldSuppressUpload(bool hasFreshVerdict, bool hasEnabledPeers, DateTimeOffset verdictAtUtc,
        DateTimeOffset nowUtc, TimeSpan freshWindow) =>
        hasFreshVerdict && !hasEnabledPeers && nowUtc - verdictAtUtc <= freshWindow;
}

/// <summary>What quarantining the pending uploads under a prefix did, or why it was refused.</summary>
public sealed record QueueQuarantineOutcome(bool Applied, int QuarantinedCount, long QuarantinedBytes, int PendingCount, string? Refusal);

/// <summary>Path-prefix helpers for the upload queue's recovery commands. The SQL names the parameter; the value is bound by the caller.</summary>
public static class UploadQueueRecovery
{
    /// <summary>A folder-relative prefix with forward slashes and no leading or trailing slash; ".." and empty prefixes are refused.</summary>
    public static string NormalizePrefix(string prefix)
    {
        string normalized = (prefix ?? "").Replace('\\', '/').Trim().Trim('/');
        if (normalized.Length == 0 || normalized.Split('/').Any(segment => segment is "" or "." or ".."))
            throw new ArgumentException("The prefix must name a folder inside the synced folder.", nameof(prefix));
        return normalized;
    }

    /// <summary><c>relative_path</c> is the prefix itself or lies under it (no LIKE, so '%' and '_' in names stay literal).</summary>
    public static string PrefixPredicateSql(string parameterName) =>
        $"(relative_path = {parameterName} OR substr(relative_path, 1, length({parameterName}) + 1) = {parameterName} || '/')";

    /// <summary>As <see cref="PrefixPredicateSql"/>, ignoring ASCII letter case.</summary>
    public static string PrefixPredicateSqlCaseInsensitive(string parameterName) =>
        $"(lower(relative_path) = lower({parameterName}) OR lower(substr(relative_path, 1, length({parameterName}) + 1)) = lower({parameterName} || '/'))";
}
