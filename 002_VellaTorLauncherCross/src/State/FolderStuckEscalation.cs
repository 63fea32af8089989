namespace VellaTor.Launcher.Cross.State;

/// <summary>
/// Tells when a folder's agent keeps deferring work without ever making progress: once deferrals
/// have gone on for <see cref="StuckWindow"/> with at least <see cref="MinimumDeferrals"/> of them
/// and no progress in between, the next deferral escalates, once per stuck episode. Any progress
/// ends the episode.
/// </summary>
internal sealed class FolderStuckEscalation
{
    internal static readonly TimeSpan StuckWindow = TimeSpan.FromMinutes(10);
    internal const int MinimumDeferrals = 3;

    private DateTimeOffset? _firstDeferralUtc;
    private int _deferrals;
    private bool _escalated;

    /// <summary>True exactly when this deferral turns the episode into a stuck folder.</summary>
    public bool RegisterDeferral(DateTimeOffset observedUtc)
    {
        _firstDeferralUtc ??= observedUtc;
        _deferrals++;
        if (_escalated || _deferrals < MinimumDeferrals || observedUtc - _firstDeferralUtc.Value < StuckWindow)
            return false;
        _escalated = true;
        return true;
    }

    public void RegisterProgress()
    {
        _firstDeferralUtc = null;
        _deferrals = 0;
        _escalated = false;
    }
}
