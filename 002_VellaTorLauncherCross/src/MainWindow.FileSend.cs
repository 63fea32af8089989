using System.IO;
using System.Net;
using System.Text.Json;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross;

// The single-file send pipeline: the coordinator and its upload, a one-item batch on the window's batch sender.
public partial class MainWindow
{
    private FileSendCoordinator? _fileSendCoordinatorCore;

    private FileSendCoordinator _fileSendCoordinator => _fileSendCoordinatorCore ??= new FileSendCoordinator(UploadSingleFileAsync);

    /// <summary>
    /// Sends one file as a one-item batch (own device or contact account). No account owner means
    /// no session; the relay's refusal comes back as its code; the transfer id of the item is the
    /// success payload the receipt tracking reads.
    /// </summary>
    private async Task<FileSendOutcome> UploadSingleFileAsync(
        FileSendRequest request,
        string serverUrl,
        string? recipientDisplayName,
        Action started,
        IProgress<UploadByteProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (_desktopBatchSend is not { } sender)
            throw new InvalidOperationException("Sending is unavailable on this device.");
        if (!TryCaptureBatchSendOwner(out var owner, out var generation))
            return new FileSendOutcome(request) { NoSession = true };
        var source = new FileInfo(request.FilePath);
        if (!source.Exists)
            throw new FileNotFoundException("The file to send is gone.", request.FilePath);
        var file = new SendFileDraftItem
        {
            SourcePath = source.FullName,
            FileName = request.FileName,
            SizeBytes = source.Length,
            Fingerprint = request.ExpectedContentFingerprint ?? string.Empty,
            SourceStamp = source.LastWriteTimeUtc.Ticks,
        };
        var target = request.Target;
        string? operationId = null;
        void Progress(BatchSendOperationSnapshot batch, UploadByteProgress value)
        {
            if (batch.OperationId == operationId) progress?.Report(value);
        }
        sender.ProgressChanged += Progress;
        // Cancelling this send is the batch's own cancel, which withdraws the relay batch and ends
        // the run Cancelled; an ended run token alone would leave the batch for the next resume
        // to finish. A closing window ends the run through the sender's disposal instead.
        using var cancel = cancellationToken.Register(() =>
        {
            if (operationId is { } id && !_isClosing) sender.Cancel(id);
        });
        try
        {
            var batch = await sender.SubmitOneAsync(owner, generation, file, request.ClientTransferId,
                new BatchSendDestination(target.IsContact ? "contactAccount" : "ownDevice", target.Id,
                    recipientDisplayName ?? target.DisplayName),
                request.NoteText,
                id =>
                {
                    operationId = id;
                    started();
                });
            if (batch.Phase == "Cancelled")
                return new FileSendOutcome(request) { FailureKind = FileSendFailureKind.Cancelled };
            if (batch.HasDurableHandoff || BatchSendPresentation.ReachedRecipient(batch))
                return new FileSendOutcome(request)
                {
                    Status = HttpStatusCode.OK,
                    SuccessJson = JsonSerializer.Serialize(new
                    {
                        id = batch.Items[0].RemoteTransferId,
                        clientTransferId = batch.Items[0].ClientTransferId,
                        batchId = batch.RemoteBatchId,
                    }),
                };
            var code = batch.LastErrorCode ?? batch.Items[0].LastErrorCode;
            // A batch row keeps the relay's code, not its HTTP status: no status is claimed here.
            return new FileSendOutcome(request)
            {
                ErrorBody = JsonSerializer.Serialize(new { code, error = code }),
                AdmissionFailure = code == TransferSendAdmission.DailyLimitCode ? new TransferAdmissionFailure(code) : null,
            };
        }
        finally
        {
            sender.ProgressChanged -= Progress;
        }
    }
}
