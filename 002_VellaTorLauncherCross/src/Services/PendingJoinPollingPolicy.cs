namespace VellaTor.Launcher.Cross.Services;

/// <summary>What one poll of a pending device-join request said.</summary>
internal enum PendingJoinPollStatus
{
    Unknown,
    Pending,
    Approved,
    Denied,
}

/// <summary>Backoff, retry and status rules for polling a pending device-join request.</summary>
internal static class PendingJoinPollingPolicy
{
    private static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(30);

    // After this many attempts the waiting text points at recovery instead of counting.
    private const long RecoveryHintAttempt = 20;

    internal static long NextAttempt(long attempt) => attempt == long.MaxValue ? attempt : attempt + 1;

    /// <summary>2 s before the first poll, doubling per attempt up to 30 s.</summary>
    internal static TimeSpan DelayForAttempt(long attempt)
    {
        if (attempt <= 0) return FirstDelay;
        var shift = (int)Math.Min(attempt, 4);
        var delay = TimeSpan.FromTicks(FirstDelay.Ticks << shift);
        return delay < MaxDelay ? delay : MaxDelay;
    }

    internal static bool NeedsRecoveryHint(long attempt) => attempt >= RecoveryHintAttempt;

    /// <summary>Transport and relay-load failures are retried; every other reason is a verdict.</summary>
    internal static bool ShouldRetry(InviteFailureReason? reason) => reason is null
        or InviteFailureReason.None
        or InviteFailureReason.Offline
        or InviteFailureReason.RateLimited
        or InviteFailureReason.ServerBusy
        or InviteFailureReason.ServerTimeout
        or InviteFailureReason.ServerUnreachable
        or InviteFailureReason.Timeout
        or InviteFailureReason.RequestTimedOut
        or InviteFailureReason.HttpFailure
        or InviteFailureReason.TransportFailure
        or InviteFailureReason.TransportUnavailable;

    internal static PendingJoinPollStatus ClassifyStatus(string? status)
        => status?.Trim().ToLowerInvariant() switch
        {
            "pending" => PendingJoinPollStatus.Pending,
            "approved" => PendingJoinPollStatus.Approved,
            "denied" or "declined" or "rejected" => PendingJoinPollStatus.Denied,
            _ => PendingJoinPollStatus.Unknown,
        };
}

/// <summary>Start-up rule while a device-join request is pending.</summary>
internal static class PendingJoinBootstrapPolicy
{
    /// <summary>A signed-out launcher with a pending join waits for its verdict instead of minting an anonymous account.</summary>
    internal static bool ShouldDeferAnonymousBootstrap(bool isSignedIn, bool hasPendingJoin) => !isSignedIn && hasPendingJoin;
}
