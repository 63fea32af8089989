/*
 * Runs the receive side of contact batches. It subscribes to the transfers view's accept, decline
 * and security-review requests and builds a polling service whose callbacks store each poll's
 * incoming offers and completed records, then republish the transfer projection on the UI thread.
 * A session is captured from the current account, device, relay and account generation as a
 * TransferOperationContext, and later steps recheck that context so results for a signed-out or
 * switched account are dropped. The offer list, its owning context, and the decided and accepting
 * batch-id sets are shared state that ContactOfferRow and ContactBatchRow read when turning offers
 * and received records into rows.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

/// <summary>Wires the launcher to the manual contact-batch runtime without blocking the UI thread.</summary>
public partial class MainWindow
{
    /// <summary>
    /// The handlers read _contactBatchReceive when the event fires, so a request that arrives
    /// before the service is assigned below returns without doing anything.
    /// </summary>
    private void InitializeContactBatchReceive()
    {
        _transfersView.ContactBatchAcceptRequested += async (_, row) => await ContactBatchDecisionAsync(row, true);
        _transfersView.ContactBatchDeclineRequested += async (_, row) => await ContactBatchDecisionAsync(row, false);
        _transfersView.BatchSecurityReviewRequested += async (_, row) =>
        {
            // A sent row's review needs no incoming offer or context check; it opens the dialog
            // for the recorded recipient with the file-key-change origin.
            if (row.Direction == TransferDirection.Sent)
            {
                if (row.BatchSecurityReviewUserId is { } sentUser)
                    await RefreshContactClipboardSecurityAsync(
                        sentUser,
                        openDialog: true,
                        ContactSecurityReviewOrigin.FileKeyChange);
                return;
            }

            // A received row is reviewed only if it names a user, the stored offer context is
            // still current, the latest poll still lists this batch id and the service exists;
            // otherwise the click is ignored.
            if (row.BatchSecurityReviewUserId is not { } user
                || _contactBatchIncomingContext is not { } reviewContext
                || !IsCurrentTransferContext(reviewContext)
                || !_contactBatchIncoming.Any(offer => offer.Summary.BatchId == row.BatchRemoteId)
                || _contactBatchReceive is not { } workflow)
            {
                return;
            }

            // The linked source follows the folder E2E lifecycle token and is disposed when the
            // handler returns, which ends the review.
            using var lifecycle = CancellationTokenSource.CreateLinkedTokenSource(
                CaptureFolderE2eLifecycleToken());
            // The retry callback checks the context again before showing its toast, because the
            // review can finish after the account has changed.
            await workflow.ReviewAsync(
                reviewContext,
                () => IsCurrentTransferContext(reviewContext),
                () => RefreshContactClipboardSecurityAsync(
                    user,
                    openDialog: true,
                    ContactSecurityReviewOrigin.OfferKeyChange),
                () =>
                {
                    if (IsCurrentTransferContext(reviewContext))
                        ShowToast(
                            Loc.T("Batch_Title"),
                            Loc.T("Batch_RetryPending"));
                },
                lifecycle.Token);
        };
        // The session factory is CaptureContactBatchSessionAsync; the second delegate receives
        // each poll's offer list and the third each received record.
        _contactBatchReceive = new ContactBatchPollingService(
            CaptureContactBatchSessionAsync,
            async (context, incoming) =>
            {
                // The shared offer fields and the decided set are changed only inside this
                // UI-thread invocation.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (!IsCurrentTransferContext(context))
                    {
                        return;
                    }

                    // A new owning context makes every decided id stale, so the set is cleared.
                    // Under the same context, ids the server no longer offers are pruned: decided
                    // {A, B} with offers {B, C} leaves {B}.
                    if (_contactBatchIncomingContext is not { } owner || !owner.Matches(context))
                    {
                        _contactBatchDecided.Clear();
                    }
                    else
                    {
                        _contactBatchDecided.RemoveWhere(
                            id => incoming.All(offer => offer.Summary.BatchId != id));
                    }
                    // Both fields are stored before publishing, because the projection builds rows
                    // from this list and context.
                    _contactBatchIncoming = incoming;
                    _contactBatchIncomingContext = context;
                    PublishTransferProjection(context);
                    if (FeatureFlags.Contacts)
                    {
                        // Collects distinct sender ids that resolve to no contact user id. The
                        // directory is hydrated if the store has never loaded or any sender is
                        // unknown; a loaded store with only known senders skips it.
                        var unknown = incoming
                            .Select(item => item.SenderParticipant)
                            .Where(id => !string.IsNullOrWhiteSpace(id)
                                && string.IsNullOrWhiteSpace(ResolveContactBatchUserId(id, _contactStore.Current.Contacts)))
                            .Distinct(StringComparer.Ordinal)
                            .ToArray();
                        if (!_contactStore.HasEverLoaded || unknown.Length != 0)
                            EnsureContactDirectoryHydratedForTransfers(unknown);
                    }
                });
            },
            async (context, record) =>
            {
                // Only the projection refresh is gated on the context; the notification below is
                // sent with the record's batch id, outcome, sender label, item count and verified
                // count either way.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (IsCurrentTransferContext(context))
                        PublishTransferProjection(context);
                });
                await PublishBatchNotificationAsync(
                    context,
                    "contact-v1",
                    record.Manifest.BatchId,
                    record.Outcome,
                    record.SenderLabel,
                    record.Manifest.Selection.ItemCount,
                    record.LocalVerifiedCount);
            },
            null,
            null,
            true)
        {
            ManualPollEpisodeOpen = _manualPollEpisodes.IsOpen
        };
    }

    /// <summary>
    /// Does nothing when the service was never created.
    /// </summary>
    private void DisposeContactBatchReceive() => _contactBatchReceive?.Dispose();

    /// <summary>
    /// Receiver Transfers: refresh incoming sender's display name / directory
    /// key state after contact state lands or content-directory updates arrive.
    /// </summary>
    private void RefreshContactBatchIncomingDisplayMetadata()
    {
        // Without auth, the server box or any incoming offer there is nothing to relabel.
        if (_auth == null
            || ServerUrlTextBox == null
            || _contactBatchIncoming.Count == 0)
        {
            return;
        }

        // Republishes only when the stored offer context matches a freshly captured one, so new
        // names are applied only to offers owned by the current context.
        if (_contactBatchIncomingContext is not { } context
            || !context.Matches(CaptureTransferContext()))
        {
            return;
        }
        PublishTransferProjection(context);
    }

    /// <summary>
    /// Fails while closing or tearing down the account, for an older account generation, another
    /// device, a deliberate sign-out or a settings user id that differs from the owner after
    /// trimming. It then requires a stored session for the same owner and device that allows this
    /// relay, with the current server resolving to the same relay URL (case-insensitive).
    /// </summary>
    private bool ContactBatchContextCurrent(TransferOperationContext context)
    {
        if (_isClosing
            || Volatile.Read(in _accountTeardownInProgress)
            || !_accountGeneration.IsCurrent(context.AccountGeneration)
            || _deviceId != context.DeviceId
            || _settingsService.Raw?.SignedOutDeliberately == true
            || _settingsService.Raw?.UserId?.Trim() != context.OwnerAccountId)
        {
            return false;
        }
        var session = _auth.ReadAccountSession();
        return session is not null
               && session.OwnerUserId == context.OwnerAccountId
               && session.DeviceId == context.DeviceId
               && _auth.SessionAllowsRelay(session, context.RelayBaseUrl)
               && string.Equals(
                   RelayEndpointResolver.ResolveApiBaseUrl(_auth.ServerUrl.TrimEnd('/')),
                   context.RelayBaseUrl,
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null when contacts are off, after a deliberate sign-out, or when the session owner
    /// differs from the trimmed settings user; null means no session this time.
    /// </summary>
    private async Task<ContactBatchReceiveSession?> CaptureContactBatchSessionAsync(CancellationToken ct)
    {
        if (!FeatureFlags.Contacts) return null;
        var raw = _settingsService.Raw;
        var owner = _auth.ReadAccountSession()?.OwnerUserId;
        if (raw?.SignedOutDeliberately == true
            || string.IsNullOrWhiteSpace(owner)
            || owner != raw?.UserId?.Trim())
        {
            return null;
        }
        var server = RelayEndpointResolver.ResolveApiBaseUrl(_auth.ServerUrl.TrimEnd('/'));
        // The generation is captured here, and each recheck after an await compares against it, so
        // an account switch during preparation yields null.
        var context = new TransferOperationContext(server, owner, _deviceId, _accountGeneration.Capture());
        if (!ContactBatchContextCurrent(context)) return null;
        var lifecycle = CaptureFolderE2eLifecycleToken();
        var prepared = await PrepareManualTransferE2eAsync(server, ct);
        if (!ContactBatchContextCurrent(context)) return null;
        var client = prepared.CreateContactBatchClient();
        // Contacts and display names are copied on the UI thread. The session's name resolver uses
        // this snapshot, so contact changes made later are not seen by it.
        var contacts = await Dispatcher.UIThread.InvokeAsync(() => _contactStore.Current.Contacts.ToArray());
        var displayNames = await Dispatcher.UIThread.InvokeAsync(() => new Dictionary<string, string>(_contactDisplayNames));
        // The receive's relay calls carry the account's bearer, and stop once the lifecycle ends.
        var bearer = await ResolveAccountBearerAsync(server);
        // A blank bearer ends the capture with no session.
        if (string.IsNullOrWhiteSpace(bearer) || !ContactBatchContextCurrent(context)) return null;
        // The client has no timeout of its own; sends end through the passed token or the
        // lifecycle check below.
        var transport = BuildAccountBearerClient(bearer, Timeout.InfiniteTimeSpan, server);
        // Every send first checks IsLifecycleActive and throws OperationCanceledException once it
        // is false. The request factory is called for each send, and responses return after
        // headers so bodies can be streamed.
        var control = new ManualTransferControl(async (request, token) => IsLifecycleActive()
            ? await transport.SendAsync(request(), HttpCompletionOption.ResponseHeadersRead, token)
            : throw new OperationCanceledException("The transfer's owner is no longer current."));
        // The configured received folder is resolved with the default folder as fallback, using
        // Directory.Exists and the isolated QA storage option.
        var received = ReceivedFolderFallback.Resolve(
            raw.ReceivedFolder,
            LauncherHelpers.GetDefaultReceivedFolder(),
            Directory.Exists,
            LauncherRuntimeOptions.HasIsolatedQaStorage);
        return new ContactBatchReceiveSession(
            context,
            client,
            control,
            received.Path,
            FetchContactBatchSecurityEvidenceAsync,
            IsLifecycleRelevantToCurrentFolderTransfer,
            participantId => ResolveContactBatchSenderName(
                participantId,
                contacts,
                displayNames));
    }

    /// <summary>
    /// Blank on either side never matches. Trimmed text is compared case-insensitively, so " abc "
    /// matches "ABC"; otherwise both sides must parse and the parsed values must be equal, so two
    /// spellings of one id still match.
    /// </summary>
    internal static bool ParticipantIdsMatch(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            return false;
        var a = left.Trim();
        var b = right.Trim();
        if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
            return true;
        return TryParseParticipantId(a, out var ga)
               && TryParseParticipantId(b, out var gb)
               && ga == gb;
    }

    /// <summary>
    /// Returns the ContactUserId of the first contact whose participant id or user id matches, or
    /// null when inputs are blank or nothing matches.
    /// </summary>
    internal static string? ResolveContactBatchUserId(string? participant, IEnumerable<ContactListItem>? contacts)
    {
        if (string.IsNullOrWhiteSpace(participant) || contacts == null)
            return null;
        foreach (var contact in contacts)
        {
            if (ParticipantIdsMatch(contact.ParticipantId, participant)
                || ParticipantIdsMatch(contact.ContactUserId, participant))
                return contact.ContactUserId;
        }
        return null;
    }

    /// <summary>
    /// Row-level display name only. Does not gate acceptance, unpacking, or decrypt.
    /// </summary>
    internal static string ResolveContactBatchSenderName(
        string? participant,
        IEnumerable<ContactListItem>? contacts,
        IReadOnlyDictionary<string, string>? displayNames = null,
        string? persistedLabel = null)
    {
        // Order of preference: a matching contact's label, then a display name under the trimmed
        // id, then under its parsed hyphenated and plain forms, then the persisted label, then the
        // generic text.
        if (!string.IsNullOrWhiteSpace(participant))
        {
            if (contacts != null)
            {
                foreach (var contact in contacts)
                {
                    if (!(ParticipantIdsMatch(contact.ParticipantId, participant)
                          || ParticipantIdsMatch(contact.ContactUserId, participant)))
                        continue;
                    // A matching contact with a blank label is skipped and the search goes on to
                    // later contacts.
                    if (!string.IsNullOrWhiteSpace(contact.DisplayLabel))
                        return contact.DisplayLabel!;
                }
            }

            if (displayNames is { Count: > 0 })
            {
                var raw = participant.Trim();
                if (displayNames.TryGetValue(raw, out var exact)
                    && !string.IsNullOrWhiteSpace(exact))
                    return exact;
                if (TryParseParticipantId(raw, out var parsed))
                {
                    if (displayNames.TryGetValue(parsed.ToString("D"), out var hyphenated)
                        && !string.IsNullOrWhiteSpace(hyphenated))
                        return hyphenated;
                    if (displayNames.TryGetValue(parsed.ToString("N"), out var plain)
                        && !string.IsNullOrWhiteSpace(plain))
                        return plain;
                }
            }
        }

        var generic = Loc.T("Transfers_Offers_UnknownSender");
        // A persisted label equal to the localized generic text or to "A contact" counts as no
        // label, so the generic text is returned in the current language.
        if (!string.IsNullOrWhiteSpace(persistedLabel)
            && !string.Equals(persistedLabel, generic, StringComparison.Ordinal)
            && !string.Equals(persistedLabel, "A contact", StringComparison.Ordinal))
            return persistedLabel;
        return generic;
    }

    /// <summary>
    /// Matches the row Id ordinally and also requires the row to still be a pending contact batch
    /// offer.
    /// </summary>
    private TransferViewModel? PendingContactBatchRow(string id) =>
        _transferViewModels.FirstOrDefault(
            row => string.Equals(row.Id, id, StringComparison.Ordinal)
                   && IsPendingContactBatchOffer(row));

    /// <summary>
    /// Checks before the lease repeat after it, since waiting for the lease may outlast the context
    /// or the offer.
    /// </summary>
    private async Task ContactBatchDecisionAsync(TransferViewModel row, bool accept)
    {
        if (_contactBatchReceive == null
            || row.BatchRemoteId == null
            || _contactBatchIncomingContext is not { } context
            || !IsCurrentTransferContext(context)
            || !_contactBatchIncoming.Any(offer => offer.Summary.BatchId == row.BatchRemoteId))
        {
            return;
        }

        using var operation = CancellationTokenSource.CreateLinkedTokenSource(
            CaptureFolderE2eLifecycleToken());
        // The action gate is keyed by batch id; while another decision on the batch runs, the
        // callback shows an accept-queued or decline-queued toast. A null lease ends the call.
        using var lease = await _contactBatchAction.EnterAsync(
            row.BatchRemoteId,
            accept ? "accept" : "decline",
            queuedDecision =>
            {
                ShowToast(
                    Loc.T("Batch_Title"),
                    Loc.T(queuedDecision == "accept"
                        ? "Batch_AcceptQueued"
                        : "Batch_DeclineQueued"));
            },
            operation.Token);
        if (lease is null)
            return;
        // The lease's decision replaces the clicked one, so the decision that runs may differ from
        // the button pressed.
        accept = lease.Decision == "accept";
        // Stops if the context has changed, this batch was already decided, or the latest poll no
        // longer offers it.
        if (!IsCurrentTransferContext(context)
            || _contactBatchDecided.Contains(row.BatchRemoteId)
            || !_contactBatchIncoming.Any(offer => offer.Summary.BatchId == row.BatchRemoteId))
        {
            return;
        }
        try
        {
            if (accept)
            {
                // While the id is in the accepting set, ContactOfferRow turns off both buttons;
                // the finally block removes it.
                _contactBatchAccepting.Add(row.BatchRemoteId);
                PublishTransferProjection(context);
                var result = await _contactBatchReceive.AcceptAsync(
                    context,
                    row.BatchRemoteId,
                    operation.Token);
                // "batch_already_claimed" shows the accepted-elsewhere toast; any other error
                // shows the retry-pending toast.
                if (IsCurrentTransferContext(context) && result.Error is { } acceptError)
                    ShowToast(
                        Loc.T("Batch_Title"),
                        Loc.T(acceptError == "batch_already_claimed"
                            ? "ContactClipboard_AcceptedElsewhere"
                            : "Batch_RetryPending"));
                // Success and a claim by another device both mark the batch decided, so its
                // buttons stay off; other errors leave it open for another try.
                if (result.Error is null
                    || result.Error == "batch_already_claimed")
                    RecordContactBatchDecision(context, row.BatchRemoteId);
            }
            else if (await _contactBatchReceive.DeclineAsync(
                context,
                row.BatchRemoteId,
                operation.Token))
            {
                RecordContactBatchDecision(context, row.BatchRemoteId);
            }
            if (IsCurrentTransferContext(context))
            {
                try
                {
                    // An immediate poll brings the offer list up to date. A failure here is only
                    // logged if the decision was recorded; otherwise it reaches the outer handler
                    // and shows the retry toast.
                    await _contactBatchReceive.PollOnceAsync(operation.Token);
                }
                catch (Exception ex) when (ex is not OperationCanceledException
                    && _contactBatchDecided.Contains(row.BatchRemoteId))
                {
                    DiagLog.Step("BATCH-RECV", "refresh-after-decision-failed " + ex.GetType().Name);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // Cancellation is dropped silently in the handler above; any other failure shows the
            // retry toast while the context is current.
            if (IsCurrentTransferContext(context))
                ShowToast(Loc.T("Batch_Title"), Loc.T("Batch_RetryPending"));
        }
        finally
        {
            // Remove returns false for declines and for accepts that never reached the set, so
            // only an accept republishes here.
            if (_contactBatchAccepting.Remove(row.BatchRemoteId) && IsCurrentTransferContext(context))
                PublishTransferProjection(context);
        }
    }

    /// <summary>
    /// Ignored for a stale context. The id stays until a poll under the same context no longer
    /// lists the batch.
    /// </summary>
    internal void RecordContactBatchDecision(TransferOperationContext context, string batchId)
    {
        if (!IsCurrentTransferContext(context))
            return;
        _contactBatchDecided.Add(batchId);
        PublishTransferProjection(context);
    }

    /// <summary>
    /// An unset timestamp gives an empty string rather than a relative time.
    /// </summary>
    internal static string OwnBatchTimeAgo(DateTimeOffset created)
        => created == default ? string.Empty : LauncherHelpers.FormatTimeAgo(created);

    private TransferViewModel ContactBatchRow(
        TransferOperationContext context,
        ReceivedContactBatchRecord batch)
    {
        // An unparsable creation time becomes the default value.
        var created = DateTimeOffset.TryParse(batch.Manifest.CreatedAtUtc, out var parsed) ? parsed : default;
        var senderName = ResolveContactBatchSenderName(
            batch.Manifest.Selection.SenderAccount,
            _contactStore.Current.Contacts,
            _contactDisplayNames,
            batch.SenderLabel);
        // The review user id is set only when the stored offer context matches, the offer for this
        // batch has an error that needs review, and the sender resolves to a contact. Publication
        // counts as proven only if published with at least one verified item. The proof hash
        // covers owner, relay, device, manifest identity and publish token, joined by newlines,
        // plus every slot receipt. The note is taken from the first slot only when every slot has
        // logical data; a child's name falls back to its status, then "item-" plus its index.
        var row = new TransferViewModel
        {
            Id = BatchV2Presentation.HistoryId(context, "contact-v1", batch.Manifest.BatchId),
            BatchRemoteId = batch.Manifest.BatchId,
            BatchHistoryIdentity = "contact-account:" + batch.Manifest.BatchId,
            Direction = TransferDirection.Received,
            DeviceName = senderName,
            CreatedAtUtc = created,
            TimeAgo = LauncherHelpers.FormatTimeAgo(created),
            BatchFolderPath = batch.FinalFolder,
            BatchSecurityReviewUserId = _contactBatchIncomingContext is { } reviewContext
                && reviewContext.Matches(context)
                && ContactBatchHistoryProjection.OfferNeedsSecurityReview(
                    _contactBatchIncoming.FirstOrDefault(item => item.Summary.BatchId == batch.Manifest.BatchId)?.Error)
                    ? ResolveContactBatchUserId(batch.Manifest.Selection.SenderAccount, _contactStore.Current.Contacts)
                    : null,
            BatchFolderPublicationProven = batch.Published && batch.LocalVerifiedCount > 0,
            BatchFolderProof = new ReceivedBatchFolderProof(
                batch.FinalFolder,
                ".vellator-" + batch.PublishToken + ".proof",
                ReceivedBatchV2Store.Hash(string.Join(
                    "\n",
                    batch.OwnerAccountId,
                    batch.RelayBaseUrl,
                    batch.OwnerDeviceId,
                    batch.Manifest.ManifestIdentity,
                    batch.PublishToken)),
                batch.Slots.Where(slot => slot.Receipt is not null)
                    .Select(slot => slot.Receipt!).ToArray()),
            BatchStatus = ContactBatchHistoryProjection.Parent(batch),
            NoteText = batch.Slots.All(slot => slot.Logical is not null)
                ? batch.Slots[0].Logical!.Note
                : null,
            Children = batch.Slots.Select((slot, index) =>
                FolderHistoryRowMapper.ChildRow(
                    batch.Manifest.BatchId,
                    index,
                    slot.Logical?.Name ?? slot.Status ?? ("item-" + index),
                    null,
                    BatchItemPresentation.WireStatusToActivity(slot.Status, "contact-v1"),
                    failed: slot.Failed,
                    error: slot.Error,
                    sizeBytes: slot.Logical?.Size ?? 0)).ToArray()
        };
        // Text is applied through the localization callback; a missing batch status shows as
        // Queued.
        return row.WithLocalizedText(transfer =>
        {
            transfer.DirectionText = Loc.T("Transfers_Received");
            transfer.StatusText = TransferActivityStatusText.For(transfer.BatchStatus ?? TransferActivityStatus.Queued);
            foreach (var child in transfer.Children)
                FolderHistoryRowMapper.LocalizeChild(child);
        });
    }

    private TransferViewModel ContactOfferRow(TransferOperationContext context, ContactBatchIncoming incoming)
    {
        var manifest = incoming.Verified?.Manifest;
        // A terminal parent status makes the row no longer a pending receive.
        var terminal = ManualContactBatchStatus.IsTerminalParent(incoming.Summary.Status);
        var created = DateTimeOffset.TryParse(incoming.Summary.CreatedAtUtc, out var offered)
            ? offered
            : default;
        // The poll's sender participant wins over the manifest's sender account.
        var sender = incoming.SenderParticipant ?? manifest?.Selection.SenderAccount;
        var senderName = ResolveContactBatchSenderName(
            sender,
            _contactStore.Current.Contacts,
            _contactDisplayNames,
            incoming.SenderLabel);
        // Accept and decline share one rule: no retry pending, no error, a verified manifest with
        // status "offered" and no claim, and the batch neither decided nor being accepted. The
        // note appears only when every original item was verified. Children are placeholders, one
        // per original item, all Queued.
        var row = new TransferViewModel
        {
            Id = BatchV2Presentation.HistoryId(context, "contact-v1", incoming.Summary.BatchId),
            BatchRemoteId = incoming.Summary.BatchId,
            BatchHistoryIdentity = "contact-account:" + incoming.Summary.BatchId,
            Direction = TransferDirection.Received,
            DeviceName = senderName,
            CreatedAtUtc = created,
            IsPendingReceive = !terminal,
            BatchStatus = ContactBatchHistoryProjection.OfferParent(incoming.Summary, incoming.Error),
            BatchSecurityReviewUserId = ContactBatchHistoryProjection.OfferNeedsSecurityReview(incoming.Error)
                ? ResolveContactBatchUserId(sender, _contactStore.Current.Contacts)
                : null,
            NoteText = incoming.Verified?.Items.Count == incoming.Summary.OriginalItemCount
                ? incoming.Verified.Items[0].Logical.Note
                : null,
            CanAcceptContactBatch = !incoming.RetryPending && incoming.Error == null
                && manifest?.Status == "offered" && manifest.Claim == null
                && !_contactBatchDecided.Contains(incoming.Summary.BatchId)
                && !_contactBatchAccepting.Contains(incoming.Summary.BatchId),
            CanDeclineContactBatch = !incoming.RetryPending && incoming.Error == null
                && manifest?.Status == "offered" && manifest.Claim == null
                && !_contactBatchDecided.Contains(incoming.Summary.BatchId)
                && !_contactBatchAccepting.Contains(incoming.Summary.BatchId),
            Children = Enumerable.Range(0, incoming.Summary.OriginalItemCount)
                .Select(index =>
                    FolderHistoryRowMapper.ChildRow(
                        incoming.Summary.BatchId,
                        index,
                        "A protected file",
                        null,
                        TransferActivityStatus.Queued)).ToArray()
        };
        // Uses the same localization as received rows, so offer and history rows read alike.
        return row.WithLocalizedText(transfer =>
        {
            transfer.DirectionText = Loc.T("Transfers_Received");
            transfer.StatusText = TransferActivityStatusText.For(transfer.BatchStatus ?? TransferActivityStatus.Queued);
            foreach (var child in transfer.Children)
                FolderHistoryRowMapper.LocalizeChild(child);
        });
    }
}
