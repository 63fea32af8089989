using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
namespace VellaTor.Launcher.Cross;
public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Automatic receive: download the file to a staging path, verify it, journal the receipt
    /// and only AFTER the bytes are safely on disk ask the server to release its own copy.
    /// No dialog and no click - and because nothing is acked until the file is on disk, a
    /// failure anywhere (download, verify, write) leaves the file on the server to try on the
    /// next poll. The receipt is journalled before the ack goes out, so a receipt failure keeps
    /// the file on the server rather than the reverse.
    /// </summary>
    private async Task AutoReceiveTransferAsync(string serverUrl, ManualTransferDto t)
    {
        // The context and lifecycle token are captured once, before any await. Every later check
        // compares against this snapshot, so a receive that began under one account never writes,
        // notifies or acks under another.
        var receiveContext = CaptureTransferContext();
        var receiveLifecycleToken = CaptureFolderE2eLifecycleToken();
        // A null owner leaves the receipt in the unattributed bucket, which never shows in a
        // signed-in account's history - the file is saved but its existence would be invisible.
        if (receiveContext.OwnerAccountId == null)
        {
            // This is reported but does not stop the receive. The download, journal and ack all
            // still run with a null owner.
            ReportReceiveFailure(
                "Receiving '" +
                    t.OriginalFileName +
                    "' with no resolvable account id: the file is saved, but the receipt cannot " +
                    "be attributed and will not appear in this account's transfer history.",
                "auto-receive-unattributed-owner");
        }
        // These flags are read by the catch and finally blocks to decide what to delete and
        // whether to reopen attention. Each one is set only after its step has fully succeeded.
        var savedName = string.Empty;
        var senderLabel = string.Empty;
        var savedOnDisk = false;
        var journalled = false;
        var movedToFinalPath = false;
        var stagingPath = string.Empty;
        try
        {
            // Bearer providers for this receive; a token is only handed out while the captured
            // transfer context is still current.
            var (receiveBearer, receiveBearerWithRefresh, _) =
                CreateManualTransferBearerProviders(
                    serverUrl,
                    receiveLifecycleToken,
                    returnFreshAtRefreshGrant: true);
            // The context is checked both before and after the await. The bearer call can outlast
            // an account switch, and a null token means no request is made under a stale context.
            Func<Task<string?>> tokenProvider = async () =>
            {
                receiveLifecycleToken.ThrowIfCancellationRequested();
                if (!IsCurrentTransferContext(receiveContext))
                {
                    return null;
                }
                var token = await receiveBearer();
                receiveLifecycleToken.ThrowIfCancellationRequested();
                return IsCurrentTransferContext(receiveContext) ? token : null;
            };
            // Each client gets a five-minute timeout, which covers the whole body copy of a large
            // file. The encrypted manual-transfer client hands the item's bytes back opened.
            Func<string, HttpClient> clientFactory = token => CreateManualTransferClientForApi(
                token,
                TimeSpan.FromMinutes(5));

            var receivedDir = ResolveWritableReceivedFolder();
            Directory.CreateDirectory(receivedDir);
            // The unique name is chosen from what exists right now. The download itself goes to a
            // per-receive staging name, for example "a.pdf" becomes "a.pdf.vellator-pending-<32
            // hex chars>.tmp". This keeps a partial write off the real name and keeps two receives
            // of the same name apart.
            var destPath = LauncherHelpers.GetUniqueFilePath(receivedDir, t.OriginalFileName, File.Exists);
            stagingPath = destPath + ".vellator-pending-" + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                var outcome = await ManualTransferReceiver.DownloadAsync(
                    serverUrl,
                    t.Id,
                    tokenProvider,
                    clientFactory,
                    async (body, ct) =>
                    {
                    // File.Create truncates, so the staging file holds only the bytes of this
                    // body.
                    await using var fileStream = File.Create(stagingPath);
                    await body.CopyToAsync(fileStream, ct);
                    },
                    receiveLifecycleToken,
                    beginRetry: null,
                    bearerWithRefresh: receiveBearerWithRefresh);
                // On a failed download nothing is journalled or acked. The finally block reopens
                // the Transfers attention for this id.
                if (!outcome.Ok)
                {
                    TryDeleteReceivedPartial(stagingPath);
                    ReportReceiveFailure(
                        outcome.NoSession
                            ? "Auto-download of '" + t.OriginalFileName +
                                "' has no usable session; the file stays pending on the relay and " +
                                "never reaches this device."
                            : $"Auto-download of '{t.OriginalFileName}' failed: HTTP {(int)outcome.Status}. " +
                                "The file stays pending on the relay.",
                        outcome.NoSession
                            ? "auto-download-no-session"
                            : $"auto-download-http-{(int)outcome.Status}");
                    return;
                }

                // Integrity proof, computed as a stream over the staging file the reader just
                // wrote, so a large file is never loaded into one managed byte array.
                long writtenSize;
                string writtenHash;
                // The size and hash are taken from the file as written, not from the response, so
                // a short or corrupted write is caught here. The hash comes out as 64 uppercase
                // hex characters for SHA-256.
                await using (var verifyStream = File.OpenRead(stagingPath))
                {
                    writtenSize = verifyStream.Length;
                    var writtenBytes = await SHA256.HashDataAsync(verifyStream);
                    writtenHash = Convert.ToHexString(writtenBytes);
                }
                var verdict = ReceivedTransferValidator.Validate(
                    writtenSize,
                    writtenHash,
                    t.SizeBytes,
                    t.ContentHash);
                if (!verdict.IsValid)
                {
                    TryDeleteReceivedPartial(stagingPath);
                    DiagLog.Fail("RECV", "verify",
                        verdict.Reason + " file=" + t.OriginalFileName + " id=" + t.Id +
                        " — NOT acked (left pending for retry)");
                    ReportReceiveFailure(
                        "Received bytes for '" + t.OriginalFileName + "' failed verification (" +
                            verdict.Reason + "); the file was discarded and NOT acked, so the " +
                            "relay copy survives for a retry.",
                        "auto-receive-verify-" + verdict.Kind);
                    return;
                }

                // This can differ from t.OriginalFileName when the unique-path helper added a
                // suffix. The receipt records the name that is actually on disk.
                savedName = Path.GetFileName(destPath);
                senderLabel = TransferCounterpartName.ResolveForContact(
                    t.CounterpartUserId,
                    LookupContactNickname,
                    t.SenderDisplayName,
                    t.SenderDeviceName,
                    Loc.T("Transfers_Offers_UnknownSender"));
                // The receipt is written as AckOwed, before any ack. If the process stops between
                // the journal and the ack, the record still says the ack is owed.
                var receipt = new ReceivedTransferRecord(
                    Id: t.Id,
                    OriginalFileName: savedName,
                    SenderName: senderLabel,
                    SizeBytes: t.SizeBytes,
                    ReceivedAtUtc: DateTimeOffset.UtcNow.ToString("O"),
                    LocalPath: destPath,
                    OwnerAccountId: receiveContext.OwnerAccountId,
                    OwnerRelay: receiveContext.OwnerRelay,
                    AckState: ReceivedTransferAckState.AckOwed,
                    NoteText: t.NoteText,
                    OwnerDeviceId: receiveContext.DeviceId,
                    OwnerAccountGeneration: receiveContext.AccountGeneration,
                    ContentHash: writtenHash,
                    AdvisoryModeratedAtUtc: null,
                    null,
                    true,
                    false,
                    false,
                    1);
                // The move and the store add run as one serialized mutation. If Add throws after
                // the move, the moved file is deleted and the exception propagates, so no file is
                // left under the final name without a receipt.
                var committed = TryMutateReceivedReceipt(
                    receiveContext,
                    receiveLifecycleToken,
                    () =>
                    {
                        // The staged file is moved to its final name inside the serialized
                        // receipt mutation, so a failed journal write undoes the move.
                        var moved = false;
                        try
                        {
                            File.Move(stagingPath, destPath);
                            moved = true;
                            movedToFinalPath = true;
                            return _receivedStore.Add(receipt, receiveContext);
                        }
                        catch
                        {
                            if (moved)
                            {
                                TryDeleteReceivedPartial(destPath);
                            }
                            throw;
                        }
                    });
                // A false result can arrive after the move succeeded, for example when Add returns
                // false. The flag picks which of the two paths still holds the bytes.
                if (!committed)
                {
                    if (movedToFinalPath)
                    {
                        TryDeleteReceivedPartial(destPath);
                    }
                    else
                    {
                        TryDeleteReceivedPartial(stagingPath);
                    }
                }
                if (!committed)
                {
                    // If the context changed or the receive was cancelled, it returns quietly. The
                    // failure belongs to a session that is no longer shown.
                    if (!IsCurrentTransferContext(receiveContext)
                        || receiveLifecycleToken.IsCancellationRequested)
                    {
                        return;
                    }
                    ReportReceiveFailure(
                        "Received '" + t.OriginalFileName + "' but the local receipt journal could not be " +
                        "written, so the relay was NOT acked and its copy is left in place.",
                        "auto-receive-journal-write-failed");
                    return;
                }
                // From here on the file sits at its final path with a receipt. The outer catch
                // must no longer delete anything.
                journalled = true;

                // Record the local commit with the E2E client before the relay is acked.
                await GetManualTransferE2eClient().RecordNativeCommitAsync(
                    t.Id,
                    destPath,
                    receiveLifecycleToken);

                var ack = await ManualTransferReceiver.AckAsync(
                    serverUrl, t.Id, tokenProvider, clientFactory,
                    receiveLifecycleToken, beginRetry: null, bearerWithRefresh: receiveBearerWithRefresh);
                // The ack is marked confirmed only through the same serialized mutation. Old
                // failure keys are cleared only when that write lands.
                if (ack.Ok)
                {
                    if (TryMutateReceivedReceipt(
                            receiveContext,
                            receiveLifecycleToken,
                            () => _receivedStore.MarkAckConfirmed(t.Id, receiveContext)))
                    {
                        // Both prefixes match the failure keys reported above, including the
                        // per-status HTTP and verify-kind variants.
                        ClearReceiveFailures("auto-download-");
                        ClearReceiveFailures("auto-receive-");
                    }
                }
                else
                {
                    // A failed ack does not undo the receive. Execution continues, the file counts
                    // as saved, and the user is notified.
                    ReportReceiveFailure(
                        $"Received '{t.OriginalFileName}' but the ack failed: HTTP {(int)ack.Status}. " +
                            "The delivery receipt is recorded as owed and is retried on later polls.",
                        $"auto-receive-ack-http-{(int)ack.Status}");
                }
            }
            catch
            {
                // Only the staging file is removed here. After journalling, the bytes belong to
                // the receipt.
                if (!journalled)
                {
                    TryDeleteReceivedPartial(stagingPath);
                }
                throw;
            }

            DiagLog.Ok("RECV", "auto-received file=" + savedName + " from=" + senderLabel);
            // This is set whether or not the ack succeeded, because the file is on disk and
            // journalled either way.
            savedOnDisk = true;

            // The context is checked again on the UI thread, because the account can switch while
            // this is queued.
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                if (!IsCurrentTransferContext(receiveContext))
                {
                    return;
                }
                NotifyFileReceived(t.Id, savedName, senderLabel);
                await RefreshTransfersAsync();
            });
        }
        catch (OperationCanceledException) when (receiveLifecycleToken.IsCancellationRequested)
        {
            return;
        }
        catch (ManualTransferLocalStorageException localStorageError)
        {
            // Local-only failure: the relay copy still exists and a later poll can retry.
            DiagLog.Fail("RECV", "auto-download", "local-" + localStorageError.Kind, localStorageError);
            ReportReceiveFailure(
                $"Auto-download of '{t.OriginalFileName}' stopped on local storage ({localStorageError.Kind}); " +
                    "the file stays pending on the relay.",
                "auto-download-local-" + localStorageError.Kind);
        }
        catch (Exception ex)
        {
            DiagLog.Fail("RECV", "auto-download", "exception", ex);
            // Unexpected exceptions go to telemetry only. No keyed receive failure is shown for
            // them.
            Telemetry.CaptureError("Auto-receive of '" + t.OriginalFileName + "' threw; the file stays pending on the relay.", ex);
        }
        finally
        {
            // Runs on every exit path, the early returns above included.
            EndAutoReceive(t.Id);
            // A receive that did NOT save (download/verify/journal failure) still holds the file
            // pending on the relay, so the Transfers attention for it is reopened.
            if (!savedOnDisk && !receiveLifecycleToken.IsCancellationRequested)
            {
                // This is posted rather than awaited, and the context is checked when it runs. A
                // switch in between leaves the new account's attention untouched.
                Dispatcher.UIThread.Post(() =>
                {
                    if (IsCurrentTransferContext(receiveContext))
                    {
                        ReopenFailedTransferAttention(t.Id);
                    }
                });
            }
        }
    }

    /// <summary>
    /// Best-effort removal of a received file whose write failed part-way, so a truncated
    /// download never lingers under the real name. Never throws.
    /// </summary>
    private static void TryDeleteReceivedPartial(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Announce a saved incoming file. The body carries `fromDevice` so a user can
    /// distinguish files from different senders.
    /// </summary>
    private void NotifyFileReceived(string transferId, string fileName, string fromDevice)
    {
        AnnounceTransferStage(
            transferId,
            NotificationCategory.FileReceived,
            Loc.TP("Notify_FilesReceived", 1),
            Loc.TF("Notify_FileReceived_Body", fileName, fromDevice));
    }

    private async void SaveIncomingFileClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Only buttons whose Tag is an IncomingTransferItem start a save.
        if (sender is not Button { Tag: IncomingTransferItem item })
            return;

        var top = TopLevel.GetTopLevel(this);
        if (top is null)
            return;

        var options = new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = Loc.T("Incoming_SaveDialog_Title"),
            SuggestedFileName = item.OriginalFileName,
            DefaultExtension = System.IO.Path.GetExtension(item.OriginalFileName)
        };

        // The result is null when the user dismisses the picker.
        var result = await top.StorageProvider.SaveFilePickerAsync(options);
        if (result is null)
            return;

        await _incomingIo.AcceptAsync(item, result.Path.LocalPath);
    }

    /// <summary>
    /// Whether <paramref name="host"/> is the overlay that's topmost on the
    /// stack right now. Used by Avalonia overlay handlers to avoid a parent
    /// overlay swallowing keyboard events meant for a child modal that opened
    /// on top of it.
    /// </summary>
    internal bool IsTopmostOverlay(Control host)
    {
        var topmost = TopmostVisibleLayer();
        // With no visible layer, no host counts as topmost.
        return topmost.HasValue && topmost.Value.Host == host;
    }

    /// <summary>
    /// Wire PointerPressed on each overlay's OUTER backdrop so clicking the dim
    /// area OUTSIDE the card closes it (iOS-style backdrop dismissal). Each card's
    /// own PointerPressed handler marks ev.Handled, so a click on the card never reaches
    /// the backdrop and the card stays open.
    /// </summary>
    private void WireBackdropDismiss()
    {
        WireOverlayBackdrop(RenameDeviceOverlay, RenameDeviceTextBox);
        // The rename overlay cannot be dismissed while a rename is in flight.
        WireOverlayBackdrop(RenameFolderOverlay, RenameFolderTextBox, canClose: () => !_folderRenameOperations.IsBusy);
        // A backdrop click closes the scope overlay only when nothing is pending. That means the
        // close button is enabled, there are no draft changes and there is no new contact grant,
        // so unsaved edits are never dropped silently.
        WireOverlayBackdrop(FolderScopeOverlay, PrimaryFolderPicker,
            canClose: () => FolderScopeCloseButton.IsEnabled
                && _scopeDraft.GetChanges(_scopeDevices).Count == 0
                && !_scopeContacts.Any(contact => contact.IsNewGrant));
        WireOverlayBackdrop(ManageRelayOverlay);

        // Backdrop-only: the backdrop's only job is dismissal-without-save.
        WireOverlayBackdrop(AddDeviceOverlay);
        WireOverlayBackdrop(FileEventsOverlay);
        WireOverlayBackdrop(FolderDetailOverlay);
        WireOverlayBackdrop(ConflictsReportOverlay);
        WireOverlayBackdrop(UnsyncedReportOverlay);
        WireOverlayBackdrop(PlansOverlay);
    }

    internal VellaTor.Launcher.Cross.Controls.BannerSlotController BannerSlotController => _bannerSlot;

    private void InitializeBannerSlot()
    {
        _bannerSlot = new VellaTor.Launcher.Cross.Controls.BannerSlotController(
            BannerSlot, BannerSlotChrome, BannerSlotMoreButton,
            BannerSlotPager, BannerSlotPrevButton, BannerSlotNextButton, BannerSlotPagerText,
            new VellaTor.Launcher.Cross.Controls.BannerSlotController.Entry(JoinRequestBanner, JoinRequestBannerText, JoinRequestBanner),
            new VellaTor.Launcher.Cross.Controls.BannerSlotController.Entry(SignedOutBanner, SignedOutBannerText, SignedOutBanner),
            new VellaTor.Launcher.Cross.Controls.BannerSlotController.Entry(SessionExpiredBanner, SessionExpiredBannerText, SessionExpiredBanner),
            new VellaTor.Launcher.Cross.Controls.BannerSlotController.Entry(NotSyncingBanner, NotSyncingBannerText, NotSyncingBanner),
            new VellaTor.Launcher.Cross.Controls.BannerSlotController.Entry(UploadsHeldBanner, UploadsHeldBannerText, UploadsHeldBanner),
            new VellaTor.Launcher.Cross.Controls.BannerSlotController.Entry(MacCustodyRecoveryBanner, MacCustodyRecoveryBannerText, MacCustodyRecoveryBanner),
            new VellaTor.Launcher.Cross.Controls.BannerSlotController.Entry(SupervisorGiveUpBanner, SupervisorGiveUpBannerText, SupervisorGiveUpBanner),
            // IsMandatory provider (live): the update banner reports whether the update is mandatory.
            new VellaTor.Launcher.Cross.Controls.BannerSlotController.Entry(
                UpdateBannerControl, UpdateBannerControl.BannerTextBlock, UpdateBannerControl.RootBorder,
                isMandatory: () => UpdateBannerControl.Mandatory),
            new VellaTor.Launcher.Cross.Controls.BannerSlotController.Entry(EmailReminderBanner, EmailReminderBannerText, EmailReminderBanner),
            new VellaTor.Launcher.Cross.Controls.BannerSlotController.Entry(SecondDeviceBanner, SecondDeviceBanner.CopyTextBlock, SecondDeviceBanner.CardBorder)
        );

        // Re-rank the slot whenever the update banner's mandatory state changes.
        UpdateBannerControl.MandatoryChanged += _bannerSlot.Reprioritize;
    }

    /// <summary>
    /// Test-only driver that shows or hides a slot banner. No-op outside the isolated +
    /// QA-control-port harness.
    /// </summary>
    internal (bool Ok, string? Error) QaSetSlotBanner(string id, bool visible, bool mandatory)
    {
        // Both conditions must hold. A QA port on a normal profile is still refused.
        if (!LauncherRuntimeOptions.QaControlPort.HasValue || !LauncherRuntimeOptions.IsIsolatedProfile)
            return (false, "banner probe requires an isolated profile and a QA control port");

        switch (id)
        {
            case nameof(UpdateBannerControl):
                if (visible)
                    UpdateBannerControl.ApplyState(available: true, version: mandatory ? "9.9.9" : "9.9.8",
                        DefaultServerUrl.TrimEnd('/') + "/download", mandatory,
                        notes: string.Empty, fromCache: false, requestedVersion: "",
                        resultClass: "", linkLost: false, linkPresented: true, linkLostMessage: "");
                else
                    UpdateBannerControl.IsVisible = false;
                return (true, null);

            case nameof(SecondDeviceBanner):
                if (visible)
                    SecondDeviceBanner.ShowLocalized("second_device", "success_banner", "Moment_SecondDeviceConnected");
                else
                    SecondDeviceBanner.Hide();
                return (true, null);
            // Only showing has a dedicated path here. A hide request breaks out to the generic
            // visibility toggle below.
            case nameof(SupervisorGiveUpBanner):
                if (visible)
                {
                    ShowSupervisorGiveUpBannerIfNeeded("qa");
                    return (true, null);
                }
                break;
            case nameof(SessionExpiredBanner):
                SetSessionExpiredBannerVisible(visible);
                return (true, null);
        }

        // The generic path accepts only a control whose parent Panel carries the "bannerSlotItem"
        // class. Any other id is refused with an error.
        if (this.FindControl<Control>(id) is not { Parent: Panel { Classes: var classes } } target
            || !classes.Contains("bannerSlotItem"))
            return (false, "no slot banner '" + id + "'");

        target.IsVisible = visible;
        return (true, null);
    }

    private static bool IsMaterializedReceipt(ReceivedTransferRecord record)
        => ReceivedTransferMaterialization.CountsAsSaved(record);

    /// <summary>
    /// The file a received row opens: the local path of a saved receipt whose file still
    /// exists, or a missing flag when the saved file is gone.
    /// </summary>
    internal static (string? Path, bool FileMissing) ReceivedRowFile(
        ReceivedTransferRecord record,
        Func<string, bool>? fileExists = null)
    {
        // A receipt that does not count as saved has no file to open. It is also never flagged
        // missing.
        if (!IsMaterializedReceipt(record))
        {
            return (null, false);
        }
        // The existence check can be injected so this runs without touching the disk.
        var exists = fileExists ?? File.Exists;
        if (!exists(record.LocalPath))
        {
            return (null, true);
        }
        return (record.LocalPath, false);
    }

    private void ApplyStuckIncoming(
        TransferOperationContext pollContext,
        IReadOnlyList<ManualTransferDto> stuck)
    {
        // The ids present before the replace are kept, so only transfers that newly became stuck
        // are logged.
        var before = _stuckIncomingAttention.ItemsFor(pollContext)
            .Select(item => item.Id)
            .ToHashSet(StringComparer.Ordinal);
        // A false result means the poll's context is no longer current. Nothing is replaced or
        // logged.
        if (!_stuckIncomingAttention.TryReplace(pollContext, CaptureTransferContext(), stuck))
        {
            return;
        }
        foreach (var item in stuck.Where(item => !before.Contains(item.Id)))
        {
            DiagLog.Warn("RECV",
                "incoming transfer left out transfer=" + item.Id +
                " code=" + ManualTransferE2eRefusal.LogCode(item.E2eRefusal));
        }
    }

    private IEnumerable<TransferViewModel> PendingIncomingRows(TransferOperationContext context)
    {
        // Ids with a saved receipt are excluded, so a received file never also shows as pending.
        var saved = _receivedStore.ForOwner(context)
            .Where(IsMaterializedReceipt)
            .Select(record => record.Id)
            .ToHashSet(StringComparer.Ordinal);
        return _manualIncomingAttention.ItemsFor(context)
            .Concat(_batchIncomingAttention.ItemsFor(context))
            .DistinctBy(item => item.Id, StringComparer.Ordinal)
            .Where(item => !saved.Contains(item.Id))
            .Select(item =>
            {
                // An unparsable timestamp becomes default(DateTimeOffset), the year 0001. That
                // value feeds both CreatedAtUtc and the time-ago text.
                var when = DateTimeOffset.TryParse(item.CreatedAtUtc, out var parsed)
                    ? parsed
                    : default;
                return new TransferViewModel
                {
                    Id = item.Id,
                    Direction = TransferDirection.Received,
                    IsPendingReceive = true,
                    FileName = item.OriginalFileName,
                    CreatedAtUtc = when,
                    TimeAgo = LauncherHelpers.FormatTimeAgo(when),
                    DeviceName = TransferCounterpartName.ResolveForContact(
                        item.CounterpartUserId,
                        LookupContactNickname,
                        item.SenderDisplayName,
                        item.SenderDeviceName,
                        Loc.T("Transfers_Offers_UnknownSender")),
                    SizeBytes = item.SizeBytes,
                    SizeText = ContactOfferPresentation.FormatOfferSize(item.SizeBytes),
                    NoteText = item.NoteText,
                    Status = "pending"
                };
            });
    }

    private IEnumerable<TransferViewModel> StuckIncomingRows(TransferOperationContext context)
    {
        var saved = _receivedStore.ForOwner(context)
            .Where(IsMaterializedReceipt)
            .Select(record => record.Id)
            .ToHashSet(StringComparer.Ordinal);
        // The same saved-receipt exclusion applies to refused rows.
        return _stuckIncomingAttention.ItemsFor(context)
            .Where(item => !saved.Contains(item.Id))
            .Select(item => IncomingRefusalPresentation.Row(
                item,
                () => TransferCounterpartName.ResolveForContact(
                    item.CounterpartUserId,
                    LookupContactNickname,
                    item.SenderDisplayName,
                    item.SenderDeviceName,
                    Loc.T("Transfers_Offers_UnknownSender"))));
    }
}
