/*
 * Handles manual contact-batch recovery and the owner-driven collection send for the main window.
 * OpenContactBatchHistoryForSlot turns one slot of a non-terminal batch into a recovery view and
 * passes it to _contactBatchActions. LoadContactBatchHistoryPageAsync fetches one page of batch
 * recovery history through a fresh end-to-end contact client, refreshing the bearer and retrying
 * on 429, 500 and 503. RunBatchSendOwnerAsync runs an eligibility probe under a deadline. It then
 * either submits the collection directly or stores a pending collection for
 * ContinueSingleCollectionAsync, which stops with a cancellation once the transfer context or
 * account generation is no longer current.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using QRCoder;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    private void OpenContactBatchHistoryForSlot(TransferViewModel row, ManualContactBatchManifest? batch)
    {
        // A missing batch or a batch in a terminal state has nothing to recover, so the method
        // returns without showing anything.
        if (batch is null || batch.State.Terminal)
            return;

        string? recipientUserId = row.SecureRecipientUserId;
        // The title is built each time the factory runs. It tries the contact nickname when the
        // recipient id is not blank, then the display name of a send target with the same contact
        // id, then the localized Send_Contacts text.
        Func<string> titleFactory = () =>
            (string.IsNullOrWhiteSpace(recipientUserId) ? null : LookupContactNickname(recipientUserId))
            ?? _contactSendTargets.FirstOrDefault(target => target.ContactUserId == recipientUserId)?.DisplayName
            ?? Loc.T("Send_Contacts");

        // First throws when no slot carries this row's transfer id, so the row has to belong to
        // this batch.
        ManualContactBatchSlot slot = batch.Slots.First(item => item.TransferId == row.Id);
        ManualBatchRecoverySlot ManifestSlot(ManualContactBatchSlot manifestSlot)
        {
            // Admission and selection items are looked up by the slot's Index, so that index must
            // be valid in both lists. The file name comes from the selection item, the wire length
            // and hash from the admission item, and everything else from the manifest slot.
            ContactBatchAdmissionItem admission = batch.Admission.Items[manifestSlot.Index];
            ContactBatchSelectionItem selection = batch.Selection.Items[manifestSlot.Index];
            return new ManualBatchRecoverySlot(
                manifestSlot.Index,
                manifestSlot.ClientTransferId,
                manifestSlot.TransferId,
                selection.FileName,
                admission.WireLength,
                admission.WireHash,
                manifestSlot.EnvelopeDigest,
                manifestSlot.State,
                manifestSlot.StateRevision,
                manifestSlot.DeliveryEvidence,
                manifestSlot.VerifiedAtUtc);
        }

        bool RowIsCurrent(TransferViewModel existing) => existing.Id == row.Id;
        void Refused(string refusedKey)
        {
            ShowToast(Loc.T("Send_Title"), Loc.T(refusedKey));
        }

        // Only the slot for this row is handed over. Select is deferred, so ManifestSlot runs when
        // the pages object enumerates BatchSlots.
        _contactBatchActions.AttachOrGuide(new ManualBatchRecoveryPages(
            titleFactory,
            BatchSlots: new ManualContactBatchSlot[] { slot }.Select(ManifestSlot)));
    }

    private async Task<ManualHistoryPageResult<ManualBatchRecoveryHistoryPage>> LoadContactBatchHistoryPageAsync(
        string? recipientUserId,
        ManualContactBatchManifest batch,
        string? cursor,
        int pageSize,
        CancellationToken ct)
    {
        // The context is captured once, so every history client created later sends the same
        // device id.
        TransferOperationContext context = CaptureTransferContext();
        (ManualContactBatchE2eClient contact, AuthenticatedRequestExecutor contactExecutor) = await GetFreshContactBatchE2eClientAsync(ct);
        HttpClient CreateHistoryClient(string bearer)
        {
            ct.ThrowIfCancellationRequested();
            // Each history client wraps the contact client in the end-to-end handler. A null
            // bearer becomes an empty Bearer value.
            HttpClient client = ClientVersionInfo.CreateGuardedClient(new ManualContactBatchE2eHttpHandler(contact));
            client.Timeout = TimeSpan.FromSeconds(30);
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearer ?? "");
            client.DefaultRequestHeaders.Add("X-Device-Id", context.DeviceId);
            return client;
        }

        async Task<HttpResponseMessage> SendWithRetry(Func<HttpRequestMessage> factory, CancellationToken token)
        {
            // The predicate lets only 429, 500 and 503 responses count for retry under this
            // policy. Any other status is returned as it is.
            AuthenticatedRequestResult result = await contactExecutor.SendAsync(
                () =>
                {
                    // Cancellation is checked each time the executor asks the factory for a new
                    // request, so no further attempt is built once the token fires.
                    token.ThrowIfCancellationRequested();
                    return factory();
                },
                new RetryPolicy(MaxAttempts: 3, BaseDelayMs: 1000, MaxDelayMs: 30_000, Multiplier: 2.0, JitterPercent: 0.1),
                statusCode => statusCode is HttpStatusCode.TooManyRequests
                                  or HttpStatusCode.InternalServerError
                                  or HttpStatusCode.ServiceUnavailable,
                token);
            token.ThrowIfCancellationRequested();
            // A null response becomes an IOException, so callers never receive a null message.
            return result.Response ?? throw new IOException("Contact history is unavailable.");
        }

        // The state tuple carries recipient, cursor and page size into the loader. The final
        // predicate tests only whether a page's NextCursor is null.
        ManualHistoryPageResult<ManualBatchRecoveryHistoryPage> result = await ManualTransferAccountSessionRecovery.GetHistoryPageAsync(
            () => RefreshContactBatchBearerAsync(contact, recipientUserId, ct),
            refreshToken => RefreshContactBatchBearerAsync(contact, refreshToken),
            CreateHistoryClient,
            (recipientUserId, cursor, pageSize),
            async (state, ownedToken) =>
            {
                ownedToken.ThrowIfCancellationRequested();
                (string historyBearer, string _) = await contact.LoadCheckedAuthenticationAsync();
                ownedToken.ThrowIfCancellationRequested();
                return await ManualContactBatchE2eClient.GetBatchRecoveryPageAsync(
                    state.Item1,
                    state.recipientUserId,
                    state.cursor,
                    state.pageSize,
                    historyBearer,
                    request => SendWithRetry(request, ownedToken));
            },
            SendWithRetry,
            historyPage => historyPage.NextCursor is null,
            ct);

        // After loading, an unauthorized result or a missing page is reported as a cancellation
        // rather than returned.
        contact.CheckCurrent();
        if (!result.Authorized || result.Page is null)
            throw new OperationCanceledException(ct);
        return result;
    }

    private async Task<bool> RunBatchSendOwnerAsync(
        BatchSendOperationSnapshot initial,
        IReadOnlyList<SendFileDraftItem> files,
        ManualSendTarget target,
        string? note,
        TransferOperationContext context,
        long generation,
        Func<BatchSendOperationSnapshot, CancellationToken, Action<CancellationToken>, Task<BatchSendRuntime>> runtimeFactory,
        Func<bool> ownsCurrentUi,
        CancellationTokenSource cancellation)
    {
        BatchSendOwner owner = initial.Owner;
        // Eligibility stays valid only while both this owner and generation and the captured
        // transfer context are current.
        bool OwnsEligibility() => IsCurrentBatchSendOwner(owner, generation) && IsCurrentTransferContext(context);
        // EnsureOwner is passed to the runtime factory so the runtime can stop itself with a
        // cancellation once another owner or generation takes over.
        void EnsureOwner(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (!IsCurrentBatchSendOwner(owner, generation))
                throw new OperationCanceledException(ct);
        }

        async Task CheckEligibilityAsync(CancellationToken ct)
        {
            string operationId = Guid.NewGuid().ToString("N");
            // The throwaway probe uses one fresh id for both operation ids and the route and
            // destination of the operation it checks. Every item is marked missing and reserved
            // with no upload state. The total is the sum of the sizes, so files of 10 and 20 bytes
            // give 30. Only the presence of a note is sent, not its text.
            BatchSendOperationSnapshot probe = new(
                1, 0, operationId, operationId, initial.RouteKind, initial.CryptoVersion, owner,
                initial.Destination,
                generation, _manualSendView.Draft.Files.Revision, DateTimeOffset.UtcNow,
                files.Select((file, index) => new BatchSendItem(
                        index, Guid.NewGuid().ToString("N"), file.FileName, file.SizeBytes,
                        file.SourceIdentity, file.SourcePath, file.SourceStamp,
                        null, null, null, null, null, null, null, "missing", "reserved", "none", null, 0L))
                    .ToArray(), files.Sum(file => file.SizeBytes), null, note is not null, "Initial",
                null, null, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null,
                generation);
            // Each probe gets its own runtime, and the using declaration disposes it after the
            // check, whether the check returns or throws.
            await DesktopBatchSendCoordinator.RunEligibilityWithDeadlineAsync(
                CollectionEligibilityDeadline,
                OwnsEligibility,
                ct,
                async deadlineToken =>
                {
                    using BatchSendRuntime runtime = await runtimeFactory(probe, deadlineToken, EnsureOwner);
                    return await runtime.Client.CheckEligibilityAsync(probe, deadlineToken);
                });
        }

        async Task SubmitCollectionAsync()
        {
            CancellationToken ct = cancellation.Token;
            ct.ThrowIfCancellationRequested();
            if (!IsCurrentTransferContext(context))
                throw new OperationCanceledException(cancellation.Token);
            // The single-collection cancellation field is cleared before the desktop submit
            // starts.
            _singleCollectionCancellation = null;
            await SubmitDesktopCollectionAsync(files, target, note);
        }

        async Task ContinueCollectionAsync()
        {
            // The server URL is trimmed of whitespace and then of trailing slashes, so "host/api//
            // " is stored as "host/api".
            PendingSingleCollection pending = new(
                new SingleTransferCollection(files, target, note),
                context, generation, _manualSendView.DraftRevision,
                (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'), DeliveryReceiptScope());
            // The pending collection is stored in the field before the continuation starts, so
            // other code can read it while the run is in progress.
            _pendingSingleCollection = pending;
            // Only the target kind and a bucketed file count are recorded, not file names or
            // sizes.
            ProductAnalytics.Capture("feature_used", new Dictionary<string, object>
            {
                ["feature"] = "collection_send",
                ["target_kind"] = target.IsContact ? "contact" : "own_device",
                ["count_bucket"] = ProductAnalytics.CountBucket(files.Count),
            });
            await ContinueSingleCollectionAsync(pending, cancellation);
        }

        // The eligibility check has to finish first. Any exception it throws ends the method
        // before anything is submitted, so true is returned only when both steps complete.
        await CheckEligibilityAsync(cancellation.Token);
        if (ownsCurrentUi())
            await SubmitCollectionAsync();
        else
            await ContinueCollectionAsync();
        return true;
    }

    private async Task ContinueSingleCollectionAsync(
        PendingSingleCollection pending,
        CancellationTokenSource cancellation)
    {
        CancellationToken ct = cancellation.Token;
        ct.ThrowIfCancellationRequested();
        // A runner step counts as current only while the captured transfer context and the account
        // generation are both still current.
        bool CurrentRunner() => IsCurrentTransferContext(pending.Context)
                                && _accountGeneration.IsCurrent(pending.Generation);
        async Task<FileSendOutcome> SendChangedFileAsync(
            FileSendRequest request,
            CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (!CurrentRunner())
                throw new OperationCanceledException(ct);
            // An unsupported note fails with its own exception type before any upload begins.
            if (!_manualSendView.CanSendFileNote(request.NoteText))
                throw new SingleCollectionNoteUnsupportedException();

            // The progress callback ignores updates, and no recipient display name is passed.
            FileSendOutcome result = await _fileSendCoordinator.SendAsync(
                pending.ServerUrl,
                request.FilePath,
                request.FileName,
                request.Target,
                request.ClientTransferId,
                _ => { },
                request.NoteText,
                recipientDisplayName: null,
                contentFingerprint: request.ExpectedContentFingerprint);
            // Ownership is checked again after the await because the context can change during the
            // upload. A stale success is then turned into a cancellation rather than returned.
            if (!CurrentRunner())
                throw new OperationCanceledException(ct);
            if (result.Ok)
            {
                // When a success response holds no readable transfer id, the file is neither
                // recorded locally nor tracked for a receipt, but the outcome is still returned.
                string? transferId = ManualTransferDeliveryReceipt.TryGetTransferId(result.SuccessJson);
                if (transferId is not null)
                {
                    SentFileLocalStore.Record(transferId, request.FilePath);
                    _outstandingDeliveryReceipts.Track(pending.ReceiptScope, transferId);
                }
            }
            return result;
        }

        void ReportChangedBatch(SingleTransferCollection changed)
        {
            // Status updates from a stale runner are ignored. Otherwise the status text is shown
            // and its revision is stored in _singleCollectionStatusRevision.
            if (!CurrentRunner())
                return;
            _manualSendView.SetSendInProgress(SingleCollectionText(changed, true));
            _singleCollectionStatusRevision = _manualSendView.StatusRevision;
        }

        // The prepare callback always uses the server URL stored in the pending collection, not
        // the one currently in the text box.
        await SingleTransferCollectionRunner.RunAsync(
            pending.Plan,
            pending.Context,
            pending.Generation,
            pending.DraftRevision,
            (sourcePath, fileName, recipient, clientTransferId, ct) => CreatePreparedSingleTransferAsync(
                pending.ServerUrl,
                sourcePath,
                fileName,
                recipient,
                clientTransferId,
                ct),
            SendChangedFileAsync,
            ReportChangedBatch,
            ct);
    }
}
