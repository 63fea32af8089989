/*
 * Supports MainWindow's transfer flows: manual and batch sends, acknowledging and committing
 * received files, and applying pages of transfer history, plus a lookup of opened clipboard
 * history notes. Many methods compare a TransferOperationContext with the window's live state
 * (closing and teardown flags, account generation, device id, relay URL and owner account) and
 * drop or cancel the work when it no longer matches. Background work reaches the UI thread through
 * UiThreadMarshal or Dispatcher.UIThread. Bearer tokens are checked against the context again
 * after each await. The nested classes are mutable holders that callbacks fill in as an operation
 * moves forward.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Filled in by OnManualSendStarting so the caller can see whether the send actually began, and
    /// which draft revision and upload-progress attempt it was tied to.
    /// </summary>
    private sealed class ManualSendStartState
    {
        public bool OperationStarted;
        public long SendDraftRevision;
        public long UploadAttempt;
    }

    /// <summary>
    /// Shared by the planning and progress callbacks of one batch send. Started makes the typed
    /// submission finalize only once, and PlannedOperationId keeps the planned id even when the
    /// context has gone stale.
    /// </summary>
    private sealed class BatchSendProgress
    {
        public TransferOperationContext Context { get; set; } = null!;
        public BatchSendOwner Owner { get; set; } = null!;
        public long Generation { get; set; }
        public bool Started { get; set; }
        public string? PlannedOperationId { get; set; }
    }

    /// <summary>
    /// Holds the fetched result for one history source, own or contact, until
    /// ApplyTransferHistoryPages applies it. CursorRejected marks a cursor that has to be dropped.
    /// </summary>
    private sealed class TransferHistoryPage
    {
        public TransferSourceRequest Request { get; set; }
        public TransferSourceRefreshState State { get; set; }
        public List<TransferViewModel> Rows { get; set; } = new();
        public bool PageRead { get; set; }
        public string? NextCursor { get; set; }
        public bool CursorRejected { get; set; }
    }

    /// <summary>
    /// Opens each note once per event id, using the first event in that id's group. Notes that fail
    /// to open are left out, so the returned lookup gives null for them, just as it does for events
    /// that have no note.
    /// </summary>
    private Func<ClipboardRecentEventDto, string?> ReconcileClipboardHistoryNotes(ClipboardRecentResponse payload)
    {
        Dictionary<long, string>? notes = payload.Events
            .Where(item => item.Note is not null)
            .GroupBy(item => item.Id)
            .Select(group => (Id: group.Key, Note: _clipboardSync.TryOpenHistoryNote(group.First())))
            .Where(entry => entry.Note is not null)
            .ToDictionary(entry => entry.Id, entry => entry.Note!);
        return item => notes == null || !notes.TryGetValue(item.Id, out var note) ? null : note;
    }

    /// <summary>
    /// Does nothing while the window is closing, so OperationStarted stays false and the caller can
    /// tell that no send began.
    /// </summary>
    private void OnManualSendStarting(FileSendRequest request, ManualSendStartState state)
    {
        if (_isClosing) return;
        state.OperationStarted = true;
        _lastManualSendRequest = new ManualSendRequest(request.FilePath, request.FileName, request.Target, request.ClientTransferId, request.NoteText);
        SendFileButton.IsEnabled = false;
        SendProgressPanel.IsVisible = true;
        SendStatusText.Text = Loc.T("Main_Sending");
        SendProgressBar.IsIndeterminate = true;
        SendProgressBar.Value = 0;
        _manualSendView.SetSendInProgress(Loc.TF("Main_SendingFile", request.FileName), false);
        // Read after SetSendInProgress, so the revision stored on state is the one in effect once
        // the send UI is in place.
        state.SendDraftRevision = _manualSendView.DraftRevision;
        state.UploadAttempt = BeginManualUploadProgress(request.FileName);
        _sendPanelTransferId = null;
        // The log records only whether a note is present, never its text.
        var comment = request.NoteText == null ? "no" : "yes";
        DiagLog.Step("SEND", request.Target.IsContact
            ? $"POST manual-transfer file={request.FileName} recipient=contact comment={comment}"
            : $"POST manual-transfer file={request.FileName} receiver={request.Target.ReceiverDeviceId} comment={comment}");
    }

    /// <summary>
    /// The conditions short-circuit, so action runs only when the lifecycle is still active and the
    /// context is still current. In any other case the result is false.
    /// </summary>
    private bool RunIfCurrentTransferContext(TransferOperationContext context, CancellationToken lifecycleToken, Func<bool> action) =>
        UiThreadMarshal.Run(() => _accountGeneration.TryExecuteIfCurrent(
            context.AccountGeneration,
            () => !lifecycleToken.IsCancellationRequested && IsCurrentTransferContext(context) && action()));

    private Task NotifyBatchLocalCopyChangedAsync(TransferOperationContext context, CancellationToken lifecycleToken) =>
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            // A stale context or a cancelled lifecycle means no toast and no projection update.
            if (!IsCurrentTransferContext(context) || lifecycleToken.IsCancellationRequested) return;
            ShowToast(Loc.T("Transfers_BatchLocalCopyChanged_Title"), Loc.T("Transfers_BatchLocalCopyChanged_Body"));
            PublishTransferProjection(context);
        }).GetTask();

    /// <summary>
    /// The context is checked both before and after awaiting the bearer, because an account or
    /// relay change can happen while the token is being fetched. A stale context returns null, and
    /// cancellation throws.
    /// </summary>
    private async Task<string?> GetCurrentContextBearerAsync(TransferOperationContext context, CancellationToken lifecycleToken, Func<Task<string?>> bearer)
    {
        lifecycleToken.ThrowIfCancellationRequested();
        if (!IsCurrentTransferContext(context)) return null;
        var token = await bearer();
        lifecycleToken.ThrowIfCancellationRequested();
        return IsCurrentTransferContext(context) ? token : null;
    }

    private Task<ReceivedTransferAckAttempt> AckReceivedTransferAsync(
        string serverUrl,
        string transferId,
        TransferOperationContext context,
        CancellationToken lifecycleToken,
        (Func<Task<string?>> Bearer, Func<CancellationToken, Task<string?>> RefreshBearer, Func<string, TimeSpan, HttpClient> CreateClient) bearers,
        CancellationToken ct) =>
        UiThreadMarshal.RunAsync(async () =>
        {
            // A transfer with no pending-ack record throws instead of acknowledging. The native
            // commit is recorded before the relay is told the file arrived.
            var record = _receivedStore.PendingAck(transferId, context)
                ?? throw new InvalidOperationException("delivery_receipt_record_missing");
            await GetManualTransferE2eClient().RecordNativeCommitAsync(transferId, record.LocalPath, ct);
            // Tokens come through GetCurrentContextBearerAsync, so a context that goes stale
            // mid-ack supplies a null bearer instead of another account's token.
            var outcome = await ManualTransferReceiver.AckAsync(
                serverUrl,
                transferId,
                () => GetCurrentContextBearerAsync(context, lifecycleToken, bearers.Bearer),
                token => bearers.CreateClient(token, RelayRequestTimeout),
                ct,
                null,
                bearers.RefreshBearer);
            if (outcome.Ok) return ReceivedTransferAckAttempt.Accepted;
            // 404 and 410 mean the relay no longer holds the transfer, so they map to Gone. Every
            // other failure maps to Retry.
            return outcome.Status is HttpStatusCode.NotFound or HttpStatusCode.Gone
                ? ReceivedTransferAckAttempt.Gone
                : ReceivedTransferAckAttempt.Retry;
        });

    private static async Task WriteStagingFileAsync(string stagingPath, Stream body, CancellationToken ct)
    {
        // File.Create truncates any leftover staging file. The stream is disposed even when the
        // copy is cancelled.
        await using var fileStream = File.Create(stagingPath);
        await body.CopyToAsync(fileStream, ct);
    }

    private bool CommitReceivedFile(string stagingPath, string localPath, ReceivedTransferRecord receipt, TransferOperationContext receiveContext)
    {
        // Overwrites any existing file at localPath. When the move throws, the receipt is not
        // added to the store.
        File.Move(stagingPath, localPath, true);
        return _receivedStore.Add(receipt, receiveContext);
    }

    private void CheckBatchSendLease(Action<CancellationToken> leaseCheck, BatchSendOperationSnapshot operation, ManualTransferE2eClient service, CancellationToken token)
    {
        // Checks run in order: lease, then batch ownership and generation, then the service. A
        // lost ownership surfaces as a cancellation, not as an error.
        leaseCheck(token);
        if (!IsCurrentBatchSendOwner(operation.Owner, operation.ExecutionGeneration))
            throw new OperationCanceledException(token);
        service.CheckCurrent(token);
    }

    private HttpClient CreateBatchSendClient(
        string bearer,
        ManualContactBatchE2eClient? contact,
        ManualTransferE2eClient service,
        Action<CancellationToken> check,
        CancellationToken ct)
    {
        // Without a contact, the client comes from account session recovery. With a contact, a
        // guarded client wraps the contact handler and gets its auth and device headers set here.
        // Both use a five-minute timeout.
        check(ct);
        if (contact is null)
            return ManualTransferAccountSessionRecovery.CreateBoundClient(service, bearer, TimeSpan.FromMinutes(5), check, ct);
        var client = TransferProgressDeadlineHandler.CreateGuardedClient(
            new ManualContactBatchE2eHttpHandler(contact, null), TimeSpan.FromMinutes(5), true);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearer ?? "");
        client.DefaultRequestHeaders.Add("X-Device-Id", service.DeviceId);
        return client;
    }

    private void ApplyBatchSendProgress(BatchSendProgress progress, BatchSendOperationSnapshot batch)
    {
        if (!IsCurrentTransferContext(progress.Context)) return;
        _foregroundBatchOperationId = batch.OperationId;
        // Finalization happens on the first Fingerprinted snapshot only. It passes each item's
        // path, name, length and hash as the submitted identity.
        if (batch.Phase == "Fingerprinted" && !progress.Started)
        {
            progress.Started = true;
            _manualSendView.FinalizeTypedSubmission(
                batch.Items.Select(item => new SendFileIdentity(item.SourcePath, item.LogicalFileName, item.LogicalLength, item.LogicalHash)).ToArray(),
                progress.Owner.OwnerUserId,
                progress.Owner.SenderDeviceId,
                progress.Generation,
                batch.OperationId);
        }
    }

    private void ReportBatchSendProgress(BatchSendProgress progress, BatchSendOperationSnapshot batch)
    {
        // Off the UI thread, the caller blocks until the snapshot is applied. This keeps reports
        // in order and makes sure Started is set before the next report runs.
        if (Dispatcher.UIThread.CheckAccess())
        {
            ApplyBatchSendProgress(progress, batch);
            return;
        }
        Dispatcher.UIThread.InvokeAsync(() => ApplyBatchSendProgress(progress, batch)).GetAwaiter().GetResult();
    }

    private void OnBatchSendPlanned(BatchSendProgress progress, string operationId)
    {
        // The planned id is always kept. The foreground id changes only for a current context.
        progress.PlannedOperationId = operationId;
        if (IsCurrentTransferContext(progress.Context))
            _foregroundBatchOperationId = operationId;
    }

    /// <summary>
    /// The relay URL is resolved with any trailing slash removed, then compared without regard to
    /// case. The teardown flag is read with Volatile.Read so that a write from another thread is
    /// seen.
    /// </summary>
    private bool IsTransferContextLive(TransferOperationContext context) =>
        !_isClosing
        && !Volatile.Read(ref _accountTeardownInProgress)
        && _accountGeneration.IsCurrent(context.AccountGeneration)
        && _deviceId == context.DeviceId
        && string.Equals(RelayEndpointResolver.ResolveApiBaseUrl(_auth.ServerUrl.TrimEnd('/')), context.RelayBaseUrl, StringComparison.OrdinalIgnoreCase)
        && string.Equals(ResolveTransferOwnerAccountId(), context.OwnerAccountId, StringComparison.OrdinalIgnoreCase);

    private void ThrowIfTransferContextStale(TransferOperationContext context, CancellationToken ct, CancellationToken token)
    {
        // A context that is stale but not cancelled still throws OperationCanceledException tied
        // to ct, so callers handle it just like cancellation.
        token.ThrowIfCancellationRequested();
        ct.ThrowIfCancellationRequested();
        if (!IsTransferContextLive(context))
            throw new OperationCanceledException(ct);
    }

    private async Task<string?> GetTransferHistoryBearerAsync(TransferOperationContext context, CancellationToken ct, bool refresh, CancellationToken token)
    {
        ThrowIfTransferContextStale(context, ct, token);
        var owner = context.OwnerAccountId;
        // Returns null without preparing a session when the owner is missing, the device id is
        // blank, the user signed out deliberately, or the trimmed settings user id differs from
        // the owner.
        if (owner == null
            || string.IsNullOrWhiteSpace(context.DeviceId)
            || (_settingsService.Raw?.SignedOutDeliberately ?? false)
            || _settingsService.Raw?.UserId?.Trim() != owner)
            return null;
        // The guard callback lets session preparation act only while the context's account
        // generation is current and the context is still live.
        var session = await _auth.PrepareManualTransferAccountSessionAsync(
            context.RelayBaseUrl,
            Array.Empty<string>(),
            owner,
            context.DeviceId,
            refresh,
            token,
            action => _accountGeneration.TryExecuteIfCurrent(context.AccountGeneration, () => IsTransferContextLive(context) && action()));
        ThrowIfTransferContextStale(context, ct, token);
        // A session for another owner, another device or a disallowed relay is rejected. So is a
        // blank access token.
        if (session is null
            || session.OwnerUserId != owner
            || session.DeviceId != context.DeviceId
            || !_auth.SessionAllowsRelay(session, context.RelayBaseUrl))
            return null;
        return string.IsNullOrWhiteSpace(session.AccessToken) ? null : session.AccessToken;
    }

    private HttpClient CreateTransferHistoryClient(TransferOperationContext context, CancellationToken ct, string bearer, TimeSpan timeout)
    {
        // ct is passed for both tokens, so only that token and the context's liveness decide
        // whether a client is built.
        ThrowIfTransferContextStale(context, ct, ct);
        var client = CreateRelayClient(bearer ?? "", timeout);
        client.DefaultRequestHeaders.Add("X-Device-Id", context.DeviceId);
        return client;
    }

    private void ShowWithdrawAlreadyEndedToast() =>
        ShowToast(Loc.T("Send_Title"), Loc.T("Transfers_Withdraw_AlreadyEnded"));

    private void ApplyTransferHistoryPages(TransferOperationContext context, TransferHistoryPage own, TransferHistoryPage contact)
    {
        // current is captured before the check, and each ApplyTransferSourcePage call can update
        // it by ref, so the projection reflects both pages.
        var current = CaptureTransferContext();
        if (!IsCurrentTransferContext(context)) return;
        // The cursor advances only when the page was applied and succeeded. A rejected cursor
        // resets to null so the next fetch starts over. Otherwise the cursor stays as it is.
        if (ApplyTransferSourcePage(_ownBatchHistorySource, own.Request, own.State, own.Rows, own.PageRead, ref current)
            && own.State == TransferSourceRefreshState.Succeeded)
            _ownHistoryCursor = own.NextCursor;
        else if (own.CursorRejected)
            _ownHistoryCursor = null;
        if (ApplyTransferSourcePage(_contactBatchHistorySource, contact.Request, contact.State, contact.Rows, contact.PageRead, ref current)
            && contact.State == TransferSourceRefreshState.Succeeded)
            _contactHistoryCursor = contact.NextCursor;
        else if (contact.CursorRejected)
            _contactHistoryCursor = null;
        PublishTransferProjection(current);
        if (FeatureFlags.Contacts)
        {
            // The directory is hydrated when contacts have never loaded, or when any row names an
            // unknown counterpart. For example, three rows with one unknown id pass just that id.
            // When the store never loaded and every id is known, an empty array is passed.
            if (!_contactStore.HasEverLoaded
                || contact.Rows.Any(row => !string.IsNullOrWhiteSpace(row.CounterpartUserId) && !IsKnownContact(row.CounterpartUserId)))
            {
                var ids = contact.Rows
                    .Select(row => row.CounterpartUserId)
                    .Where(id => !string.IsNullOrWhiteSpace(id) && !IsKnownContact(id))
                    .ToArray();
                EnsureContactDirectoryHydratedForTransfers(ids);
            }
        }
    }
}
