namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService
{
    /// <summary>
    /// Reads one of this account's history events for a preview, never touching the clipboard.
    /// An event that cannot be read or opened previews as unavailable.
    /// </summary>
    internal async Task<ClipboardHistoryPreview> PreviewHistoryEventAsync(long eventId, CancellationToken cancellationToken)
    {
        ClipboardHistoryPreview? preview = null;
        var result = await ApplyHistoryEventCoreAsync(
            eventId,
            payload => preview = ClipboardHistoryPreview.FromPayload(payload),
            cancellationToken,
            null);
        if (result.Succeeded && preview is not null) return preview;
        preview?.Dispose();
        return ClipboardHistoryPreview.Unavailable();
    }
}
