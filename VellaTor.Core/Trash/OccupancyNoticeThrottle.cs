namespace VellaTor.Core.Trash;

/// <summary>
/// Rate-limits the trash occupancy notice: once when it becomes recommended, then at most once per
/// interval while it stays so. A sweep that no longer recommends it resets the streak.
/// </summary>
public sealed class OccupancyNoticeThrottle(TimeSpan minimumInterval)
{
    private DateTimeOffset? _lastLoggedUtc;

    public bool ShouldLog(bool noticeRecommended, DateTimeOffset nowUtc)
    {
        if (!noticeRecommended)
        {
            _lastLoggedUtc = null;
            return false;
        }
        if (_lastLoggedUtc is { } last && nowUtc - last < minimumInterval)
            return false;
        _lastLoggedUtc = nowUtc;
        return true;
    }
}
