/*
 * Works out what each incoming contact clipboard offer should look like in the window, and drives
 * a single clipboard apply or acknowledgement action. BuildContactClipboardPresentationAsync reads
 * stored history and asks the coordinator about each offer's receipt. It projects a lifecycle per
 * offer, writes retained entries back, re-reads the store and returns lifecycles, history rows,
 * confirmed ids and availability flags. ContactClipboardApplyContext holds the lifecycle token,
 * account generation, action generation and transfer context it was created with. It checks them
 * against the window before touching shared window state, so work from a stale account or a
 * superseded action is ignored.
 */
using System.Security.Principal;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.ViewModels;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VellaTor.Core;
using VellaTor.Core.Crypto;
using VellaTor.Core.Localization;
using QRCoder;
using System.IO.Compression;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Returns a lifecycle keyed by the offer's string id, plus history rows keyed by Guid; the two
    /// are linked through OfferId.ToString("D").
    /// </summary>
    private async Task<(
        Dictionary<string, ContactClipboardLifecycleProjection> Lifecycles,
        ContactClipboardHistoryRecord[] History,
        HashSet<Guid> ConfirmedHistoryIds,
        bool PreserveStoredHistory,
        bool StoredHistoryAvailable,
        IReadOnlyDictionary<Guid, string> Comments)> BuildContactClipboardPresentationAsync(
            TransferOperationContext sourceContext,
            Guid localId,
            HashSet<Guid> inactiveSenders,
            long nowMs,
            Dictionary<string, ContactClipboardOfferDto> incomingOffers,
            ContactClipboardCoordinator coordinator,
            HashSet<string> unavailableJournals,
            HashSet<string> applyingOffers,
            IReadOnlyDictionary<Guid, string> displayLabels,
            CancellationToken cancellationToken)
    {
        var historyLoad = _contactClipboardHistory.Read(sourceContext, localId, nowMs);
        var existing = historyLoad.Items.ToDictionary(row => row.OfferId);
        var lifecycles = new Dictionary<string, ContactClipboardLifecycleProjection>(StringComparer.Ordinal);
        var fresh = new List<ContactClipboardHistoryRecord>();
        var captureUnavailable = false;
        foreach (var offer in incomingOffers.Values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var observation = await coordinator.ObserveIncomingReceiptAsync(
                offer,
                cancellationToken);
            var (receiptKnown, currentJournal, originalJournalPending, originalPending) = observation;
            // A journal listed as unavailable overrides whatever the coordinator observed, so the
            // offer is projected with an unknown receipt and no journal.
            if (unavailableJournals.Contains(offer.OfferId))
            {
                receiptKnown = false;
                currentJournal = null;
            }
            existing.TryGetValue(offer.ParsedOfferId, out var lifecycleRow);
            // For v2 envelopes, stored local content or a "received" text key means the earlier
            // note is available. The "not received" note is shown only when it is not.
            var priorNotWrittenCommentAvailable = offer.IsEnvelopeV2 &&
                (lifecycleRow?.HasLocalContent == true ||
                lifecycleRow?.TextKey == "ContactClipboard_HistoryReceived");
            var priorNotWrittenCommentVisible = offer.IsEnvelopeV2 &&
                !priorNotWrittenCommentAvailable &&
                lifecycleRow?.TextKey == "ContactClipboard_HistoryNotReceived";
            // The archived flag comes from the stored row having been archived once, or from the
            // acknowledgement store asking to archive.
            var projection = ContactClipboardLifecyclePolicy.Project(
                offer,
                currentJournal,
                receiptKnown,
                originalJournalPending,
                applyingOffers.Contains(offer.OfferId),
                lifecycleRow?.ArchivedOnce == true ||
                    _contactClipboardAcknowledgements.ShouldArchive(
                        ContactClipboardAcknowledgementKey(sourceContext, offer)),
                nowMs,
                priorNotWrittenCommentAvailable);
            // The same projection with archiving forced off gives the pre-review state. The
            // relationship step uses it together with the inactive-sender flag.
            var preReviewProjection = ContactClipboardLifecyclePolicy.Project(
                offer, currentJournal, receiptKnown, originalJournalPending,
                applyingOffers.Contains(offer.OfferId), false, nowMs,
                priorNotWrittenCommentAvailable);
            projection = ApplyClipboardRelationshipPresentation(
                projection, inactiveSenders.Contains(offer.ParsedSenderId),
                preReviewProjection, lifecycleRow);
            // Replaces any projection from the steps above with the fixed "not received" history
            // state.
            if (priorNotWrittenCommentVisible)
            {
                projection = new ContactClipboardLifecycleProjection(
                    ContactClipboardPresentationPhase.History,
                    "unconfirmed",
                    "ContactClipboard_HistoryNotReceived",
                    false,
                    false,
                    null);
            }
            // A stored row newer than the offer (for example stored revision 5, offer revision 3)
            // sets captureUnavailable, which makes PreserveStoredHistory false. Unless the journal
            // reports Removed, the offer is shown as saved metadata.
            if (lifecycleRow is not null && lifecycleRow.Revision > offer.Revision)
            {
                captureUnavailable = true;
                if (currentJournal?.State != ContactClipboardApplyState.Removed)
                    projection = new ContactClipboardLifecycleProjection(
                        ContactClipboardPresentationPhase.History,
                        "unconfirmed",
                        "ContactClipboard_HistorySavedMetadata",
                        false,
                        false,
                        null);
            }
            // Every offer gets a lifecycle, but only offers still inside the retention window
            // become history entries.
            lifecycles[offer.OfferId] = projection;
            if (!ContactClipboardLifecyclePolicy.Retained(offer.CreatedAtUnixMs, nowMs)) continue;
            var entry = new ContactClipboardHistoryRecord(
                ContactClipboardHistoryRecord.RelayForContext(sourceContext),
                sourceContext.OwnerAccountId, sourceContext.DeviceId, localId, offer.ParsedOfferId, offer.EnvelopeDigest,
                offer.Revision, offer.CreatedAtUnixMs, offer.Format, offer.BundleLength,
                SafeContactClipboardLabel(displayLabels.GetValueOrDefault(offer.ParsedSenderId) ?? string.Empty,
                                          lifecycleRow?.SenderLabel),
                projection.Status, projection.TextKey,
                projection.IsHistory || lifecycleRow?.ArchivedOnce == true,
                sourceContext.AccountGeneration)
                .WithAdoption(originalPending, lifecycleRow, currentJournal);
            // An older offer does not replace a newer stored row in memory, although its entry is
            // still sent to Upsert through fresh.
            if (lifecycleRow is null || offer.Revision >= lifecycleRow.Revision)
                existing[offer.ParsedOfferId] = entry;
            fresh.Add(entry);
        }
        // Writing is skipped entirely when the first read reported the store unavailable.
        var upsert = historyLoad.Available &&
            _contactClipboardHistory.Upsert(sourceContext, localId, fresh, nowMs,
                cancellationToken);
        if (upsert)
        {
            // Re-reads so the returned rows match what the store now holds. If that read fails,
            // the write counts as not done and the in-memory rows are kept.
            var refreshed = _contactClipboardHistory.Read(sourceContext, localId, nowMs);
            if (refreshed.Available) existing = refreshed.Items.ToDictionary(row => row.OfferId);
            else upsert = false;
        }
        // Any live lifecycle whose row was ever archived is moved to the History phase with
        // accepting disabled; its other fields are kept.
        foreach (var row in existing.Values.Where(row => row.ArchivedOnce))
        {
            if (lifecycles.TryGetValue(row.OfferId.ToString("D"), out var current) && !current.IsHistory)
                lifecycles[row.OfferId.ToString("D")] = current with
                {
                    Phase = ContactClipboardPresentationPhase.History,
                    CanAccept = false
                };
        }
        // Confirmed ids are stored rows that are no longer among the incoming offers and for which
        // the coordinator holds confirmed history proof.
        var confirmed = existing.Values.Where(row =>
            !incomingOffers.ContainsKey(row.OfferId.ToString("D")) &&
            coordinator.HasConfirmedHistoryProof(row)).Select(row => row.OfferId).ToHashSet();
        var comments = _contactClipboardHistory.ReadComments(
            sourceContext, localId, nowMs);
        // PreserveStoredHistory is true only when the upsert and the re-read both succeeded and no
        // newer stored revision was seen.
        return (lifecycles, existing.Values.ToArray(), confirmed,
            upsert && !captureUnavailable, historyLoad.Available, comments);
    }

    /// <summary>
    /// Snapshot of the window state taken when a clipboard action starts, used to tell whether that
    /// action is still current.
    /// </summary>
    private sealed class ContactClipboardApplyContext
    {
        public required MainWindow Owner { get; init; }
        public required CancellationTokenSource Lifecycle { get; init; }
        public required long AccountGeneration { get; init; }
        public required string OfferId { get; init; }
        public required long ActionGeneration { get; init; }
        public required TransferOperationContext ActionContext { get; init; }
        public required ContactClipboardOfferDto Offer { get; init; }

        public async Task<ContactClipboardCoordinator?> CreateCoordinatorAsync(CancellationToken token)
        {
            // A stale lifecycle or transfer context surfaces as cancellation, not as a null
            // coordinator.
            if (!Owner.IsCurrentContactClipboardLifecycle(Lifecycle, AccountGeneration) ||
                !Owner.IsCurrentTransferContext(ActionContext))
                throw new OperationCanceledException(token);
            return await Owner.CreateContactClipboardCoordinatorAsync(
                token, ContactSecurityReviewOrigin.Clipboard);
        }

        public async Task<ContactClipboardApplyOutcome> ApplyAcknowledgedAsync(CancellationToken token)
        {
            // Creates the coordinator on the UI thread. A null result turns into
            // InvalidOperationException before the acknowledgement is retried.
            var coordinatorTask = Dispatcher.UIThread.InvokeAsync(() => CreateCoordinatorAsync(token));
            var coordinator = await coordinatorTask ??
                throw new InvalidOperationException("Clipboard acknowledgement context is unavailable.");
            return await coordinator.RetryAcknowledgementAsync(Offer, token);
        }

        /// <summary>
        /// Unlike the other checks, this one also requires the per-offer action generation to be
        /// current, so a newer action on the same offer makes it false.
        /// </summary>
        public bool CurrentOrDisposingWindow()
        {
            return Owner.IsCurrentContactClipboardLifecycle(Lifecycle, AccountGeneration) &&
                Owner._contactClipboardActionGeneration.IsCurrent(OfferId, ActionGeneration) &&
                Owner.IsCurrentTransferContext(ActionContext);
        }

        public bool ActiveWindow() => Owner.IsActive;

        /// <summary>
        /// Adding the offer to the applying set makes later projections treat it as being applied.
        /// The status predicate lets the status update test for staleness itself.
        /// </summary>
        public void BeginConfirmation()
        {
            if (!CurrentOrDisposingWindow()) return;
            Owner._contactClipboardApplyingOffers.Add(OfferId);
            Owner._contactClipboardAwaitingActivation.Add(OfferId);
            Owner.SetContactClipboardOfferStatus(
                OfferId, Loc.T("ContactClipboard_ClickToFinishCopying"),
                false, CurrentOrDisposingWindow);
        }

        /// <summary>
        /// Skips the action-generation check, so a superseded action still clears the applying
        /// mark; the awaiting-activation entry is left as it is.
        /// </summary>
        public void EndConfirmation()
        {
            if (Owner.IsCurrentContactClipboardLifecycle(Lifecycle, AccountGeneration) &&
                Owner.IsCurrentTransferContext(ActionContext))
                Owner._contactClipboardApplyingOffers.Remove(OfferId);
        }

        public bool IsActivationTargetActive()
        {
            return Owner.IsActive;
        }

        /// <summary>
        /// Polls every 200 ms until the window is active, the deadline passes or the context goes
        /// stale; for example, a deadline 10 s away allows about 50 polls. A cancelled delay
        /// throws, but the finally block still ends the confirmation.
        /// </summary>
        public async Task<bool> WaitUntilActiveAsync(ulong deadlineUnixMs, CancellationToken token)
        {
            var activated = false;
            await Dispatcher.UIThread.InvokeAsync(() => BeginConfirmation());
            try
            {
                while (CurrentOrDisposingWindow())
                {
                    if (await Dispatcher.UIThread.InvokeAsync(IsActivationTargetActive))
                    {
                        activated = true;
                        break;
                    }
                    if ((ulong)Owner.ContactClipboardNowUnixMs() >= deadlineUnixMs)
                        break;
                    await Task.Delay(200, token);
                }
            }
            finally
            {
                await Dispatcher.UIThread.InvokeAsync(EndConfirmation);
            }
            return activated;
        }

        /// <summary>
        /// Rebuilds the row only for an offer that is still present and not in the History phase,
        /// then reloads all offer rows.
        /// </summary>
        public void RenderRestoredIdle()
        {
            if (!Owner.IsCurrentContactClipboardLifecycle(Lifecycle, AccountGeneration) ||
                !Owner.IsCurrentTransferContext(ActionContext)) return;
            if (Owner._contactClipboardOffers.TryGetValue(OfferId, out var refreshed) &&
                Owner._contactClipboardLifecycles.GetValueOrDefault(OfferId)?.IsHistory != true)
                Owner._contactClipboardOfferRows[OfferId] = Owner.ToContactOfferViewModel(refreshed);
            Owner.LoadAllContactOffers();
        }
    }
}
