namespace VellaTor.Core.Sync;

/// <summary>Lifetime of the <see cref="IncomingChangeNotice"/>s a folder's status report carries.</summary>
public static class IncomingChangeNoticeTracker
{
    /// <summary>A notice observed longer ago than this is no longer shown.</summary>
    public static readonly TimeSpan Retention = TimeSpan.FromHours(24);
}
