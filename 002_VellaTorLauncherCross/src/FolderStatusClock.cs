using VellaTor.Core.Sync;

namespace VellaTor.Launcher.Cross;

/// <summary>When a folder row's diagnosis must be looked at again without a new report.</summary>
internal static class FolderStatusClock
{
    /// <summary>
    /// The earliest future moment among the diagnosis' own decision deadline and the moment the
    /// last report goes stale; null when neither lies ahead.
    /// </summary>
    internal static DateTimeOffset? NextDeadline(
        DateTimeOffset? decisionDeadlineUtc, SyncStatusReport? report, DateTimeOffset? reportReceivedUtc, DateTimeOffset nowUtc)
    {
        DateTimeOffset? staleAt = report is not null && reportReceivedUtc is { } received
            ? received + FolderPresentationReducer.StatusReportFreshnessWindow
            : null;
        return new[] { decisionDeadlineUtc, staleAt }
            .Where(moment => moment is { } value && value > nowUtc)
            .Min();
    }
}
