/*
 * Folds a snapshot of incoming contact clipboard offers into display rows, each pairing an offer
 * with a display projection, an archive-independent projection and a history record. History is
 * read once per recipient up front. Each offer's lifecycle is then either recomputed through the
 * receipt coordinator or, without one, taken from the snapshot and aged past its relay deadline.
 * Changed history rows are written back only if no newer clipboard action has started since the
 * caller captured its sequence. The returned flag is false when any history read was unavailable
 * or any write failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using VellaTor.Core.Crypto;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    private async Task<(List<(ContactClipboardOfferDto Offer, ContactClipboardLifecycleProjection Projection,
        ContactClipboardLifecycleProjection IndependentProjection,
        ContactClipboardHistoryRecord Archive)> Items, bool Complete)> FoldContactClipboardOffersCoreAsync(
        TransferOperationContext context, long now,
        (ContactClipboardOfferDto Offer, ContactClipboardLifecycleProjection Projection,
            bool Suppressed, bool ArchivePending, bool PromiseView, ContactClipboardHistoryRecord Existing,
            string ReceiverNote)[] snapshot,
        long actionSequence, ContactClipboardReceiptCoordinator? coordinator,
        CancellationToken cancellationToken)
    {
        var items = new List<(ContactClipboardOfferDto Offer, ContactClipboardLifecycleProjection Projection,
            ContactClipboardLifecycleProjection IndependentProjection,
            ContactClipboardHistoryRecord Archive)>();
        // Distinct keeps ToDictionary from throwing when several offers share a recipient, so each
        // recipient's history is read once.
        var historyByParticipant = snapshot
            .Select(item => item.Offer.ParsedRecipientId)
            .Distinct()
            .ToDictionary(participant => participant,
                participant => _contactClipboardHistory.Read(context, participant, now));
        var archiveDirty = new Dictionary<Guid, List<ContactClipboardHistoryRecord>>();
        // Completeness starts false if any recipient's history could not be read; a failed upsert
        // later can also clear it.
        var complete = historyByParticipant.Values.All(cache => cache.Available);
        foreach (var entry in snapshot)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (offer, _, _, _, _, _, receiverNote) = entry;
            var history = historyByParticipant[offer.ParsedRecipientId];
            // A stored history row wins; the snapshot's own Existing is used only when history is
            // unavailable and its offer id matches.
            var existing = history.Items.FirstOrDefault(row => row.OfferId == offer.ParsedOfferId) ??
                (!history.Available &&
                    entry.Existing?.OfferId == offer.ParsedOfferId ? entry.Existing : null);
            var adopted = false;
            ContactClipboardApplyJournalEntry? adoptedJournal = null;
            ContactClipboardLifecycleProjection? displayProjection;
            ContactClipboardLifecycleProjection? independentProjection;
            if (coordinator is not null)
            {
                var (staged, journal, keyChanged, adoptedReceipt) =
                    await coordinator.ObserveIncomingReceiptAsync(offer, cancellationToken);
                adopted = adoptedReceipt;
                adoptedJournal = staged ? journal : null;
                // The display projection treats the offer as archived if an archive is pending or
                // the row was archived before.
                displayProjection = ContactClipboardLifecyclePolicy.Project(
                    offer, journal, staged, keyChanged, entry.Suppressed,
                    entry.ArchivePending || (existing?.ArchivedOnce ?? false), now, false);
                // The independent projection passes false for the archive state, so it shows the
                // lifecycle as if never archived.
                independentProjection = ContactClipboardLifecyclePolicy.Project(
                    offer, journal, staged, keyChanged, entry.Suppressed, false, now, false);
            }
            else
            {
                displayProjection = entry.Projection;
                // AckPending expires at the deadline itself, other phases only strictly after it:
                // with deadline 1000 and now 1000, an AckPending projection becomes ApplyUnknown
                // while others stay unchanged.
                if (!entry.Suppressed &&
                    displayProjection?.DeadlineUnixMs is { } relayDeadline &&
                    (displayProjection.Phase == ContactClipboardPresentationPhase.AckPending
                        ? now >= relayDeadline
                        : now > relayDeadline))
                {
                    displayProjection = new ContactClipboardLifecycleProjection(
                        ContactClipboardPresentationPhase.ApplyUnknown,
                        displayProjection.AckOnly ? "unconfirmed" : "apply_unknown",
                        displayProjection.AckOnly
                            ? "ContactClipboard_HistoryAppliedUnconfirmed"
                            : "ContactClipboard_HistoryUnknown",
                        false, false, null);
                }
                independentProjection = displayProjection;
            }
            // Suppressed offers and offers with no projection yield no item and no history row.
            if (displayProjection is not null &&
                !entry.Suppressed)
            {
                displayProjection = ApplyClipboardRelationshipPresentation(
                    displayProjection,
                    entry.PromiseView,
                    independentProjection,
                    existing);
                var row = new ContactClipboardHistoryRecord(
                    ContactClipboardHistoryRecord.RelayForContext(context), context.OwnerAccountId,
                    context.DeviceId, offer.ParsedRecipientId, offer.ParsedOfferId, offer.EnvelopeDigest,
                    offer.Revision, offer.CreatedAtUnixMs, offer.Format, offer.BundleLength,
                    SafeContactClipboardLabel(receiverNote, existing?.SenderLabel), displayProjection.Status,
                    displayProjection.TextKey, displayProjection.IsHistory || entry.ArchivePending || (existing?.ArchivedOnce ?? false),
                    context.AccountGeneration)
                    {
                        HasLocalContent = (existing?.HasLocalContent ?? false) &&
                            existing.Digest == offer.EnvelopeDigest && existing.CreatedAtUnixMs == offer.CreatedAtUnixMs &&
                            existing.Format == offer.Format && existing.Size == offer.BundleLength
                    }.WithAdoption(adopted, existing, adoptedJournal);
                // Rows are queued for writing only when that recipient's history was readable, and
                // only if they differ from the stored row.
                if (displayProjection.IsHistory && history.Available)
                {
                    if (!archiveDirty.TryGetValue(offer.ParsedRecipientId, out var rows))
                        archiveDirty[offer.ParsedRecipientId] = rows =
                            new List<ContactClipboardHistoryRecord>();
                    if (existing != row)
                        rows.Add(row);
                }
                items.Add((offer, displayProjection, independentProjection, row));
            }
        }
        // If the action sequence has moved on, a newer action ran and all writes are skipped,
        // without lowering the completeness flag.
        if (Interlocked.Read(ref _contactClipboardActionSequence) == actionSequence)
        {
            foreach (var (recipient, rows) in archiveDirty)
            {
                // Recipients with no changed rows are not written; a rejected upsert marks the
                // result incomplete.
                if (rows.Count > 0 && !_contactClipboardHistory.Upsert(context,
                    recipient, rows, now, cancellationToken)) complete = false;
            }
        }
        return (items, complete);
    }
}
