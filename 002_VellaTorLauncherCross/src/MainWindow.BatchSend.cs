/*
 * Connects the main window to the desktop batch-send coordinator and applies incoming batch
 * attention updates. ApplyBatchTransferAttentionAsync does its ledger and projection work inside
 * one UI-thread dispatch, collects batch notifications there, and publishes them only after that
 * dispatch returns. InitializeBatchSend builds the protected journal store and coordinator,
 * subscribes to coordinator events and transfer-view commands, and starts a 15-second recovery
 * timer. The timer starts even when protected storage fails, in which case custody is marked
 * unavailable. Event handlers and history commands compare the captured owner and account
 * generation with the batch's owner and generation, so results from an older account or relay
 * never reach the UI.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;
using QRCoder;
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Rendering.Composition;

using VellaTor.Core.Crypto;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
    {
        /// <summary>
        /// Applies one attention update for the update's context, then publishes one notification
        /// for the V2 outcome or one per batch group, depending on the stage.
        /// </summary>
        private async Task ApplyBatchTransferAttentionAsync(BatchTransferAttentionUpdate update)
        {
            // Filled inside the UI-thread lambda and drained after it returns, so
            // PublishBatchNotificationAsync is awaited outside the dispatcher callback.
            var completedNotifications = new List<(string Kind, string BatchId, string Outcome, string Actor,
                int ExpectedItemCount, int ResolvedItemCount)>();
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Read once, so every branch below agrees on whether this update still belongs to
                // the visible account and context.
                var current = IsCurrentTransferContext(update.Context);
                if (update.Stage == BatchTransferAttentionStage.V2Outcome)
                {
                    // A stale V2 outcome throws instead of returning; the exception comes out of
                    // InvokeAsync to the caller, and no notification is published.
                    if (!current)
                        throw new OperationCanceledException("Batch attention owner changed.");
                    var receipt = update.V2Receipt
                        ?? throw new InvalidDataException("Missing batch outcome.");
                    // Only terminal slots that carry a transfer id leave attention; slots still in
                    // progress stay flagged.
                    var terminalIds = receipt.Manifest.Slots
                        .Where(slot => ManualTransferBatchV2.IsTerminal(slot.State) && slot.TransferId is not null)
                        .Select(slot => slot.TransferId!)
                        .ToArray();
                    _batchIncomingAttention.Remove(update.Context, terminalIds);
                    _manualIncomingAttention.Remove(update.Context, terminalIds);
                    PublishTransferProjection(update.Context);
                    // The V2 notification reports the manifest's original item count against the
                    // receipt's received count.
                    completedNotifications.Add(("own-v2", receipt.Manifest.BatchId,
                        receipt.OutcomeKey, receipt.Manifest.SenderDeviceName,
                        receipt.Manifest.OriginalItemCount, receipt.ReceivedCount));
                    return;
                }
                // A changed local copy only raises a toast, and only for the current context; the
                // ledger and projections are left alone.
                if (update.Stage == BatchTransferAttentionStage.LocalCopyChanged)
                {
                    if (current)
                        ShowToast(Loc.T("Transfers_BatchLocalCopyChanged_Title"),
                            Loc.T("Transfers_BatchLocalCopyChanged_Body"));
                    return;
                }

                // With no ledger for the context, this stage produces no attention changes and no
                // notifications.
                var ledger = AttentionLedgerForContext(update.Context);
                if (ledger is null)
                    return;
                var received = _receivedStore.ForOwner(update.Context);
                // Ids of receipts that are materialized, compared ordinally; the ObserveFirst
                // branch uses them to filter out items already saved.
                var saved = received
                    .Where(IsMaterializedReceipt)
                    .Select(record => record.Id)
                    .ToHashSet(StringComparer.Ordinal);
                IEnumerable<ManualTransferDto> pendingItems;
                // First snapshot: replaces batch attention with these items and lets the ledger
                // observe them. Items A, B, C with B saved leave A and C pending.
                if (update.Stage == BatchTransferAttentionStage.ObserveFirst)
                {
                    if (current)
                        _batchIncomingAttention.TryReplace(
                            update.Context, CaptureTransferContext(), update.Items);
                    ledger?.ObserveBatchSnapshot(
                        update.Items.Select(item => item.Id),
                        saved,
                        update.SnapshotStartedUtc);
                    pendingItems = update.Items
                        .Where(item => !saved.Contains(item.Id))
                        .ToArray();
                }
                else
                {
                    // Later stages treat every item as pending and clear each one from batch
                    // attention when the context is current.
                    pendingItems = update.Items;
                    if (current)
                        _batchIncomingAttention.Remove(
                            update.Context, pendingItems.Select(item => item.Id));
                }
                // Pending ids reach the ledger only when the attention-model feature flag is on.
                if (FeatureFlags.AttentionModel)
                    ledger?.Note(pendingItems.Select(item => item.Id), DateTimeOffset.UtcNow);
                if (current)
                {
                    // Items without a batch id are skipped; each remaining batch gets one
                    // notification.
                    foreach (var group in update.Items.Where(item => item.BatchId is not null)
                        .GroupBy(item => item.BatchId!))
                    {
                        // Uses the first item's declared batch size, or the group size when that
                        // is null; 3 items with no declared size give expected 3.
                        var expected = group.First().BatchItemCount ?? group.Count();
                        // Counts over all received records for the owner, not just this update,
                        // skipping records whose local copy changed.
                        var complete = received.Count(record =>
                            record.BatchId == group.Key &&
                            IsMaterializedReceipt(record) &&
                            !record.LocalCopyChanged);
                        var actor = TransferCounterpartName.ResolveForContact(
                            group.First().CounterpartUserId, LookupContactNickname,
                            group.First().SenderDisplayName, group.First().SenderDeviceName,
                            Loc.T("Transfers_Offers_UnknownSender"));
                        // With expected 3, complete 3 gives "complete", 2 gives "partial", 0 gives
                        // "incoming". A count above expected also gives "partial".
                        completedNotifications.Add(("own-v1", group.Key,
                            complete == expected ? "complete" : complete > 0 ? "partial" : "incoming",
                            actor, expected, complete));
                    }
                }
                if (current)
                {
                    // Attention is synced before the projection is published, so the published
                    // projection reflects the changes made above.
                    SyncAttentionProjection();
                    PublishTransferProjection(update.Context);
                }
            });
            // Because of ConfigureAwait(false), notifications after the first may run off the UI
            // thread.
            foreach (var notification in completedNotifications)
            {
                await PublishBatchNotificationAsync(
                    update.Context, notification.Kind, notification.BatchId,
                    notification.Outcome, notification.Actor,
                    notification.ExpectedItemCount, notification.ResolvedItemCount)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Builds batch-send custody once at startup; failures limited to IO, access and
        /// invalid-operation errors are logged as unavailable custody rather than thrown.
        /// </summary>
        private void InitializeBatchSend()
        {
            // Stored before the try, so BatchRecoveryStateForCurrentProfile can match the failed
            // root even when construction throws.
            var root = LauncherRuntimeOptions.TryGetContactSecurityRoot();
            _batchSendCustodyRoot = root;
            try
            {
                // No raw plaintext/ad-hoc fallback for batch state.
                if (root is null)
                    throw new IOException("Protected batch security storage is unavailable.");
                // The directory is made durable before any journal is created under it.
                NativeReceiveDurability.EnsureProtectedDirectoryDurably(root);
                // Journal mutations run only while their captured account generation is still
                // current.
                var journals = new BatchSendJournalStore(
                    Path.Combine(root, "batch-send-v1"),
                    mutate: (generation, action) => _accountGeneration.TryExecuteIfCurrent(generation, action));
                // The cleanup factory's control throws on any request, and a contact batch client
                // is created only for "contact-account" routes.
                _desktopBatchSend = new DesktopBatchSendCoordinator(
                    journals,
                    (row, ct, check) => CreateBatchSendRuntimeAsync(row, ct, check),
                    IsCurrentBatchSendOwner,
                    row =>
                    {
                        var client = GetManualTransferE2eClient();
                        var control = new ManualTransferControl(
                            (_, _) => throw new InvalidOperationException("Cleanup does not issue requests."));
                        return new BatchPayloadProvider(client, control,
                            row.RouteKind == "contact-account" ? client.CreateContactBatchClient() : null);
                    },
                    null,
                    null,
                    (row, ct, initCt, check) => CreateBatchSendRuntimeAsync(row, ct, check, initCt));
                // When driving ends, the projection is refreshed only if the current owner still
                // equals the batch owner.
                _desktopBatchSend.DrivingEnded += owner => Dispatcher.UIThread.Post(() =>
                {
                    if (TryCaptureBatchSendOwner(out var current, out _) && current == owner)
                        PublishTransferProjection(CaptureTransferContext());
                });
                // Handles phase changes for every batch, but only the foreground operation updates
                // the send view.
                _desktopBatchSend.Updated += batch => Dispatcher.UIThread.Post(() =>
                {
                    // Both owner and execution generation must match; a batch from an earlier
                    // sign-in is ignored.
                    if (!TryCaptureBatchSendOwner(out var current, out var generation) ||
                        current != batch.Owner || generation != batch.ExecutionGeneration)
                        return;
                    PublishTransferProjection(CaptureTransferContext());
                    // Updates for non-foreground batches only reword any released key-store entry.
                    if (_foregroundBatchOperationId != batch.OperationId)
                    {
                        RewordReleasedKeyStoreBatch(batch);
                        return;
                    }
                    _manualSendView.ObserveBatchPhase(batch);
                    // A durable handoff or terminal phase releases the foreground, unless a
                    // cancellation is still waiting for its outcome.
                    if ((batch.HasDurableHandoff || batch.IsTerminal) &&
                        !BatchSendPresentation.AwaitingCancelledOutcome(batch))
                    {
                        // The failure flag is set only for the "batch_preparation_failed" error
                        // code.
                        if (BatchSendPresentation.RefusedBeforeAdmission(batch))
                        {
                            ReleaseBatchPreparationFailureNoting(batch.OperationId,
                                BatchSendPresentation.RefusalText(batch),
                                batch.LastErrorCode == "batch_preparation_failed",
                                batch.LastErrorCode);
                        }
                        else if (_manualSendView.OwnsBatchForeground(batch.OperationId) || batch.Phase == "Cancelled")
                        {
                            // The release text is computed from the batch enriched with roster
                            // key-store data, and the same text goes to the view, the status line
                            // and tracking.
                            var awaiting = BatchSendPresentation.ForegroundRelease(
                                WithRosterKeyStore(batch));
                            _manualSendView.ReleaseBatchForeground(
                                batch.OperationId, awaiting.Text,
                                batch.Phase == "Cancelled", awaiting.RequestLost,
                                BatchSendPresentation.ReachedRecipient(batch));
                            SendStatusText.Text = awaiting.Text;
                            TrackReleasedKeyStoreBatch(WithRosterKeyStore(batch), awaiting);
                        }
                        else
                        {
                            // The fallback for batches the view does not own and that are not
                            // cancelled reuses the refusal path.
                            ReleaseBatchPreparationFailureNoting(
                                batch.OperationId, BatchSendPresentation.RefusalText(batch),
                                batch.LastErrorCode == "batch_preparation_failed",
                                batch.LastErrorCode);
                        }
                        // Cleared, so later updates for this operation take the reword path above.
                        _foregroundBatchOperationId = null;
                        return;
                    }
                    // Still in flight: status text is refreshed, and the second flag is true only
                    // in the "Uploading" phase.
                    _manualSendView.SetSendInProgress(
                        BatchSendPresentation.StatusText(
                            WithRosterKeyStore(batch), false),
                        batch.Phase == "Uploading");
                });
                // Progress is shown only for the foreground operation with matching owner and
                // generation.
                _desktopBatchSend.ProgressChanged += (batch, progress) => Dispatcher.UIThread.Post(() =>
                {
                    if (_foregroundBatchOperationId != batch.OperationId ||
                        !TryCaptureBatchSendOwner(out var current, out var generation) ||
                        current != batch.Owner || generation != batch.ExecutionGeneration)
                        return;
                    _manualSendView.SetFileUploadProgress(
                        progress,
                        Loc.TF("Send_BatchHistoryTitle", batch.Items.Count),
                        BatchSendPresentation.StatusText(batch, false));
                });
                // Account-history rows queue a pending recall keyed by owner and history identity,
                // disable the button and run recovery; other rows recall through the local
                // coordinator.
                _transfersView.BatchRecallRequested += async (_, row) =>
                {
                    if (row.Id.StartsWith("account-batch:", StringComparison.Ordinal) &&
                        row.BatchHistoryIdentity is { } identity)
                    {
                        // TryAdd keeps the first timestamp if the same recall is requested twice.
                        _pendingHistoryRecalls.TryAdd(
                            (EnsureTransferSourceOwner(), identity), DateTimeOffset.UtcNow);
                        row.CanRecallBatch = false;
                        await RecoverBatchSendsAsync(true, true, true);
                    }
                    else
                    {
                        await RecallLocalBatchHistoryRowAsync(row);
                    }
                };
                // Stop and resume share the in-flight guard and error handling of
                // RunBatchHistoryCommandAsync.
                _transfersView.BatchStopRequested += async (_, row) =>
                    await RunBatchHistoryCommandAsync(
                        row, (owner, operationId, generation) =>
                            _desktopBatchSend!.StopAsync(
                                owner, operationId, generation,
                                CancellationToken.None),
                        "stop");
                _transfersView.BatchSendAsNewRequested += async (_, row) =>
                {
                    // Captured before sending, so a failure toast appears only if the user is
                    // still on the same context.
                    var context = CaptureTransferContext();
                    try
                    {
                        await SendBatchAsNewAsync(row);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex) when (ex is IOException or
                        InvalidDataException or ManualTransferE2eException or
                        InvalidOperationException)
                    {
                        DiagLog.Notice(
                            "BATCH-SEND",
                            $"send-as-new-failed {ex.GetType().Name}",
                            "batch-send-as-new-failed", ex.GetType().Name);
                        if (IsCurrentTransferContext(context))
                            ShowToast(Loc.T("Send_Title"),
                                Loc.T("Send_BatchPreparationFailed"));
                    }
                };
                // The send view reads owner identity and generation lazily, at selection time.
                _manualSendView.SelectionOwnerIdentity = () =>
                    CaptureTransferContext().ToString();
                _manualSendView.SelectionOwnerGeneration =
                    () => _accountGeneration.Capture();
                _transfersView.BatchResumeRequested += async (_, row) =>
                    await RunBatchHistoryCommandAsync(
                        row, (owner, operationId, generation) =>
                            _desktopBatchSend!.ResumeAsync(
                                owner, operationId, generation, CancellationToken.None),
                        "resume");

            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // Subscriptions registered before the failure stay attached; only the unavailable
                // flag and log entry are added.
                MarkBatchCustodyUnavailable();
            }
            // Recovery polls every 15 seconds whether or not custody came up.
            _batchSendRecoveryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            _batchSendRecoveryTimer.Tick += async (_, _) =>
                await RecoverBatchSendsAsync(false, false, true);
            _batchSendRecoveryTimer.Start();
            // The first recovery pass starts immediately and is not awaited.
            _ = RecoverBatchSendsAsync(false, false, true);
        }

        /// <summary>
        /// Two null roots compare equal; paths ignore case on Windows and are compared ordinally
        /// elsewhere.
        /// </summary>
        private bool BatchProfileMatches(string? root)
        {
            return string.Equals(
                root,
                LauncherRuntimeOptions.TryGetContactSecurityRoot(),
                OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal);
        }

        private TransferSourceRefreshState BatchRecoveryStateForCurrentProfile(
            TransferOperationContext context)
        {
            // Reports failure only while the profile that failed is still active; after a profile
            // switch, the recovery root decides.
            if (_batchSendCustodyUnavailable && BatchProfileMatches(_batchSendCustodyRoot))
                return TransferSourceRefreshState.Failed;
            return BatchProfileMatches(_batchRecoveryRoot)
                ? _batchRecoverySource.StateFor(context)
                : TransferSourceRefreshState.NotSupported;
        }

        private void MarkBatchCustodyUnavailable()
        {
            _batchSendCustodyUnavailable = true;
            DiagLog.Notice(
                "BATCH-SEND",
                "protected-journal-unavailable",
                "batch-send-protected-journal-unavailable");
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the Recalled/Cancelled test needs at least one
        /// item and no withdrawn, recalled or cancelled slot. Cancelled with all items "sent"
        /// counts as ended; one "withdrawn" slot or zero items does not.
        /// </summary>
        internal static bool IsBatchRecallAlreadyEnded(BatchSendOperationSnapshot snapshot) =>
            snapshot is null ||
            snapshot.Phase is "Delivered" or "Declined" or "Expired" or "Revoked" ||
            snapshot.Phase == "OutcomeUnknown"
                && snapshot.LastErrorCode == "no_retained_record"
            || snapshot.Phase is "Recalled" or "Cancelled"
                && snapshot.Items.Count > 0
                && !snapshot.Items.Any(item =>
                    item.SlotState is "withdrawn" or "recalled" or "cancelled");

        /// <summary>
        /// Recalls a locally journaled batch; a null coordinator, missing remote id or unavailable
        /// owner makes it return silently.
        /// </summary>
        private async Task RecallLocalBatchHistoryRowAsync(TransferViewModel row)
        {
            if (_desktopBatchSend is null || row.BatchRemoteId is not { } operationId ||
                !TryCaptureBatchSendOwner(out var owner, out var generation))
                return;
            var inFlightKey = BatchCommandInFlightKey("recall", operationId);
            var context = CaptureTransferContext();
            // A second click while the same recall runs is dropped because the key is already
            // taken.
            if (!BeginOfferAction(inFlightKey))
                return;
            try
            {
                var recalled = await _desktopBatchSend.RecallAsync(
                    owner, operationId, generation, CancellationToken.None);
                // After an account or context switch, the result is not shown.
                if (!IsCurrentTransferContext(context))
                    return;
                PublishTransferProjection(context);
                // A null snapshot counts as already ended, and the toast text is chosen from the
                // phase, which may be null.
                if (IsBatchRecallAlreadyEnded(recalled))
                {
                    ShowToast(Loc.T("Send_Title"),
                        Loc.T(WithdrawRefusalText.KeyForBatchPhase(recalled?.Phase)));
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex) when (IsBatchHistoryFailure(ex))
            {
                DiagLog.Notice("BATCH-SEND",
                    $"history-command-failed {ex.GetType().Name}",
                    "batch-send-history-command-failed", ex.GetType().Name);
                if (IsCurrentTransferContext(context))
                    ShowToast(Loc.T("Send_Title"), Loc.T("Send_BatchConfirming"));
            }
            finally
            {
                // Released in finally, so a failed or cancelled recall does not block the next
                // one.
                EndOfferAction(inFlightKey, () => false);
            }
        }

        // Serializes the batch mutation family under a batch-id key so a
        // doubled signal cannot race anything.
        // Prefixed so it can never shadow a transfer offer's action key.
        internal static string BatchCommandInFlightKey(string kind, string operationId) =>
            $"batch-send-command:{kind}:{operationId}";

        /// <summary>
        /// Runs a stop or resume command under the per-kind, per-operation in-flight key, with the
        /// same logging and toast as recall.
        /// </summary>
        private async Task RunBatchHistoryCommandAsync(
            TransferViewModel row,
            Func<BatchSendOwner, string, long, Task> command,
            string kind)
        {
            if (row.BatchRemoteId is not { } operationId ||
                !TryCaptureBatchSendOwner(out var owner, out var generation))
                return;
            var inFlightKey = BatchCommandInFlightKey(kind, operationId);
            var context = CaptureTransferContext();
            if (!BeginOfferAction(inFlightKey))
                return;
            try
            {
                // The owner and generation captured above are passed through, so the coordinator
                // can reject the command if they have gone stale.
                await command(owner, operationId, generation);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex) when (IsBatchHistoryFailure(ex))
            {
                DiagLog.Notice("BATCH-SEND",
                    $"history-command-failed {ex.GetType().Name}",
                    "batch-send-history-command-failed", ex.GetType().Name);
                if (IsCurrentTransferContext(context))
                    ShowToast(Loc.T("Send_Title"), Loc.T("Send_BatchConfirming"));
            }
            finally
            {
                EndOfferAction(inFlightKey, () => false);
            }
        }

        /// <summary>
        /// The generation is set even when this returns false, and the owner is then null.
        /// </summary>
        private bool TryCaptureBatchSendOwner(out BatchSendOwner owner, out long generation)
        {
            owner = null!;
            var context = CaptureTransferContext();
            generation = context.AccountGeneration;
            // Fails when the configured server is not a valid origin, or when account, device,
            // relay or own participant is missing.
            if (BatchSendRelayIsNotAnOrigin() ||
                context.OwnerAccountId is not { } accountId ||
                string.IsNullOrWhiteSpace(context.DeviceId) ||
                context.OwnerRelay is not { } rawRelay ||
                TryNormalizeBatchRelay(rawRelay) is not { } relay ||
                !TryGetOwnParticipant(accountId, out var participant))
            {
                return false;
            }
            // The participant id uses the "D" format, which IsCurrentBatchSendOwner compares
            // against.
            owner = new BatchSendOwner(
                relay, accountId, participant.ToString("D"), context.DeviceId);
            return true;
        }

        /// <summary>
        /// An empty committed URL returns false; only a non-empty URL that fails normalization
        /// returns true.
        /// </summary>
        private bool BatchSendRelayIsNotAnOrigin()
        {
            var current = _settingsView.CommittedServerUrl.Trim().TrimEnd('/');
            return !string.IsNullOrWhiteSpace(current) &&
                TryNormalizeBatchRelay(current) is null;
        }

        /// <summary>
        /// Null input and FormatException both give null, so callers treat a malformed relay as no
        /// relay.
        /// </summary>
        internal static string? TryNormalizeBatchRelay(string relay)
        {
            try
            {
                return relay is null ? null : ContactClipboardCanonical.NormalizeRelayOrigin(relay);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Cheap in-memory checks run first; the durable session is read only after they all pass.
        /// </summary>
        internal bool IsCurrentBatchSendOwner(BatchSendOwner owner, long generation)
        {
            if (!MacOwnKeyCustody.IsCurrentProcessCustody() || _isClosing ||
                Volatile.Read(ref _accountTeardownInProgress) ||
                !_accountGeneration.IsCurrent(generation) ||
                _deviceId != owner.SenderDeviceId ||
                _settingsService.Raw?.SignedOutDeliberately == true ||
                _settingsService.Raw?.UserId?.Trim() != owner.OwnerUserId)
            {
                return false;
            }
            // The stored session must match user and device, allow the current server, normalize
            // to the owner's relay, and map to the same participant id.
            var durable = _auth.ReadAccountSession();
            return durable is not null &&
                string.Equals(durable.OwnerUserId, owner.OwnerUserId, StringComparison.Ordinal) &&
                string.Equals(durable.DeviceId, owner.SenderDeviceId, StringComparison.Ordinal) &&
                _auth.SessionAllowsRelay(durable, _auth.ServerUrl) &&
                TryNormalizeBatchRelay(_auth.ServerUrl) == owner.CanonicalRelay &&
                TryGetOwnParticipant(owner.OwnerUserId, out var participant) &&
                participant.ToString("D") == owner.SenderParticipantId;
        }
    }
}
