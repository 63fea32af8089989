/*
 * Runs outgoing batch sends from the main window. It submits a draft collection through
 * _desktopBatchSend, follows its frames, and releases the send panel once the batch hands off or
 * ends. It also rewords the released status line when the receiver's key store state changes,
 * merges live batches with their history rows, and re-prepares an earlier batch as a new send.
 * _foregroundBatchOperationId passes from the "pending" sentinel to an operation id and back to
 * null during a submit. _releasedKeyStoreBatch links a release to a later rewording. Every step
 * after an await is checked against the captured TransferOperationContext, so a stale context
 * never updates the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Core.Contacts;
using VellaTor.Core.Devices;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using VellaTor.Core.Clipboard;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Pairs with the planned and frame callbacks to keep the foreground slot on this operation.
    /// Once SubmitAsync returns, the final snapshot decides which of three outcomes applies: a
    /// refusal before admission, a release of a started or cancelled send, or a preparation
    /// failure.
    /// </summary>
    private async Task SubmitDesktopCollectionAsync(
        IReadOnlyList<SendFileDraftItem> files,
        ManualSendTarget target,
        string note)
    {
        // Cleared before any early return, so a send that fails to start leaves no panel transfer
        // id behind.
        _sendPanelTransferId = null;
        if (_desktopBatchSend is null)
        {
            _manualSendView.SetSendFailed(Loc.T("ContactSecurity_Unavailable"), false, true);
            return;
        }
        // Without an owner the failure text depends on the relay. It reads "relay not HTTPS" when
        // BatchSendRelayIsNotAnOrigin holds, and "sign in required" otherwise.
        if (!TryCaptureBatchSendOwner(out var owner, out var generation))
        {
            _manualSendView.SetSendFailed(Loc.T(BatchSendRelayIsNotAnOrigin()
                ? "Send_BatchRelayNotHttps" : "Send_BatchSignInRequired"), false, true);
            return;
        }
        // The draft revision is read before the await, so SubmitAsync is judged against the files
        // as they were at submit time.
        var revision = _manualSendView.Draft.Files.Revision;
        // All UI work after this point goes through WhenContext or IsCurrentTransferContext with
        // this captured context.
        var context = CaptureTransferContext();
        var started = false;
        string? plannedOperationId = null;
        var progress = new BatchSendProgress { Context = context, Owner = owner, Generation = generation };
        // The sentinel claims the slot before any id exists; the planned callback or the snapshot
        // id replaces it later.
        _foregroundBatchOperationId = "pending";
        ResetSendStatusText(Loc.T("Send_BatchChecking"));
        _manualSendView.SetSendInProgress(Loc.T("Send_BatchChecking"), false);
        try
        {
            var snapshot = await _desktopBatchSend.SubmitAsync(owner, generation,
                revision, files, new BatchSendDestination(
                    target.IsContact ? "contactAccount" : "ownDevice",
                    target.Id, target.DisplayName), note,
                observeFrame: item =>
                {
                    // The first fingerprinted frame starts the composer's submission (BatchSendProgress);
                    // every frame then advances its progress.
                    plannedOperationId ??= item.OperationId;
                    ReportBatchSendProgress(progress, item);
                    // started is copied after each frame; it later decides whether the batch is
                    // released as a started send or as a preparation failure.
                    started = progress.Started;
                    WhenContext(context, () => _manualSendView.AdvanceBatchFrame(item));
                },
                inputError: reason => WhenContext(context, () => _manualSendView.SetSendFailed(
                    reason is DesktopBatchInputRejection.ArchivePortal
                        ? Loc.T("Send_BatchArchivePickerUnavailable")
                        : reason is DesktopBatchInputRejection.TooLarge
                            ? Loc.T("Send_BatchTooLarge")
                            : reason is DesktopBatchInputRejection.MissingPath
                            ? Loc.T("Send_FileNotFound")
                            : Loc.T("Send_FileInvalid"), false, true)),
                // The planned id takes the foreground slot at once, so a Cancel during "Checking
                // files…" reaches the operation before its first frame.
                planned: id => OnBatchSendPlanned(progress, plannedOperationId = id));
            // A context switch during the await drops the result without touching the UI.
            if (!IsCurrentTransferContext(context)) return;
            // If neither the planned callback nor a frame took the slot, the returned operation id
            // takes it here.
            if (_foregroundBatchOperationId == "pending") _foregroundBatchOperationId = snapshot.OperationId;
            // A snapshot that is neither handed off nor terminal keeps the panel in progress; only
            // the projection is refreshed below.
            if (snapshot.HasDurableHandoff || snapshot.IsTerminal)
            {
                // A send that is still waiting on a cancel outcome is not redrawn here.
                if (!BatchSendPresentation.AwaitingCancelledOutcome(snapshot)
                    && (_foregroundBatchOperationId == snapshot.OperationId
                        || _foregroundBatchOperationId == "pending"))
                {
                    // The slot test above limits redrawing to an operation that still owns the
                    // foreground, or to one that is still pending.
                    _manualSendView.ObserveBatchPhase(snapshot);
                    // The last argument of the failure release is true only when LastErrorCode
                    // equals "batch_preparation_failed".
                    if (BatchSendPresentation.RefusedBeforeAdmission(snapshot))
                        ReleaseBatchPreparationFailureNoting(snapshot.OperationId,
                            BatchSendPresentation.RefusalText(snapshot),
                            snapshot.LastErrorCode == "batch_preparation_failed", snapshot.LastErrorCode);
                    else if (started || snapshot.Phase == "Cancelled")
                    {
                        // The roster-adjusted snapshot is used so the release text reflects the
                        // device's current key store and offline state. !started is true, for
                        // example, for a cancel that came before any frame.
                        var release = BatchSendPresentation.ForegroundRelease(
                            WithRosterKeyStore(snapshot));
                        var received = BatchSendPresentation.ReachedRecipient(snapshot);
                        _manualSendView.ReleaseBatchForeground(snapshot.OperationId, release.Text,
                            !started, release.Model, received);
                        SendStatusText.Text = release.Text;
                        TrackReleasedKeyStoreBatch(WithRosterKeyStore(snapshot), release);
                        // Analytics fire only when the batch reached its recipient. The size
                        // bucket comes from the sum of SizeBytes over all draft files.
                        if (received) ProductAnalytics.Capture(
                            "feature_used", new Dictionary<string, object>
                            {
                                ["feature"] = "batch_send",
                                ["target_kind"] = target.IsContact
                                    ? "contact"
                                    : "own_device",
                                ["count_bucket"] = ProductAnalytics.CountBucket(files.Count),
                                ["size_bucket"] = ProductAnalytics.SizeBucket(
                                    files.Sum(item => item.SizeBytes))
                            });
                    }
                    else ReleaseBatchPreparationFailureNoting(snapshot.OperationId,
                        BatchSendPresentation.RefusalText(snapshot),
                        snapshot.LastErrorCode == "batch_preparation_failed", snapshot.LastErrorCode);
                    // The slot is freed once the outcome is drawn, so a later submit can claim it.
                    _foregroundBatchOperationId = null;
                }
            }
            // Runs for any snapshot that still matches the context, terminal or not.
            PublishTransferProjection(context);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (IsBatchHistoryFailure(ex))
        {
            // Cancellation is already swallowed by the catch above, so it never reaches this
            // filter. Exception types outside IsBatchHistoryFailure propagate. Only the type name
            // is logged.
            DiagLog.Notice("BATCH-SEND", "submit-failed " + ex.GetType().Name,
                "batch-send-submit-failed", ex.GetType().Name);
            if (IsCurrentTransferContext(context)) _manualSendView.SetSendFailed(
                Loc.T("Send_BatchPreparationFailed"), false, true);
        }
        finally
        {
            // Frees a slot that is still "pending", or one held by a planned id that never
            // produced a frame. Example: planned "op-1", no frames, then an exception. The slot
            // equals plannedOperationId and started is false, so it becomes null.
            if (IsCurrentTransferContext(context)
                && (_foregroundBatchOperationId == "pending"
                    || (!started && _foregroundBatchOperationId == plannedOperationId)))
                _foregroundBatchOperationId = null;
        }
    }

    // The key store state is read from the account roster (the device row),
    // not from the queue snapshot.
    private BatchSendOperationSnapshot WithRosterKeyStore(BatchSendOperationSnapshot batch)
    {
        // Only own-device routes have a roster row. Contact routes pass false for both key store
        // blocked and receiver offline.
        var own = batch.RouteKind == "own-device"
            ? FindManualTransferTarget(batch.Destination.Id) : null;
        return BatchSendPresentation.ForDisplay(
            batch, own?.KeyStoreBlocked ?? false,
            own is not null && BatchSendPresentation.ReceiverKnownOffline(
                own.IsOnline, own.StatusLabel, own.StatusText, own.DeviceName));
    }

    /// <summary>
    /// Records the operation id, the released text, the key store wait flag and the view's
    /// StatusRevision. The revision later tells whether the status line has been overwritten since.
    /// Tracking is null when TracksReleasedLine declines.
    /// </summary>
    private void TrackReleasedKeyStoreBatch(BatchSendOperationSnapshot batch,
        (string Text, bool Model) release) => _releasedKeyStoreBatch =
        BatchSendPresentation.TracksReleasedLine(batch, release.Model)
            ? (batch.OperationId, release.Text,
                BatchSendPresentation.WaitingOnReceiverKeyStore(batch),
                _manualSendView.StatusRevision)
            : null;

    // Rewords the released status line once the receiver's key store state has
    // changed, but only while that line is still the one written for this
    // operation and no send is in flight.
    private void RewordReleasedKeyStoreBatch(BatchSendOperationSnapshot batch)
    {
        // Only the operation whose release was tracked is considered.
        if (_releasedKeyStoreBatch is not { } tracked || tracked.OperationId != batch.OperationId) return;
        var current = WithRosterKeyStore(batch);
        // sameLine holds only while the status revision is unchanged and no other send is in
        // flight.
        var sameLine = _manualSendView.StatusRevision == tracked.Revision
            && !_manualSendView.IsSendInFlight;
        var reworded = BatchSendPresentation.ReleasedRewording(current, tracked.Text,
            sameLine, tracked.Model);
        if (reworded is not null)
        {
            // If the view refuses the new message, tracking stops for good.
            if (!_manualSendView.SetSendStatusMessage(reworded))
            {
                _releasedKeyStoreBatch = null;
                return;
            }
            SendStatusText.Text = reworded;
            // Tracking moves to the reworded text and the new revision, so a later key store
            // change is compared against this line.
            _releasedKeyStoreBatch = BatchSendPresentation.TracksReleasedLine(current, false)
                ? (batch.OperationId, reworded,
                    BatchSendPresentation.WaitingOnReceiverKeyStore(current),
                    _manualSendView.StatusRevision)
                : null;
            return;
        }
        // With no rewording, tracking is kept only while the line is unchanged, the batch is still
        // running and it stays trackable.
        if (!sameLine || batch.IsTerminal
            || !BatchSendPresentation.TracksReleasedLine(current, false))
            _releasedKeyStoreBatch = null;
    }

    /// <summary>
    /// The name comes from the first source that has one: the live batch's destination display name
    /// (matched by RemoteBatchId), then the receiver device label, then the localized "target
    /// unavailable" text.
    /// </summary>
    private string ResolveBatchReceiverName(ManualBatchRecoveryLookup batch)
    {
        var operation = _desktopBatchSend is not null && TryCaptureBatchSendOwner(out var owner, out _)
            ? _desktopBatchSend.ForOwner(owner).FirstOrDefault(item => item.RemoteBatchId == batch.BatchId)
            : null;
        if (!string.IsNullOrWhiteSpace(operation?.Destination.DisplayName)) return operation!.Destination.DisplayName!;
        if (!string.IsNullOrWhiteSpace(batch.ReceiverDeviceId))
            return ResolveClipboardDeviceLabel(batch.ReceiverDeviceId);
        return Loc.T("Transfers_TargetUnavailable");
    }

    // Live batches of the current owner are shown through BatchSendPresentation,
    // paired with their matching history row; history rows without a live batch
    // follow unchanged.
    private IEnumerable<TransferViewModel> OutgoingBatchRows(TransferOperationContext context)
    {
        // A batch another device of the account sent to this one is this device's received
        // files, which its received rows list; it is no outgoing batch here.
        var accountRows = _ownBatchHistorySource.RowsFor(context)
            .Concat(_contactBatchHistorySource.RowsFor(context))
            .Where(row => !row.IsReceived);
        // With no batch service, no owner, or a context that belongs to another account, only
        // history rows are shown.
        if (_desktopBatchSend is null || !TryCaptureBatchSendOwner(out var owner, out _)
            || context.OwnerAccountId != owner.OwnerUserId)
            return accountRows;
        var liveBatches = _desktopBatchSend.ForOwner(owner);
        // Keys take the form "RouteKind:RemoteBatchId", for example "own-device:b7". They must
        // match the rows' BatchHistoryIdentity for pairing and exclusion to work.
        var freshnessIdentities = liveBatches
            .Where(batch => batch.RemoteBatchId is not null)
            .Select(batch => $"{batch.RouteKind}:{batch.RemoteBatchId}")
            .ToHashSet(StringComparer.Ordinal);
        // When several history rows share an identity, the first one is paired with the live
        // batch.
        var freshAccountRows = accountRows
            .Where(row => row.BatchHistoryIdentity is not null)
            .GroupBy(row => row.BatchHistoryIdentity!, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        // Live batches come first, followed by history rows with no live twin. A row with a null
        // identity is tested as "", which never matches a key because every key contains ':', so
        // such rows always follow.
        return liveBatches
            .Select(batch => BatchSendPresentation.WithFreshDelivery(
                WithRosterKeyStore(batch),
                freshAccountRows.GetValueOrDefault($"{batch.RouteKind}:{batch.RemoteBatchId}"),
                _contactKeyConfirmations.ConfirmedAt(batch.Destination.Id),
                _desktopBatchSend.IsDriving(batch.OperationId)))
            .Concat(accountRows.Where(row => !freshnessIdentities.Contains(row.BatchHistoryIdentity ?? "")));
    }

    // Prepares a new send from the same source paths, note and destination as an
    // earlier batch. The sender confirms first when the earlier outcome is
    // unknown or when the current draft would be replaced.
    private async Task SendBatchAsNewAsync(TransferViewModel row)
    {
        // Returns silently when there is no service, no id, a send in flight, or no owner. The
        // row's BatchRemoteId is matched against OperationId.
        if (_desktopBatchSend is null || row.BatchRemoteId is null || _manualSendView.IsSendInFlight
            || !TryCaptureBatchSendOwner(out var owner, out var generation)) return;
        var batch = _desktopBatchSend.ForOwner(owner)
            .SingleOrDefault(candidate => candidate.OperationId == row.BatchRemoteId);
        if (batch is null) return;
        // Each route kind has its own feature flag, and a disabled route shows a toast instead.
        if (batch.RouteKind == "own-device"
            ? !FeatureFlags.DesktopBatchOwnSend : !FeatureFlags.DesktopBatchContactSend)
        {
            ShowToast(Loc.T("Send_Title"), Loc.T("Send_BatchDisabled"));
            return;
        }
        var context = CaptureTransferContext();
        // The outcome counts as unknown when the phase is OutcomeUnknown or Paused, or when the
        // batch is not terminal and has no confirmed commit.
        var unknown = batch.Phase is "OutcomeUnknown" or "Paused"
            || (!batch.IsTerminal && batch.CommitConfirmedAtUtc is null);
        // The dialog appears only when there is something to warn about; declining it abandons the
        // resend.
        if ((unknown || _manualSendView.Draft.HasContent)
            && !await ConfirmBatchAsNewAsync(unknown, _manualSendView.Draft.HasContent)) return;
        // The dialog can stay open for some time, so the context is checked again.
        if (!IsCurrentTransferContext(context)) return;
        var manualClient = GetManualTransferE2eClient();
        // The note is read from the local sent record of the first item. Contact routes read it
        // through the contact batch client.
        var firstClientTransferId = batch.Items[0].ClientTransferId;
        var logicalNote = batch.RouteKind == "own-device"
            ? manualClient.LocalSent(firstClientTransferId)?.Logical.Note
            : manualClient.CreateContactBatchClient().LocalSent(firstClientTransferId)?.Logical.Note;
        // Source paths and logical names are reused, and the target is rebuilt as a device or a
        // contact according to the route kind.
        await _manualSendView.PrepareBatchAsNewAsync(
            batch.Items.Select(item => (item.SourcePath, item.LogicalFileName)).ToArray(),
            logicalNote, batch.RouteKind == "own-device"
                ? ManualSendTarget.Device(batch.Destination.Id, batch.Destination.DisplayName!)
                : ManualSendTarget.Contact(batch.Destination.Id, batch.Destination.DisplayName!));
        if (IsCurrentTransferContext(context)) Shell.NavigateTo(SendRoute);
    }

    /// <summary>
    /// Resolves true only through Continue. Cancel resolves false, and so does closing the window,
    /// because ShowDialog&lt;bool&gt; then yields default(bool). When only the draft warning
    /// applies, the text starts with a newline.
    /// </summary>
    private Task<bool> ConfirmBatchAsNewAsync(bool unknown, bool replacesDraft)
    {
        var dialog = new Window { Title = Loc.T("Send_BatchSendAsNew"), Width = 440,
            Height = 250, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false };
        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 16 };
        panel.Children.Add(new TextBlock
        {
            Text = (unknown ? Loc.T("Send_BatchUnknownNewWarning") : "")
                + (replacesDraft ? "\n" + Loc.T("Send_BatchReplaceDraftWarning") : ""),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });
        var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        var send = new Button { Content = Loc.T("Send_BatchContinue") };
        var cancel = new Button { Content = Loc.T("Send_Cancel") };
        send.Click += (_, _) => dialog.Close(true);
        cancel.Click += (_, _) => dialog.Close(false);
        actions.Children.Add(send); actions.Children.Add(cancel);
        panel.Children.Add(actions); dialog.Content = panel;
        return dialog.ShowDialog<bool>(this);
    }

    /// <summary>
    /// Clears recovery failures and both history sources, re-reads the recovery root, and disables
    /// recovery for the current context. The history cursors and the next fetch time then return to
    /// their defaults, so paging starts from scratch.
    /// </summary>
    private void ResetBatchHistorySources()
    {
        ClearBatchRecoveryFailures();
        _ownBatchHistorySource.Reset();
        _contactBatchHistorySource.Reset();
        _batchRecoveryRoot = LauncherRuntimeOptions.TryGetContactSecurityRoot();
        _batchRecoverySource.Disable(CaptureTransferContext());
        _ownHistoryCursor = null;
        _contactHistoryCursor = null;
        _nextAccountBatchHistoryAt = default;
    }

    /// <summary>
    /// Used as the catch filter during submit, where any other exception type propagates.
    /// </summary>
    private static bool IsBatchHistoryFailure(Exception ex) => ex is
        IOException or InvalidDataException or ManualTransferE2eException or
        ManualTransferE2eHttpException or InvalidOperationException or UnauthorizedAccessException
        or HttpRequestException or CryptographicException or JsonException or OperationCanceledException;

    /// <summary>
    /// HTTP 401 or 403, or the "manual_e2e_sign_in_required" code, map to Unauthenticated;
    /// everything else maps to Failed.
    /// </summary>
    private static TransferSourceRefreshState BatchHistoryFailureState(Exception ex) => ex switch
    {
        ManualTransferE2eHttpException { Status: System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden }
            => TransferSourceRefreshState.Unauthenticated,
        ManualTransferE2eException { Code: "manual_e2e_sign_in_required" }
            => TransferSourceRefreshState.Unauthenticated,
        _ => TransferSourceRefreshState.Failed
    };
}
