namespace VellaTor.Core.Trash;

/// <summary>
/// How long trash captures stay and how many bytes they may hold, per plan tier. Captures that
/// hold local edits the relay never received are protected and never evicted automatically.
/// </summary>
public static class TrashRetentionPolicy
{
    public const string FreeTier = "free";
    public static readonly TimeSpan FreeRetention = TimeSpan.FromDays(7);
    public const long FreeMaxBytes = 1L << 30;
    public static readonly TimeSpan PaidRetention = TimeSpan.FromDays(30);
    public const long PaidMaxBytes = 20L << 30;

    /// <summary>Even over the byte cap, captures younger than this stay.</summary>
    public static readonly TimeSpan DefaultCapMinAge = TimeSpan.FromHours(24);

    /// <param name="MaxBytes">Byte cap; zero or less means no cap.</param>
    /// <param name="TierKnown">Whether a confirmed plan tier stands behind these limits.</param>
    public sealed record Effective(TimeSpan Retention, long MaxBytes, TimeSpan CapMinAge, bool TierKnown);

    /// <summary>Limits for the confirmed tier (free limits while unknown), then the operator overrides.</summary>
    public static Effective ApplyOverrides(RetentionPolicyState state, TimeSpan? retentionOverride, long? maxBytesOverride)
    {
        var tier = state.ConfirmedPlanTier;
        var known = !string.IsNullOrWhiteSpace(tier);
        var paid = known && !string.Equals(tier, FreeTier, StringComparison.OrdinalIgnoreCase);
        var retention = paid
            ? state.ProRetentionDays is { } days ? TimeSpan.FromDays(days) : PaidRetention
            : FreeRetention;
        var maxBytes = paid ? state.ProMaxBytes ?? PaidMaxBytes : FreeMaxBytes;
        return new Effective(retentionOverride ?? retention, maxBytesOverride ?? maxBytes, DefaultCapMinAge, known);
    }

    /// <summary>A sweep runs only on a known tier or an explicit override; guessing a tier could evict paid history.</summary>
    public static bool ShouldSweep(Effective effective, bool hasOverride) => effective.TierKnown || hasOverride;

    /// <summary>
    /// Whether retention may evict a capture of this reason. Deletes, renames and replacements keep
    /// their content as a relay version; conflict losers and divergent local edits do not.
    /// </summary>
    public static bool IsAutomaticallyEvictable(TrashReason reason) => reason switch
    {
        TrashReason.LocalDelete or TrashReason.RemoteDelete or TrashReason.RemoteRename
            or TrashReason.RemoteReplace or TrashReason.TreeReplace => true,
        _ => false,
    };
}

/// <summary>
/// Keeps the last confirmed retention policy of this process, so a transiently missing or
/// corrupt policy file does not fall back to an unknown tier.
/// </summary>
public sealed class TrashRetentionMemory
{
    private readonly object _gate = new();
    private RetentionPolicyState? _lastConfirmed;

    public RetentionPolicyState Resolve(RetentionPolicyState current)
    {
        lock (_gate)
        {
            if (!string.IsNullOrWhiteSpace(current.ConfirmedPlanTier))
                return _lastConfirmed = current;
            return current.Status == RetentionPolicyFileStatus.Valid || _lastConfirmed is null ? current : _lastConfirmed;
        }
    }
}
