/*
 * Handles two flows: a Save As path that downloads a pending incoming transfer to a location the
 * user picks, and a guarded save of a folder's resolved files path. Save As stages the bytes
 * beside the destination and checks their size and SHA-256 against the incoming record. It then
 * moves the file into place and records a receipt in one mutation, records a native commit, acks
 * the relay and marks the receipt complete. Both methods recheck a captured transfer context at
 * several points, so work from a context that is no longer current skips some UI updates.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Avalonia.Controls.Window,
    IFolderUpdatesActions, IIncomingChangeActions
{
    // Save As for a pending incoming transfer: the user picks a
    // destination, the file is downloaded to a staging file beside
    // it and verified, the local receipt is recorded, and only then
    // is the relay acked. A failure before the receipt is recorded
    // leaves the relay copy in place for a retry.
    private async void OnIncomingSaveAsClick(object? sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag is a string transfer id are handled. An id missing from the
        // pending list exits without any message.
        if (sender is not Button { Tag: string transferId }) return;
        var incoming = _incomingTransfers.FirstOrDefault(t => t.TransferId == transferId);
        if (incoming == null) return;

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return;
        // The context and lifecycle token are captured before the picker awaits, so later steps
        // can tell whether they went stale while the dialog was open.
        var receiveContext = CaptureTransferContext();
        var receiveLifecycleToken = CaptureFolderE2eLifecycleToken();

        var file = await topLevel.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            SuggestedFileName = incoming.FileName,
            Title = Core.Localization.Loc.T("Main_Picker_SaveReceivedFile")
        });
        if (file == null) return;   // host cancelled — the file stays pending

        // File.Create and File.Move below need a filesystem path, so a picked item that yields
        // none is reported and nothing is downloaded.
        string? localPath = file.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(localPath))
        {
            SendStatusText.Text = Core.Localization.Loc.TF(
                "Send_Reject_NoLocalPath",
                file.Name);
            SendProgressPanel.IsVisible = true;
            ReportReceiveFailure(
                $"Manual Save of '{incoming.FileName}' could not resolve a local path for the chosen " +
                "destination, so the file was not downloaded.",
                "manual-save-no-local-path");
            return;
        }

        // Stage next to the chosen destination first; the staged
        // bytes are verified before any receipt is recorded.
        string stagingPath = localPath + ".vellator-pending-" + Guid.NewGuid().ToString("N") + ".tmp";
        // Becomes true once the native commit step begins. After that, the catch blocks stop
        // deleting the staging path, because the bytes already sit at localPath under a recorded
        // receipt.
        bool resolutionMutationStarted = false;
        // Whitespace and trailing slashes are removed before the API base is resolved, so "host/ "
        // and "host" resolve alike.
        string relayTrim = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        string apiBaseUrl = RelayEndpointResolver.ResolveApiBaseUrl(relayTrim);
        try
        {
            // The three tuple members are passed as the plain bearer, the refreshing bearer and a
            // factory that takes a timeout. The download gives it five minutes, while the ack uses
            // RelayRequestTimeout.
            var bearers = CreateManualTransferBearerProviders(
                apiBaseUrl,
                receiveLifecycleToken,
                allowSessionCredentialDuringTeardown: true);

            var download = await ManualTransferReceiver.DownloadAsync(
                apiBaseUrl, transferId, bearers.Item1, token => bearers.Item3(token, TimeSpan.FromMinutes(5)),
                async (stream, ct) =>
                {
                    // File.Create truncates any file already at the staging path, so only this
                    // download's bytes are hashed.
                    await using var outFile = System.IO.File.Create(stagingPath);
                    await stream.CopyToAsync(outFile, ct);
                },
                cancellationToken: receiveLifecycleToken,
                bearerWithRefresh: bearers.Item2);
            // On failure the partial staging file is removed first. NoSession picks the session
            // message; otherwise the HTTP code is shown, and status 404, for example, yields the
            // key "manual-save-http-404".
            if (!download.Ok)
            {
                TryDeleteReceivedPartial(stagingPath);
                SendStatusText.Text = download.NoSession
                    ? Core.Localization.Loc.T("Main_SessionTokenRequired")
                    : Core.Localization.Loc.TF("Main_DownloadFailedHttp", (int)download.Status);
                SendProgressPanel.IsVisible = true;
                ReportReceiveFailure(
                    download.NoSession
                        ? $"Manual Save of '{incoming.FileName}' has no usable session."
                        : $"Manual Save of '{incoming.FileName}' failed: HTTP {(int)download.Status}.",
                    download.NoSession ? "manual-save-no-session" : $"manual-save-http-{(int)download.Status}");
                return;
            }

            // Size and hash are read back from the staged file on disk, not from the stream.
            // Convert.ToHexString produces uppercase hex.
            long actualSizeBytes;
            string actualSha256;
            await using (var stagedFile = System.IO.File.OpenRead(stagingPath))
            {
                actualSizeBytes = stagedFile.Length;
                byte[] hash = await System.Security.Cryptography.SHA256.HashDataAsync(stagedFile);
                actualSha256 = Convert.ToHexString(hash);
            }
            // Compares the staged bytes with the size and content hash the incoming record
            // declared. On a mismatch there is no ack, and verdict.Kind becomes part of the
            // failure key.
            var verdict = VellaTor.Core.Transfers.ReceivedTransferValidator.Validate(
                actualSizeBytes, actualSha256,
                incoming.SizeBytes, incoming.ContentHash);
            if (!verdict.IsValid)
            {
                TryDeleteReceivedPartial(stagingPath);
                SendStatusText.Text = Core.Localization.Loc.TF("Main_ReceivedFileFailedVerify", incoming.FileName);
                SendProgressPanel.IsVisible = true;
                DiagLog.Fail("RECV", "verify",
                    $"{verdict.Reason} file={incoming.FileName} id={transferId} — NOT acked (manual save)");
                ReportReceiveFailure(
                    $"Manually saved bytes for '{incoming.FileName}' failed verification " +
                    $"({verdict.Reason}); NOT acked, so the relay copy survives for a retry.",
                    $"manual-save-verify-{verdict.Kind}");
                return;
            }

            // The receipt starts as AckPending. FileName is the name the user chose, which can
            // differ from incoming.FileName, and ContentHash is the hash computed locally.
            var finalizedManualReceipt = new ReceivedTransferRecord(
                TransferId: transferId,
                FileName: Path.GetFileName(localPath),
                SenderDeviceName: incoming.SenderDeviceName,
                SizeBytes: incoming.SizeBytes,
                ReceivedAt: DateTimeOffset.UtcNow.ToString("O"),
                LocalPath: localPath,
                OwnerAccountId: receiveContext.OwnerAccountId,
                OwnerRelay: receiveContext.OwnerRelay,
                AckState: ReceivedTransferAckState.AckPending,
                NoteText: incoming.NoteText,
                DeviceId: receiveContext.DeviceId,
                AccountGeneration: receiveContext.AccountGeneration,
                ContentHash: actualSha256,
                TransformedIdempotencyKey: null,
                DeliveredVersion: null,
                TrustedCommitted: true,
                AwaitingPeerConfirmation: false,
                FinalizationEpoch: 1);
            // The lambda's result reports whether Record succeeded. False leads to the staging
            // cleanup below.
            bool receiptRecorded = TryMutateReceivedReceipt(
                receiveContext,
                receiveLifecycleToken,
                () =>
                {
                    // The verified bytes replace the chosen destination before the receipt names
                    // it. Without a receipt they go back to staging, so no file stays under the
                    // final name unrecorded.
                    System.IO.File.Move(stagingPath, localPath, overwrite: true);
                    if (ReceivedTransferStore.Record(finalizedManualReceipt)) return true;
                    // When Record fails, the file is moved back to staging so the cleanup below
                    // deletes it.
                    System.IO.File.Move(localPath, stagingPath);
                    return false;
                });
            if (!receiptRecorded)
            {
                TryDeleteReceivedPartial(stagingPath);
                // Cleanup has already run. A stale context or a cancelled token ends here without
                // any status text or failure report.
                if (!IsCurrentTransferContext(receiveContext) || receiveLifecycleToken.IsCancellationRequested)
                    return;
                SendStatusText.Text = Core.Localization.Loc.TF("Main_ReceivedFileReceiptNotRecorded", incoming.FileName);
                SendProgressPanel.IsVisible = true;
                ReportReceiveFailure(
                    $"Manually saved '{incoming.FileName}' but the local receipt journal could not be " +
                    "written, so the relay was NOT acked and its copy is left in place.",
                    "manual-save-journal-write-failed");
                return;
            }

            // From here on, the catch blocks leave the staging path alone.
            resolutionMutationStarted = true;
            await GetManualTransferE2eClient().RecordNativeCommitAsync(
                transferId, localPath, receiveLifecycleToken);

            // The ack begins only after the durable local receipt
            // exists. An ack failure leaves the receipt as owed; later
            // polls retry it.
            var ack = await VellaTor.Core.Transfers.ManualTransferReceiver.AckAsync(
                apiBaseUrl, transferId,
                bearers.Item1, token => bearers.Item3(token, RelayRequestTimeout),
                cancellationToken: receiveLifecycleToken,
                bearerWithRefresh: bearers.Item2);
            // An ack failure is only reported. The receipt stays AckPending, and the transfer
            // still leaves the pending list below.
            if (!ack.Ok)
            {
                ReportReceiveFailure(
                    $"Manually saved '{incoming.FileName}' but the ack failed: HTTP {(int)ack.Status}. " +
                    "The delivery receipt is recorded as owed and is retried on later polls.",
                    $"manual-save-ack-http-{(int)ack.Status}");
            }
            else if (TryMutateReceivedReceipt(receiveContext, receiveLifecycleToken, () =>
                ReceivedTransferStore.UpdateAckState(
                    transferId, ReceivedTransferAckState.AckComplete,
                    owner: receiveContext)))
            {
                ClearReceiveFailures("manual-save-");
            }

            // The pending list and notifications are updated only for the context that started the
            // save.
            if (!IsCurrentTransferContext(receiveContext)) return;
            _incomingTransfers.Remove(incoming);
            // Shows the empty-state text when this removal emptied the list.
            IncomingEmptyText.IsVisible = _incomingTransfers.Count == 0;
            RetireHandledTransferAttention(transferId);
            NotifyFileReceived(transferId, incoming.FileName, incoming.SenderDeviceName);
            await RefreshTransfersAsync();
        }
        catch (OperationCanceledException) when (receiveLifecycleToken.IsCancellationRequested)
        {
            if (!resolutionMutationStarted) TryDeleteReceivedPartial(stagingPath);
        }
        catch (Exception ex)
        {
            // The status text and telemetry say the file stays pending, since the relay is acked
            // only on the path above.
            if (!resolutionMutationStarted) TryDeleteReceivedPartial(stagingPath);
            SendStatusText.Text = Core.Localization.Loc.TF("Main_DownloadError", SendFailureText.PlainCause(ex));
            SendProgressPanel.IsVisible = true;
            DiagLog.Fail("RECV", "manual-save", "exception", ex);
            VellaTor.Core.Diagnostics.Telemetry.CaptureError(
                $"Manual Save of '{incoming.FileName}' threw; the file stays pending on the relay.", ex);
        }
    }

    // Saves the folder's resolved file path only while the binding
    // and transfer context are still current.
    private async Task<bool> TryResolveFolderFilesPathAsync(
        FolderEntry folderOverride,
        string expectedPreviousBindingPath,
        VellaTor.Launcher.Cross.Services.TransferOperationContext? expectedContext = null,
        Func<bool>? bindingCurrent = null)
    {
        // A null bindingCurrent counts as current; only an explicit false stops the save.
        if (bindingCurrent?.Invoke() == false) return false;

        // Account teardown, or a context that has changed since the caller captured it, rejects
        // the save before anything is queued.
        if (_accountTeardownInProgress ||
            (expectedContext is { } expected && !IsCurrentTransferContext(expected)))
        {
            return false;
        }

        // Folders are normalized before the settings record is captured, so the queued save writes
        // the normalized list.
        _folders = NormalizeFolderEntries(_folders);
        // True only when there is no verified user id and settings already mark email as skipped.
        bool emailSkipped = string.IsNullOrEmpty(_verifiedUserId) &&
            _settingsService.Raw?.EmailSkipped == true;
        var folderRecord = CaptureSettingsRecord(
                emailSkipped,
                _settingsService.Raw?.BackupNudgeDismissed ?? false);
        // saveVerified reports whether the file path was saved.
        // Callers remain responsible for asking this method from a
        // still-current binding context.
        bool saveVerified = await _receivedFolderSaveCoordinator.EnqueueVerifiedSave(async () =>
        {
            if (bindingCurrent?.Invoke() is false)
                return false;
            if (expectedContext is { } expectedSaveContext)
            {
                if (_accountTeardownInProgress ||
                    !IsCurrentTransferContext(expectedSaveContext))
                {
                    return false;
                }
            }
            // The write goes through only if the stored binding path still equals
            // expectedPreviousBindingPath, which stops a later rebinding from being overwritten.
            if (!_settingsService.SaveResolvedFolderFilesPathIfMatching(
                    folderRecord,
                    expectedPreviousBindingPath))
            {
                // After a rejected write, local folders are resynced from settings only when a
                // binding callback exists and returns true and no expected context was given.
                if (bindingCurrent?.Invoke() is true &&
                    expectedContext is not { } expectedNackContext)
                {
                    SynchronizeFoldersFromSettings();
                    RefreshFolderViewModels();
                }
                return false;
            }
            return true;
        });
        // The view is refreshed only when the save succeeded, the binding still holds (a null
        // callback counts as holding), and any given context is still current.
        if (saveVerified && (bindingCurrent?.Invoke() ?? true)
            && (!expectedContext.HasValue || IsCurrentTransferContext(expectedContext.Value)))
        {
            RefreshFolderViewModels();
        }
        return saveVerified;
    }
}
