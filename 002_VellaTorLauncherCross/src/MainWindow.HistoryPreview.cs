using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// Loads the preview of a clipboard history row when the row is expanded.
public partial class MainWindow
{
    /// <summary>
    /// Own events are read from the relay, accepted contact clips from local history. A row whose
    /// account or transfer context has moved on, or a clip kept only locally, previews as unavailable.
    /// </summary>
    private async Task<ClipboardHistoryPreview> LoadVisibleHistoryPreviewAsync(
        TransferOperationContext previewContext,
        ClipboardHistorySource historySource,
        CancellationToken accountLifecycle,
        CancellationToken cancellationToken)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(accountLifecycle, cancellationToken);
        if (!IsCurrentTransferContext(previewContext)) return ClipboardHistoryPreview.Unavailable();
        var preview = historySource switch
        {
            ClipboardHistorySource.OwnEvent own => await _clipboardSync.PreviewHistoryEventAsync(own.EventId, linked.Token),
            ClipboardHistorySource.AcceptedContact accepted => await ReadAndPreviewContactPayloadAsync(accepted, linked.Token),
            _ => ClipboardHistoryPreview.Unavailable(),
        };
        if (IsCurrentTransferContext(previewContext)) return preview;
        preview.Dispose();
        return ClipboardHistoryPreview.Unavailable();
    }
}
