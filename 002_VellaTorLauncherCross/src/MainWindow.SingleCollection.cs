using System.Threading;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// One file of the pending single collection: the upload, and what an accepted file records.
public partial class MainWindow
{
    /// <summary>
    /// Uploads one collection file to the pending collection's relay. A note the relay cannot
    /// carry fails before upload; a result that lands after the collection was replaced, or the
    /// account or context changed, is dropped as cancelled.
    /// </summary>
    private async Task<FileSendOutcome> SendOneAsync(FileSendRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_pendingSingleCollection is not { } pending || !IsPendingSingleCollection(pending))
            throw new OperationCanceledException(cancellationToken);
        if (!_manualSendView.CanSendFileNote(request.NoteText))
            throw new SingleCollectionNoteUnsupportedException();
        var result = await _fileSendCoordinator.SendAsync(
            pending.ServerUrl,
            request.FilePath,
            request.FileName,
            request.Target,
            request.ClientTransferId,
            _ => { },
            request.NoteText,
            recipientDisplayName: null,
            contentFingerprint: request.ExpectedContentFingerprint);
        if (!IsPendingSingleCollection(pending))
            throw new OperationCanceledException(cancellationToken);
        return result;
    }

    /// <summary>An accepted file is remembered locally and its delivery receipt tracked under the collection's scope.</summary>
    private void AcceptSentFolderRow(FileSendRequest request, FileSendOutcome outcome)
    {
        if (_pendingSingleCollection is not { } pending) return;
        var transferId = ManualTransferDeliveryReceipt.TryGetTransferId(outcome.SuccessJson);
        if (transferId is null) return;
        SentFileLocalStore.Record(transferId, request.FilePath);
        _outstandingDeliveryReceipts.Track(pending.ReceiptScope, transferId);
    }
}
