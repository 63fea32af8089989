namespace VellaTor.Agent;

using VellaTor.Core.Sync;

// Process-wide "is this folder shared with any enabled peer" verdict feeding
// PeerUploadGate, with refresh scheduling and one-shot suppression announcements.
internal static class PeerState
{
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(30);

    // How long a recorded verdict counts as fresh for the upload gate.
    public static readonly TimeSpan FreshWindow = TimeSpan.FromMinutes(5);

    // false means "no enabled peers".
    public static volatile bool HasEnabledPeers = true;

    // Set once the first verdict has been recorded.
    public static volatile bool HasFreshVerdict;
    /// <summary>
    /// MinValue makes the first DueForRefresh true and leaves any verdict maximally old until one
    /// is recorded.
    /// </summary>
    private static long _lastVerdictUtcTicks = DateTimeOffset.MinValue.UtcTicks;
    private static long _lastAttemptUtcTicks = DateTimeOffset.MinValue.UtcTicks;
    private static bool _suppressionAnnounced;

    public static bool DueForRefresh(DateTimeOffset nowUtc)
        => nowUtc - new DateTimeOffset(_lastAttemptUtcTicks, TimeSpan.Zero)
            >= RefreshInterval;

    public static void MarkAttempt(DateTimeOffset nowUtc)
        => _lastAttemptUtcTicks = nowUtc.UtcTicks;

    public static void RecordVerdict(bool hasEnabledPeers, DateTimeOffset nowUtc)
    {
        HasEnabledPeers = hasEnabledPeers;
        HasFreshVerdict = true;
        _lastVerdictUtcTicks = nowUtc.UtcTicks;
    }

    // Delegates to PeerUploadGate with the current verdict, its age and
    // FreshWindow.
    public static bool ShouldSuppressUpload(DateTimeOffset nowUtc)
        => PeerUploadGate.ShouldSuppressUpload(
            HasFreshVerdict,
            HasEnabledPeers,
            new DateTimeOffset(_lastVerdictUtcTicks, TimeSpan.Zero),
            nowUtc,
            FreshWindow);

    // Rising-edge reset so suppression that disengaged and re-engaged
    // announces again.
    public static bool ShouldAnnounceSuppression(bool suppressing)
    {
        // Any non-suppressing call re-arms the announcement.
        if (!suppressing)
        {
            _suppressionAnnounced = false;
            return false;
        }

        if (_suppressionAnnounced)
        {
            return false;
        }

        _suppressionAnnounced = true;
        return true;
    }
}

internal sealed record PeerStateResponse(bool HasEnabledPeers, int EnabledPeerCount);
