using VellaTor.Core.Clipboard;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService
{
    /// <summary>
    /// Publishes like the plain call. With allowPlainTextFallback, targets the rich (HTML) clip
    /// failed for get the clip's plain text instead, and their results say so. An image has no text
    /// to fall back to, and a target that only missed its note recipient is left for a retry.
    /// </summary>
    internal async Task<IReadOnlyDictionary<string, TargetedClipboardPublishResult>> PublishSnapshotToDevicesAsync(
        ClipboardBundle bundle,
        IReadOnlyList<string> targetDeviceIds,
        string clientEventId,
        CancellationToken cancellationToken,
        string? noteText,
        bool allowPlainTextFallback,
        bool endsOperation = false)
    {
        var results = await PublishSnapshotToDevicesAsync(bundle, targetDeviceIds, clientEventId, cancellationToken, noteText, endsOperation);
        if (!allowPlainTextFallback || bundle.IsImage || !bundle.IsRich || string.IsNullOrEmpty(bundle.PlainText)) return results;
        var failed = results
            .Where(pair => !pair.Value.Succeeded && !pair.Value.RetryableMissingRecipient)
            .Select(pair => pair.Key)
            .ToArray();
        if (failed.Length == 0) return results;
        using var plain = ClipboardBundle.Create(bundle.PlainText);
        // Its own event id keeps the fallback publish apart from the rich one it follows.
        var retried = await PublishSnapshotToDevicesAsync(plain, failed, clientEventId + "-text", cancellationToken, noteText, endsOperation);
        var merged = new Dictionary<string, TargetedClipboardPublishResult>(results, StringComparer.Ordinal);
        foreach (var (target, result) in retried)
        {
            if (result is { Succeeded: true, EventId: { } eventId })
                merged[target] = TargetedClipboardPublishResult.Success(eventId, wasPlainTextFallback: true) with
                {
                    QueuedWhileOffline = result.QueuedWhileOffline,
                    DeliveredForManualCopy = result.DeliveredForManualCopy,
                    CommentNotShown = result.CommentNotShown,
                    CommentDroppedByRelay = result.CommentDroppedByRelay,
                    CommentNotShownDeviceIds = result.CommentNotShownDeviceIds,
                };
        }
        return merged;
    }
}
