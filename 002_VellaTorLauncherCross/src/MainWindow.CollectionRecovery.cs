/*
 * Runs the window's batch-send recovery pass, the manual collection send with its retry, failure
 * text, status repaint and receipt polling, and the conflict-copy count refresh. Most async steps
 * capture a transfer context, an account generation or a status revision before they await, and
 * check it again afterwards. A result is dropped if the relay, account, draft or status text
 * changed in the meantime. Batch recovery is gated by `_batchSendRecovery`, and a failing pass is
 * throttled through a fingerprint table. Receipt polling and conflict counting each keep one flag
 * so that only one run is active at a time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using VellaTor.Core.Conflicts;
using VellaTor.Core.Contacts;
using VellaTor.Core.Devices;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using VellaTor.Launcher.Cross.Diagnostics;
using QRCoder;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// One recovery pass. If the coordinator and an owner/generation pair are available, recovery
    /// runs on the thread pool and its outcome is committed to `_batchRecoverySource` on the UI
    /// thread. Otherwise the source is disabled. The account batch history is refreshed next, when
    /// asked for. A pass that completes clears the failure table, and any other exception is
    /// counted by `ReportBatchRecoveryFailure`.
    /// </summary>
    private async Task RecoverBatchSendsAsync(
        bool forceHistory = false,
        bool observeNow = false,
        bool refreshHistory = true)
    {
        // When the gate refuses entry, the pass is skipped. When `Exit` in the finally returns
        // true, a follow-up `ObserveBatchSendsNow` is started.
        if (_isClosing || !_batchSendRecovery.TryEnter(observeNow))
            return;
        try
        {
            var transferContext = EnsureTransferSourceOwner();
            var ct = CaptureFolderE2eLifecycleToken();
            if (_desktopBatchSend is not null
                && TryCaptureBatchSendOwner(out var owner, out var generation))
            {
                // The profile root is captured before the await, so the commit can check that the
                // same profile is still active.
                var recoveryRoot = LauncherRuntimeOptions.TryGetContactSecurityRoot();
                _batchRecoveryRoot = recoveryRoot;
                var recoveryRequest = _batchRecoverySource.Begin(transferContext);
                // Starts as Failed, so an exception that escapes both catch filters still commits
                // a Failed state in the finally before it reaches the outer handler.
                var recoveryState = TransferSourceRefreshState.Failed;
                try
                {
                    await Task.Run(() => _desktopBatchSend.RecoverAsync(owner, generation, ct, observeNow), ct);
                    recoveryState = TransferSourceRefreshState.Succeeded;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested || !IsCurrentTransferContext(transferContext))
                {
                    recoveryState = TransferSourceRefreshState.Failed;
                }
                catch (Exception recoveryError) when (IsBatchHistoryFailure(recoveryError))
                {
                    recoveryState = TransferSourceRefreshState.Failed;
                    DiagLog.Warn("BATCH-SEND", "reconciliation-unavailable");
                }
                finally
                {
                    // The commit compares the request against the context current on the UI
                    // thread. A projection is published only when `TryCommit` accepts it, so a
                    // stale pass can't overwrite a newer one.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        var currentContext = CaptureTransferContext();
                        if (BatchProfileMatches(recoveryRoot)
                            && _batchRecoverySource.TryCommit(recoveryRequest, currentContext, recoveryState))
                        {
                            PublishTransferProjection(currentContext);
                        }
                    });
                }
            }
            else
            {
                // With no coordinator or owner, the root is still recorded, and the source is
                // disabled for this context instead of being left in a pending state.
                _batchRecoveryRoot = LauncherRuntimeOptions.TryGetContactSecurityRoot();
                _batchRecoverySource.Disable(transferContext);
            }
            // History is refreshed only if the context captured at the start is still current.
            if (refreshHistory && IsCurrentTransferContext(transferContext))
                await RefreshAccountBatchHistoryAsync(ct, forceHistory);
            // Reached only when the pass completed, which resets every repeat-failure streak.
            ClearBatchRecoveryFailures();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ReportBatchRecoveryFailure(ex);
        }
        finally
        {
            if (_batchSendRecovery.Exit() && !_isClosing)
                ObserveBatchSendsNow();
        }
    }

    /// <summary>
    /// Clock used by the failure throttling, settable so time can be controlled.
    /// </summary>
    internal Func<DateTimeOffset> BatchRecoveryNowUtc { get; set; } = () => DateTimeOffset.UtcNow;

    private void ClearBatchRecoveryFailures()
    {
        lock (_batchRecoveryFailures)
            _batchRecoveryFailures.Clear();
    }

    /// <summary>
    /// Groups failures by a SHA-256 hex of `ex.ToString()`, so identical exceptions with identical
    /// stacks share one streak. A streak lasts five minutes from its first failure. The first
    /// failure of a streak is logged with `Fail`. Later ones are logged with `Warn` only when the
    /// count is a power of two: counts 2, 4 and 8 are logged, while 3, 5, 6 and 7 are not.
    /// </summary>
    private void ReportBatchRecoveryFailure(Exception ex)
    {
        var fingerprint = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(ex.ToString())));
        var now = BatchRecoveryNowUtc();
        long count;
        lock (_batchRecoveryFailures)
        {
            _batchRecoveryFailures.TryGetValue(fingerprint, out var previous);
            // A missing key yields a default tuple with Count 0, which starts a new streak. A
            // clock that moves earlier than `FirstUtc` restarts the streak too. Example: first
            // failure at 10:00, repeat at 10:04 gives count 2, repeat at 10:05 gives count 1
            // again.
            count = previous.Count == 0
                || now < previous.FirstUtc
                || now - previous.FirstUtc >= TimeSpan.FromMinutes(5)
                    ? 1
                    : previous.Count + 1;
            // The table is capped at 64 fingerprints. Only a new key triggers eviction, and the
            // entry with the oldest `FirstUtc` is removed.
            if (!_batchRecoveryFailures.ContainsKey(fingerprint)
                && _batchRecoveryFailures.Count >= 64)
            {
                var evictable = _batchRecoveryFailures
                    .MinBy(static item => item.Value.FirstUtc).Key;
                _batchRecoveryFailures.Remove(evictable);
            }
            // A continuing streak keeps its original start time, so the five-minute window is not
            // extended by repeats.
            _batchRecoveryFailures[fingerprint] = (
                count == 1 ? now : previous.FirstUtc,
                count);
        }
        if (count == 1)
        {
            DiagLog.Fail("BATCH-SEND", "recovery-pass",
                "batch-send-recovery-pass-failed", ex);
        }
        else if ((count & (count - 1)) == 0)
        {
            DiagLog.Warn("BATCH-SEND",
                $"recovery-pass-failed-again type={ex.GetType().Name} count={count}");
        }
    }

    private void DisposeBatchSend()
    {
        // The timer is stopped first, so no tick can start a recovery against a coordinator that
        // is being disposed.
        _batchSendRecoveryTimer?.Stop();
        _desktopBatchSend?.Dispose();
    }

    /// <summary>
    /// Returns validated files, or null when nothing was picked, the transfer context changed, or
    /// the picking or validation was cancelled or failed. Files queued through `QaPickerBridge`
    /// take precedence over the system picker.
    /// </summary>
    private async Task<IReadOnlyList<SendFileDraftItem>?> PickCollectionForManualSendAsync()
    {
        var context = CaptureTransferContext();
        try
        {
            IReadOnlyList<(string Path, string Name)> candidates;
            if (QaPickerBridge.TryDequeueFiles(out var qaPaths))
            {
                candidates = qaPaths.Select(path => (path, Path.GetFileName(path))).ToArray();
            }
            else
            {
                var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = Loc.T("Main_Picker_SelectFileToSend"),
                    AllowMultiple = true
                });
                if (picked.Count == 0 || !IsCurrentTransferContext(context)) return null;
                candidates = picked.Select(file => (file.TryGetLocalPath()!, file.Name)).ToArray();
            }
            // Validation is limited by the manual upload byte cap and can be cancelled with the
            // folder E2E lifecycle token.
            var validator = new DesktopFileSelectionValidator(null);
            var files = await validator.ValidateAsync(
                candidates,
                GetManualPickedFileMaxUploadBytes(),
                CaptureFolderE2eLifecycleToken());
            // The context is checked again because validation is asynchronous and the relay or
            // account may have changed meanwhile.
            return IsCurrentTransferContext(context) ? files : null;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception ex)
        {
            // The failure is always logged, but the toast is shown only if the context is still
            // current.
            DiagLog.Fail("SEND", "file-picker", ex.GetType().Name, ex);
            if (IsCurrentTransferContext(context))
                ShowToast(Loc.T("Send_Title"), Loc.T("Send_BatchSelectionFailed"));
            return null;
        }
    }

    internal void ResetSendStatusText(string text)
    {
        SendStatusText.Text = text;
    }

    /// <summary>
    /// Releases a failed batch preparation in the view and shows its message. The
    /// account-key-approval refusal code also raises the own-device key approval notice.
    /// </summary>
    private void ReleaseBatchPreparationFailureNoting(
        string operationId, string message, bool checkSources, string? refusalCode)
    {
        if (refusalCode == "manual_e2e_account_key_approval_required")
            NoteOwnDeviceKeyApprovalRequired(true);
        _manualSendView.ReleaseBatchPreparationFailure(
            operationId, message, checkSources, refusalCode);
        SendStatusText.Text = message;
    }
    internal TimeSpan CollectionEligibilityDeadline { get; set; } =
        DesktopBatchSendCoordinator.DefaultEligibilityDeadline;

    private Task SendDesktopCollectionWithFallbackAsync(
        IReadOnlyList<SendFileDraftItem> files,
        ManualSendTarget target,
        string note)
    {
        // Uses the shared fallback runner with a runtime factory that passes
        // `CancellationToken.None` as its last argument.
        return RunDesktopCollectionWithFallbackAsync(
            files, target, note,
            (op, ct, check) => CreateBatchSendRuntimeAsync(op, ct, check, CancellationToken.None));
    }

    /// <summary>
    /// Drops the pending retry and the receipt target together and clears the retry offer in the
    /// view.
    /// </summary>
    private void ReleaseSingleCollectionForAccountChange()
    {
        _pendingSingleCollection = null;
        _singleCollectionReceipt = null;
        _manualSendView?.ReleaseSingleCollectionRetry();
    }

    /// <summary>
    /// Returns false only when no collection is pending. A pending collection whose context,
    /// account generation or draft revision changed is abandoned instead of resent, and the method
    /// still returns true.
    /// </summary>
    private async Task<bool> RetrySingleCollectionAsync()
    {
        if (_pendingSingleCollection is not { } pending) return false;
        if (!IsCurrentTransferContext(pending.Context)
            || !_accountGeneration.IsCurrent(pending.Generation)
            || _manualSendView.DraftRevision != pending.DraftRevision)
        {
            _pendingSingleCollection = null;
            DiagLog.Step("SEND", "collection Retry abandoned — account, relay or draft changed");
            _manualSendView.AbandonSingleCollectionRetry(Loc.T("Send_BatchPreparationFailed"));
            return true;
        }
        using var cancellation = new CancellationTokenSource();
        try
        {
            // Stored so the send can be cancelled from elsewhere. The finally clears it only if it
            // wasn't replaced by a newer send.
            _singleCollectionCancellation = cancellation;
            await ContinueSingleCollectionAsync(pending, cancellation);
        }
        finally
        {
            if (ReferenceEquals(_singleCollectionCancellation, cancellation))
                _singleCollectionCancellation = null;
        }
        return true;
    }

    /// <summary>
    /// Records the failure in a copy of the pending record, stores it as both the retry candidate
    /// and the receipt target, and shows the text. The status revision is saved so later repaints
    /// can tell whether the view's status still belongs to this collection.
    /// </summary>
    private void SingleCollectionFailed(
        PendingSingleCollection pending,
        bool canRetry,
        bool cancelled = false,
        bool useOutcome = false,
        TransferAdmissionFailure? admissionCause = null,
        Exception? cause = null)
    {
        pending = pending with { Failure = new(canRetry, cancelled, useOutcome, cause) };
        _pendingSingleCollection = pending;
        _singleCollectionReceipt = pending;
        var failureText = SingleCollectionFailureText(pending);
        _manualSendView.SetSingleCollectionFailed(failureText, canRetry);
        SendStatusText.Text = failureText;
        _singleCollectionStatusRevision = _manualSendView.StatusRevision;
        if (cancelled)
        {
            DiagLog.Step("SEND", "individual-collection-send-cancelled");
            return;
        }
        // A concrete structured request-admission failure is recorded without a
        // generic retry failure.
        if (admissionCause is not null
            || (useOutcome && (pending.Plan.LastOutcome?.AdmissionFailure is not null
                || pending.Plan.LastOutcome?.RefusedLocally == true)))
        {
            DiagLog.Warn("SEND", "individual-collection-admission-failed");
            return;
        }
        // A note the relay can't carry is logged under a separate code from a generic send
        // failure.
        var sendFailureCode = _manualSendView.CanSendFileNote(pending.Plan.NoteText)
            ? "individual-collection-send-failed"
            : "individual-collection-note-unsupported";
        DiagLog.Notice("SEND", sendFailureCode, sendFailureCode);
        if (cause is not null) DiagLog.Fail("SEND", "individual-collection", "exception", cause);
    }

    /// <summary>
    /// Order of precedence for the detail: cancellation, then the recorded relay outcome (no
    /// session, sender refusal, E2E refusal, upload limit, generic), then the exception text. An
    /// unsupported note overrides all of these.
    /// </summary>
    private string SingleCollectionFailureText(PendingSingleCollection pending)
    {
        var failure = pending.Failure;
        var detail = failure.Cancelled
            ? Loc.T("Main_UploadCancelled")
            : Loc.T("Send_TransferFailed");
        if (failure.UseOutcome && !failure.Cancelled
            && pending.Plan.LastOutcome is { } outcome)
        {
            detail = outcome.NoSession
                ? Loc.T("Main_SessionExpiredCreateLink")
                : ManualSendSenderRefusal.TryClassify(outcome.Status, outcome.ErrorBody)?.Message
                    ?? ManualTransferE2eRefusal.Describe(
                        ManualTransferE2eRefusal.TryExtractCode(outcome.ErrorBody),
                        ManualTransferE2eRefusal.TryExtractAccountScope(outcome.ErrorBody))
                    ?? DescribeUploadLimitRefusal(outcome.ErrorBody, pending.Plan.CurrentFileName ?? "")
                    ?? Loc.T("Send_TransferFailed");
        }
        else if (failure.Cause is not null && !failure.Cancelled)
        {
            detail = SendFailureText.For(failure.Cause, pending.Plan.CurrentFileName ?? "");
        }
        if (!_manualSendView.CanSendFileNote(pending.Plan.NoteText))
            detail = Loc.T("Send_CommentUnsupportedByRelay");
        var name = pending.Plan.CurrentFileName;
        // A detail that already names the file needs no file-name prefix.
        if (name is { Length: > 0 } && detail.Contains(name, StringComparison.Ordinal))
            return SingleCollectionText(pending.Plan) + "\n" + detail;
        return SingleCollectionText(pending.Plan) + "\n" + pending.Plan.CurrentFileName + ": " + detail;
    }

    /// <summary>
    /// Example: Count 3, SentCount 2, DeliveredCount 1 with no undelivered file and `sending` false
    /// gives the sent and delivered counts followed by the waiting-for-device text.
    /// </summary>
    private static string SingleCollectionText(SingleTransferCollection plan, bool sending = false)
    {
        var progress = Loc.TF("Send_CollectionSentCount", plan.SentCount, plan.Count)
            + " · " + Loc.TF("Send_BatchDeliveredCount", plan.DeliveredCount, plan.Count);
        if (sending && plan.CurrentFileName is { } current)
            return progress + "\n" + Loc.TF("Main_SendingFile", current);
        if (plan.UndeliveredFile is { } undelivered)
            return progress + "\n" + undelivered + ": " + Loc.T("Send_TransferFailed");
        if (plan.DeliveredCount < plan.SentCount)
            return progress + " · " + Loc.T("Send_BatchWaitingDevice");
        return progress;
    }

    private void ApplySingleCollectionReceipts(string scope, string json)
    {
        // Receipts apply only to the collection they were fetched for, identified by its scope,
        // and only while its context and generation are current.
        if (_singleCollectionReceipt is not { } pending
            || pending.ReceiptScope != scope
            || !IsCurrentTransferContext(pending.Context)
            || !_accountGeneration.IsCurrent(pending.Generation))
        {
            return;
        }
        pending.Plan.ApplyReceipts(json);
        RepaintSingleCollectionStatus(pending);
    }

    private void RelocalizeSingleCollectionStatus()
    {
        if (_singleCollectionReceipt is { } pending) RepaintSingleCollectionStatus(pending);
    }

    /// <summary>
    /// Repaints only while the view still shows the status written last for this collection,
    /// detected through `StatusRevision`. A failure is repainted only if the view retains it. A
    /// collection being sent shows progress, a complete one shows its final state, and any other
    /// state leaves the view untouched.
    /// </summary>
    private void RepaintSingleCollectionStatus(PendingSingleCollection pending)
    {
        if (!IsCurrentTransferContext(pending.Context)
            || !_accountGeneration.IsCurrent(pending.Generation)
            || _singleCollectionStatusRevision != _manualSendView.StatusRevision)
        {
            return;
        }
        if (pending.Failure is not null)
        {
            if (!_manualSendView.RetainsSingleCollectionFailure) return;
            _manualSendView.SetSendStatusFailure(
                SingleCollectionFailureText(pending),
                pending.Failure.CanRetry);
            _singleCollectionStatusRevision = _manualSendView.StatusRevision;
            return;
        }
        if (_singleCollectionCancellation is not null
            && ReferenceEquals(_pendingSingleCollection?.Plan, pending.Plan))
        {
            _manualSendView.SetSendInProgress(
                SingleCollectionText(pending.Plan, sending: true),
                keepBatchProgress: false);
        }
        else if (pending.Plan.Complete)
        {
            var completed = SingleCollectionText(pending.Plan);
            if (pending.Plan.UndeliveredFile is not null)
                _manualSendView.SetSendStatusFailure(completed, false);
            else if (!_manualSendView.SetSendStatusMessage(completed))
                return;
        }
        else
        {
            return;
        }
        _singleCollectionStatusRevision = _manualSendView.StatusRevision;
    }

    private async Task RefreshSingleCollectionReceiptsAsync()
    {
        if (_singleCollectionReceipt is not { } pending
            || !IsCurrentTransferContext(pending.Context)
            || !_accountGeneration.IsCurrent(pending.Generation))
        {
            return;
        }
        // With no outstanding receipt ids, there is nothing to poll.
        var receiptIds = pending.Plan.PendingReceiptIds;
        if (receiptIds.Count == 0) return;
        // Only one poll runs at a time. A call made while another is active returns immediately.
        if (Interlocked.CompareExchange(ref _singleCollectionReceiptPolling, 1, 0) != 0) return;
        try
        {
            var baseUrl = RelayEndpointResolver.ResolveApiBaseUrl(pending.ServerUrl);
            var (tokenProvider, e2eTokenProvider, clientFactory) = CreateManualTransferBearerProviders(
                baseUrl, CancellationToken.None, true, CancellationToken.None);
            var result = await ManualTransferReceiver.FetchSentAsync(
                baseUrl,
                pending.Context.DeviceId,
                string.Join(',', receiptIds),
                tokenProvider,
                token => clientFactory(token, RelayRequestTimeout),
                CancellationToken.None,
                contactIdentityProofProvider: e2eTokenProvider);
            // The receipt target may have been replaced or the context changed during the fetch,
            // so the result is discarded in that case.
            if (!ReferenceEquals(_singleCollectionReceipt, pending)
                || !IsCurrentTransferContext(pending.Context))
            {
                return;
            }
            if (!result.Ok)
            {
                NoteOutstandingReceiptPollFailed("collection-receipt");
                return;
            }
            ApplySingleCollectionReceipts(pending.ReceiptScope, result.Json);
        }
        catch (Exception receiptError)
        {
            NoteOutstandingReceiptPollFailed("collection-" + receiptError.GetType().Name);
        }
        finally
        {
            // Releases the polling flag on every path, including exceptions.
            Volatile.Write(ref _singleCollectionReceiptPolling, 0);
        }
    }

    // Structure first, reporting second: the recount decision is a pure function
    // of the snapshot already verified non-null (whether this is the first
    // folder-owned report and what the previous one said), and the publication
    // of a verified count is a pure delegation to the telemetry state machine.
    internal static bool ShouldRecountOnStatus(bool firstFolderReport, int? previousConflicts, int conflicts) =>
        firstFolderReport || previousConflicts != conflicts;

    /// <summary>
    /// A count differs between the tracker and the display, which calls for a recount.
    /// </summary>
    internal static bool ShouldRecountOnAttention(int trackerConflicts, int displayedConflicts) =>
        trackerConflicts != displayedConflicts;

    internal static void PublishConflictInventory(SyncTelemetryTracker telemetry, int count) =>
        telemetry.SyncConflictCount(count);

    // Recomputed on a background thread.
    private void RequestConflictCountRefresh()
    {
        // Requests are coalesced. The flag is consumed by the running loop, so a request made
        // during a count triggers one more iteration instead of a second task.
        _conflictCountRefreshRequested = true;
        if (!_conflictCountRefreshRunning && !_isClosing) _ = RefreshConflictCountAsync();
    }

    private async Task RefreshConflictCountAsync()
    {
        _conflictCountRefreshRunning = true;
        try
        {
            while (_conflictCountRefreshRequested && !_isClosing)
            {
                _conflictCountRefreshRequested = false;
                var generation = _accountGeneration.Capture();
                // The folder list is snapshotted before the thread-pool hop, so the count works on
                // a fixed copy.
                var snapshot = _folders.Select(f => (f.DisplayName, f.LocalPath)).ToArray();
                // Folders are filtered by the guard before counting and rechecked after it. If any
                // folder turned ineligible meanwhile, the count is discarded.
                var eligibleGuard = CaptureConflictRootGuard(snapshot);
                var eligibleFolders = snapshot.Where(f => eligibleGuard(f.LocalPath)).ToArray();
                var count = await Task.Run(() => eligibleFolders.Sum(
                    f => ConflictReview.Count(f.LocalPath)));
                if (!_isClosing && _accountGeneration.IsCurrent(generation)
                    && !eligibleFolders.Any(f => !eligibleGuard(f.LocalPath))
                    && !_qaVisualFixtureActive)
                {
                    _conflictFileCount = count;
                    RenderSyncCounters();
                    PublishConflictInventory(_telemetry, count);
                }
            }
        }
        catch (Exception ex)
        {
            // A failure ends the loop. It is captured for diagnostics, and the finally resets the
            // running flag so a later request can start a new refresh.
            VellaTor.Core.Diagnostics.Telemetry.CaptureError("Conflict-copy inventory refresh failed", ex);
        }
        finally { _conflictCountRefreshRunning = false; }
    }
}
