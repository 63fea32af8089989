namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService
{
    /// <summary>
    /// Puts one of this account's history events back on the clipboard. The fetch ends with
    /// <paramref name="cancellationToken"/>; a write already begun runs on <paramref name="completionCancellationToken"/>.
    /// </summary>
    internal Task<ClipboardHistoryActionResult> CopyHistoryEventAsync(
        long eventId,
        CancellationToken cancellationToken,
        CancellationToken completionCancellationToken)
        => ApplyHistoryEventCoreAsync(eventId, null, cancellationToken, completionCancellationToken);
}
