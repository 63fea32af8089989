using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// Sends the files as one collection: the relay's eligibility is checked first, then the batch
    /// goes out. When the check fails for a reason other than cancellation, the files go one by
    /// one through the individual collection instead.
    /// </summary>
    private async Task RunDesktopCollectionWithFallbackAsync(
        IReadOnlyList<SendFileDraftItem> files,
        ManualSendTarget target,
        string note,
        Func<BatchSendOperationSnapshot, CancellationToken, Action<CancellationToken>, Task<BatchSendRuntime>> runtimeFactory)
    {
        // Without a batch owner the collection submit reports why (sign-in or relay) itself.
        if (!TryCaptureBatchSendOwner(out var owner, out var generation))
        {
            await SubmitDesktopCollectionAsync(files, target, note);
            return;
        }
        var context = CaptureTransferContext();
        var revision = _manualSendView.DraftRevision;
        using var cancellation = new CancellationTokenSource();
        _singleCollectionCancellation = cancellation;
        try
        {
            var operationId = Guid.NewGuid().ToString("N");
            BatchSendOperationSnapshot initial = new(
                1, 0, operationId, operationId, target.IsContact ? "contact-account" : "own-device", target.IsContact ? 2 : 1, owner,
                new BatchSendDestination(target.IsContact ? "contactAccount" : "ownDevice", target.Id, target.DisplayName),
                generation, _manualSendView.Draft.Files.Revision, DateTimeOffset.UtcNow,
                files.Select((file, index) => new BatchSendItem(
                        index, Guid.NewGuid().ToString("N"), file.FileName, file.SizeBytes,
                        file.SourceIdentity, file.SourcePath, file.SourceStamp,
                        null, null, null, null, null, null, null, "missing", "reserved", "none", null, 0L))
                    .ToArray(), files.Sum(file => file.SizeBytes), null, !string.IsNullOrEmpty(note), "Initial",
                null, null, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null,
                generation);
            await RunBatchSendOwnerAsync(initial, files, target, note, context, generation, runtimeFactory,
                () => IsCurrentTransferContext(context) && _manualSendView.DraftRevision == revision,
                cancellation);
        }
        catch (Exception ex) when (ex is not OperationCanceledException && IsCurrentTransferContext(context)
                                   && _accountGeneration.IsCurrent(generation))
        {
            DiagLog.Warn("SEND", "collection check failed; sending the files individually: " + ex.GetType().Name);
            PendingSingleCollection pending = new(
                new SingleTransferCollection(files, target, note),
                context, generation, revision,
                (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'), DeliveryReceiptScope());
            _pendingSingleCollection = pending;
            // The pending collection's send reports its own cancel and failure and paints the end
            // state, so nothing escapes into the Send page's handler.
            await SendPendingSingleCollectionAsync(pending, cancellation);
        }
        finally
        {
            if (ReferenceEquals(_singleCollectionCancellation, cancellation))
                _singleCollectionCancellation = null;
        }
    }
}
