global using IncomingTransferItem = VellaTor.Launcher.Cross.IncomingTransferViewModel;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// Saving a pending incoming file to a path the user already chose.
public partial class MainWindow
{
    private IncomingTransferIo? _incomingIoInstance;

    private IncomingTransferIo _incomingIo => _incomingIoInstance ??= new IncomingTransferIo(this);

    private sealed class IncomingTransferIo(MainWindow window)
    {
        public Task AcceptAsync(IncomingTransferItem item, string localPath) => window.SaveIncomingToPathAsync(item, localPath);
    }

    /// <summary>
    /// The same order as Save As: the bytes are staged beside the destination and verified, the
    /// receipt is recorded, and only then is the relay acked. A failure before the receipt leaves the
    /// relay copy for a retry.
    /// </summary>
    private async Task SaveIncomingToPathAsync(IncomingTransferItem incoming, string localPath)
    {
        var context = CaptureTransferContext();
        var lifecycle = CaptureFolderE2eLifecycleToken();
        var apiBaseUrl = RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
        var stagingPath = localPath + ".vellator-pending-" + Guid.NewGuid().ToString("N") + ".tmp";
        var receiptRecorded = false;
        try
        {
            var bearers = CreateManualTransferBearerProviders(apiBaseUrl, lifecycle, allowSessionCredentialDuringTeardown: true);
            var download = await ManualTransferReceiver.DownloadAsync(
                apiBaseUrl, incoming.TransferId, bearers.Item1, token => bearers.Item3(token, TimeSpan.FromMinutes(5)),
                async (stream, ct) =>
                {
                    await using var outFile = File.Create(stagingPath);
                    await stream.CopyToAsync(outFile, ct);
                },
                cancellationToken: lifecycle,
                bearerWithRefresh: bearers.Item2);
            if (!download.Ok)
            {
                TryDeleteReceivedPartial(stagingPath);
                ReportReceiveFailure($"Saving '{incoming.FileName}' failed: HTTP {(int)download.Status}.", $"incoming-save-http-{(int)download.Status}");
                return;
            }
            long size;
            string sha256;
            await using (var staged = File.OpenRead(stagingPath))
            {
                size = staged.Length;
                sha256 = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(staged, lifecycle));
            }
            var verdict = ReceivedTransferValidator.Validate(size, sha256, incoming.SizeBytes, incoming.ContentHash);
            if (!verdict.IsValid)
            {
                TryDeleteReceivedPartial(stagingPath);
                ReportReceiveFailure($"Saved bytes for '{incoming.FileName}' failed verification ({verdict.Reason}); not acked.", $"incoming-save-verify-{verdict.Kind}");
                return;
            }
            var receipt = new ReceivedTransferRecord(
                incoming.TransferId, Path.GetFileName(localPath), incoming.SenderDeviceName, size,
                DateTimeOffset.UtcNow.ToString("O"), localPath, context.OwnerAccountId, context.OwnerRelay,
                ReceivedTransferAckState.AckPending, incoming.NoteText, context.DeviceId, context.AccountGeneration, sha256);
            receiptRecorded = TryMutateReceivedReceipt(context, lifecycle, () =>
            {
                // The save dialog already confirmed replacing an existing file. Without a receipt the
                // bytes go back to staging, so no file stays under the final name unrecorded.
                File.Move(stagingPath, localPath, overwrite: true);
                if (ReceivedTransferStore.Record(receipt)) return true;
                File.Move(localPath, stagingPath);
                return false;
            });
            if (!receiptRecorded)
            {
                TryDeleteReceivedPartial(stagingPath);
                ReportReceiveFailure($"Saved '{incoming.FileName}' but its receipt was not recorded; not acked.", "incoming-save-journal-write-failed");
                return;
            }
            var ack = await ManualTransferReceiver.AckAsync(
                apiBaseUrl, incoming.TransferId, bearers.Item1, token => bearers.Item3(token, RelayRequestTimeout),
                cancellationToken: lifecycle, bearerWithRefresh: bearers.Item2);
            if (ack.Ok)
                TryMutateReceivedReceipt(context, lifecycle, () =>
                    ReceivedTransferStore.UpdateAckState(incoming.TransferId, ReceivedTransferAckState.AckComplete, owner: context));
            if (!IsCurrentTransferContext(context)) return;
            _incomingTransfers.Remove(incoming);
            IncomingEmptyText.IsVisible = _incomingTransfers.Count == 0;
            RetireHandledTransferAttention(incoming.TransferId);
            await RefreshTransfersAsync();
        }
        catch (OperationCanceledException) when (lifecycle.IsCancellationRequested)
        {
            if (!receiptRecorded) TryDeleteReceivedPartial(stagingPath);
        }
        catch (Exception ex)
        {
            if (!receiptRecorded) TryDeleteReceivedPartial(stagingPath);
            DiagLog.Fail("RECV", "incoming-save", "exception", ex);
        }
    }
}
