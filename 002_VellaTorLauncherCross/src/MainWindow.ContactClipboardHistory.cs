/*
 * Keeps track of the clipboard offers received from contacts and of their saved history in the
 * main window. It decides how each offer's lifecycle is shown, moves offers between waiting rows
 * and history rows, saves history records, and copies saved content back to the system clipboard.
 * History reads, upserts and content reads run through Task.Run, and the window's offer
 * dictionaries are changed only after that work returns. Each path checks an isCurrent delegate or
 * a captured context again before it touches shared state. History rows are keyed by
 * ContactClipboardRowId.ForOffer, so saving, archiving and refreshing the same offer replace one
 * row instead of adding duplicates.
 */
#nullable enable

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Net.WebSockets;
using System.Net.Sockets;
using System.Text.Json.Serialization;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.State;
#pragma warning disable CS1591

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    // ── Lifecycle presentation filtering ─────────────────────────────

    /// <summary>
    /// Applies account membership and terminal-decline presentation. Actions and
    /// retention deliberately continue to use the unfiltered lifecycle.
    /// </summary>
    internal static ContactClipboardLifecycleProjection ApplyClipboardRelationshipPresentation(
        ContactClipboardLifecycleProjection phase,
        bool inactive,
        ContactClipboardLifecycleProjection? unarchivedPhase = null,
        ContactClipboardHistoryRecord? saved = null)
    {
        // For an active contact the lifecycle normally passes through unchanged. The exception is
        // a saved record that is already a "declined / inactive contact" row: it is shown again in
        // two cases, when the current phase is Ready, or when the phase is the generic
        // HistoryUnknown history while the unarchived phase is still Ready. Without this, a
        // decline that was stored earlier would reappear as a live offer.
        if (!inactive)
            return phase.IsHistory
                && phase.TextKey == "ContactClipboard_HistoryUnknown"
                && unarchivedPhase?.Phase is ContactClipboardPresentationPhase.Ready
                ? SavedInactiveContactDecline(saved) ?? phase
                : KeepSavedInactiveContactDecline(phase, saved) ?? phase;

        // For an inactive contact the decline is based on the phase itself when that phase is
        // Ready or Recovery. Otherwise it falls back to the unarchived phase, but only when the
        // visible phase is HistoryUnknown history. The `is Ready or Recovery` pattern binds to
        // unarchivedPhase?.Phase as a whole.
        var declineStatePhase = phase;
        if (declineStatePhase.Phase is not ContactClipboardPresentationPhase.Ready
            and not ContactClipboardPresentationPhase.Recovery)
        {
            declineStatePhase = phase.IsHistory
                && phase.TextKey == "ContactClipboard_HistoryUnknown"
                && unarchivedPhase?.Phase is ContactClipboardPresentationPhase.Ready
                    or ContactClipboardPresentationPhase.Recovery
                ? unarchivedPhase
                : null;
        }
        var declineState = declineStatePhase;

        // No usable decline state means any other phase (Accepting, History with a known key, and
        // so on) is returned unchanged, even for an inactive sender.
        if (declineState is null)
            return phase;
        // A Ready source becomes "declined" and a Recovery source becomes "unconfirmed". Both use
        // the inactive-contact text and cannot be accepted, so the row moves into history.
        return new ContactClipboardLifecycleProjection(
            ContactClipboardPresentationPhase.History,
            declineState.Phase == ContactClipboardPresentationPhase.Ready ? "declined" : "unconfirmed",
            "ContactClipboard_HistoryInactiveContact",
            CanAccept: false,
            AckOnly: false);
    }

    /// <summary>
    /// Returns a fresh inactive-contact decline projection only when the stored record carries both
    /// status "declined" and the HistoryInactiveContact key. For a null record or any other
    /// combination it returns null, which callers treat as "no override".
    /// </summary>
    private static ContactClipboardLifecycleProjection? SavedInactiveContactDecline(
        ContactClipboardHistoryRecord? saved)
    {
        if (saved is null
            || saved.Status != "declined"
            || saved.TextKey != "ContactClipboard_HistoryInactiveContact")
        {
            return null;
        }
        return new ContactClipboardLifecycleProjection(
            ContactClipboardPresentationPhase.History,
            "declined",
            "ContactClipboard_HistoryInactiveContact",
            CanAccept: false,
            AckOnly: false);
    }

    /// <summary>
    /// The saved decline is honoured only while the live phase is Ready. Any other phase (for
    /// example Accepting or Recovery) takes precedence over the stored record.
    /// </summary>
    private static ContactClipboardLifecycleProjection? KeepSavedInactiveContactDecline(
        ContactClipboardLifecycleProjection phase,
        ContactClipboardHistoryRecord? saved) =>
        phase.Phase == ContactClipboardPresentationPhase.Ready
            ? SavedInactiveContactDecline(saved)
            : null;

    /// <summary>
    /// Picks the history record for an offer. A record read back from storage that is an
    /// inactive-contact decline wins first. Next comes the record behind an in-memory
    /// AcceptedContact history row. Last comes whatever stored record matches, which may be null.
    /// Offer ids are compared with the GUID in "D" form, e.g.
    /// "3f2504e0-4f89-11d3-9a0c-0305e82c3301".
    /// </summary>
    private ContactClipboardHistoryRecord? SavedContactClipboardHistoryRecord(
        string offerId, IEnumerable<ContactClipboardHistoryRecord> records)
    {
        var reloaded = records.FirstOrDefault(row => row.OfferId.ToString("D") == offerId);
        if (reloaded is not null && SavedInactiveContactDecline(reloaded) is not null)
            return reloaded;
        return _contactClipboardIncomingHistoryRows
            .GetValueOrDefault(ContactClipboardRowId.ForOffer(offerId))?.HistorySource
            is ClipboardHistorySource.AcceptedContact { Record: { } acceptedRecord }
            ? acceptedRecord
            : records.FirstOrDefault(row => row.OfferId.ToString("D") == offerId);
    }

    /// <summary>
    /// Uses the newly observed copy of an offer only when every identity, key, timestamp, format
    /// and size field equals the original, its revision is not older, and the validator accepts it
    /// for the same relay and recipient. For example, original revision 3 with observed revision 4
    /// and the same digest gives the observed copy, while a different digest or revision 2 keeps
    /// the original.
    /// </summary>
    private static ContactClipboardOfferDto ResolveContactClipboardActionOffer(
        ContactClipboardOfferDto original,
        ContactClipboardOfferDto? observed,
        TransferOperationContext context) =>
        observed is not null
            && observed.OfferId == original.OfferId
            && observed.Revision >= original.Revision
            && observed.EnvelopeDigest == original.EnvelopeDigest
            && observed.RelayDomain == original.RelayDomain
            && observed.SenderParticipantId == original.SenderParticipantId
            && observed.RecipientParticipantId == original.RecipientParticipantId
            && observed.SenderKeySetHash == original.SenderKeySetHash
            && observed.RecipientKeySetHash == original.RecipientKeySetHash
            && observed.CreatedAtUnixMs == original.CreatedAtUnixMs
            && observed.ExpiresAtUnixMs == original.ExpiresAtUnixMs
            && observed.Format == original.Format
            && observed.BundleLength == original.BundleLength
            && observed.CiphertextLength == original.CiphertextLength
            && ContactClipboardOfferValidator.IsValidOffer(
                observed, context.RelayBaseUrl, original.ParsedRecipientId, true)
                ? observed
                : original;

    // ── Incoming clipboard history persistence ───────────────────────

    private async Task RefreshKnownContactClipboardLifecycleAsync(
        TransferOperationContext context, ContactClipboardCoordinator coordinator,
        Func<bool> isCurrent, CancellationToken cancellationToken)
        {
            // Leaves early when the operation is stale or the incoming-offer owner no longer
            // matches this context, so no work is done for a different account or device.
            if (!isCurrent() || _contactClipboardIncomingOwner is not { } owner
                || !owner.Matches(context))
                return;
            // now, the status sequence and the action sequence are captured once. The whole pass
            // is judged against them, and a change in either sequence before the commit discards
            // the results.
            var now = ContactClipboardNowUnixMs();
            var statusSequence = _contactClipboardStatusSequence;
            var actionSequence = Interlocked.Read(ref _contactClipboardActionSequence);
            // The snapshot is built on the calling thread because it reads the window's
            // dictionaries. An offer with no recorded lifecycle is treated as a new, acceptable
            // Ready offer waiting for action. The history store is read once for each offer to
            // find its saved record.
            var snapshot = _contactClipboardOffers!.Values
                .Select(offer =>
                {
                    var phase = _contactClipboardLifecycles!.GetValueOrDefault(offer.OfferId)
                        ?? new ContactClipboardLifecycleProjection(
                            ContactClipboardPresentationPhase.Ready, "new", "ContactClipboard_LabelWaitingOffer",
                            CanAccept: true, AckOnly: false);
                    return (
                        Offer: offer, Phase: phase,
                        Archive: _contactClipboardArchivedLifetime!.Contains(offer.OfferId),
                        Terminal: _contactClipboardHistory!.IsTerminalTombstone(context, offer.OfferId),
                        Expired: !ContactClipboardLifecyclePolicy.Retained(offer.CreatedAtUnixMs, now),
                        Saved: SavedContactClipboardHistoryRecord(offer.OfferId,
                            _contactClipboardHistory.Read(context, offer.ParticipantId, now).Items),
                        DisplayName: LookupContactClipboardDisplayName(offer.ParsedSenderId,
                            _contactClipboardOfferLabels!.GetValueOrDefault(offer.OfferId).Name ?? string.Empty));
                }).ToArray();
            // The classification runs off the calling thread. It returns a Cancelled flag rather
            // than throwing when the identity check fails, while a cancelled token throws out of
            // Task.Run to the caller.
            var prepared = await Task.Run(() =>
            {
                var history = new List<(
                    ContactClipboardOfferDto Offer,
                    ContactClipboardLifecycleProjection Visible,
                    ContactClipboardLifecycleProjection Unarchived,
                    ContactClipboardHistoryRecord? Saved)>();
                foreach (var item in snapshot)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The identity is checked under _localIdentityLock for every item. If the
                    // verified user no longer owns the context, or the context participant is no
                    // longer among the active history participants, the pass stops and nothing is
                    // committed.
                    lock (_localIdentityLock)
                    {
                        if (!string.Equals(_verifiedUserId, context.OwnerAccountId, StringComparison.OrdinalIgnoreCase)
                            || _identity?.FolderpairUserId is null
                            || ActiveHistoryParticipants(_identity.FolderpairUserId)
                                .All(row => row.Identity != context.ParticipantId))
                            return (History: history, Cancelled: true);
                    }
                    // A sender id that is not a GUID counts as inactive, the same as an untrusted
                    // contact.
                    var inactive = !Guid.TryParse(item.Offer.SenderParticipantId, out var inactiveSenderId)
                        || !IsTrustedContact(inactiveSenderId);
                    ContactClipboardLifecycleProjection unarchived;
                    // An expired offer is projected with the coordinator's drop lifecycle only
                    // while both sequences and isCurrent are unchanged. Terminal tombstones are
                    // skipped entirely. Otherwise the current phase is kept as the unarchived
                    // lifecycle, which may include an expired offer if a sequence moved.
                    if (item.Expired && statusSequence == _contactClipboardStatusSequence
                        && actionSequence == Interlocked.Read(ref _contactClipboardActionSequence)
                        && isCurrent())
                        unarchived = coordinator.ProjectDropLifecycle(item.Offer,
                            item.Phase.CanAccept, item.Phase.AckOnly,
                            archiveLifetime: false, terminalTombstone: false,
                            statusSequence, isCurrent);
                    else if (item.Terminal)
                        continue;
                    else unarchived = item.Phase;
                    // Archived, terminal or expired offers get no relationship presentation. For
                    // them, and for any null result, the fallback below builds a non-acceptable
                    // History projection that copies the unarchived status and text.
                    var visible = item.Archive || item.Terminal || item.Expired
                        ? null : ApplyClipboardRelationshipPresentation(
                            unarchived, inactive, item.Phase, item.Saved);
                    visible ??= new ContactClipboardLifecycleProjection(
                        ContactClipboardPresentationPhase.History,
                        unarchived.Status, unarchived.TextKey, CanAccept: false, AckOnly: false);
                    history.Add((item.Offer, visible, unarchived, item.Saved));
                }
                return (History: history, Cancelled: false);
            }, cancellationToken);
            if (!isCurrent())
                return;
            // The optional commit barrier is awaited before the dispatcher hop, so anything hooked
            // there runs after preparation but before the results are applied.
            if (ContactClipboardLocalCommitBarrier is { } barrier)
                await barrier(cancellationToken);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Every guard is checked again on the UI thread. A changed owner, sequence or
                // isCurrent result means another update raced this one, and applying the older
                // snapshot would overwrite newer state.
                if (prepared.Cancelled
                    || !isCurrent()
                    || _contactClipboardIncomingOwner is not { } currentOwner
                    || !currentOwner.Matches(context)
                    || statusSequence != _contactClipboardStatusSequence
                    || actionSequence != Interlocked.Read(ref _contactClipboardActionSequence))
                    return;
                // The coordinator learns which offers were committed before any rows change.
                coordinator.LifecyclesCommitted(prepared.History.Select(item => item.Offer), isCurrent);
                foreach (var item in prepared.History)
                {
                    // Items outside retention at the captured time are skipped, so their lifecycle
                    // entry is not written.
                    if (!ContactClipboardLifecyclePolicy.Retained(item.Offer.CreatedAtUnixMs, now))
                        continue;
                    // The unarchived lifecycle is stored even for archived or terminal offers,
                    // which only lose their waiting row. Actions and retention go by this entry,
                    // not by the visible projection.
                    _contactClipboardLifecycles![item.Offer.OfferId] = item.Unarchived;
                    if (_contactClipboardArchivedLifetime!.Contains(item.Offer.OfferId))
                    {
                        _contactClipboardOfferRows!.Remove(item.Offer.OfferId);
                        continue;
                    }
                    if (_contactClipboardHistory!.IsTerminalTombstone(context, item.Offer.OfferId))
                    {
                        _contactClipboardOfferRows!.Remove(item.Offer.OfferId);
                        continue;
                    }
                    // Only acceptable offers in Ready-like phases stay as waiting rows. A new row
                    // is added only when a sender label is known. An existing row gets the visible
                    // projection with the coordinator's effective status, and CanAccept stays true
                    // only when both the projection and the coordinator allow it.
                    if (item.Visible.CanAccept && item.Visible.Phase is not
                        (ContactClipboardPresentationPhase.Accepting
                        or ContactClipboardPresentationPhase.History
                        or ContactClipboardPresentationPhase.Recovery
                        or ContactClipboardPresentationPhase.LifecycleUnavailable))
                    {
                        if (!_contactClipboardOfferRows!.ContainsKey(item.Offer.OfferId)
                            && _contactClipboardOfferLabels!.TryGetValue(item.Offer.OfferId, out var label))
                            AddReceivedContactClipboardOffer(context, coordinator,
                                item.Offer, item.Visible, label.Name, isCurrent);
                        else if (_contactClipboardOfferRows!.TryGetValue(item.Offer.OfferId, out var existingRow))
                            existingRow.ApplyLifecycle(item.Visible with
                            {
                                Status = coordinator.EffectiveLifecycleStatus(item.Offer),
                                CanAccept = item.Visible.CanAccept && coordinator.CanAccept(item.Offer)
                            }, _remoteFileHistoryUnavailable);
                    }
                    else
                    {
                        // Every other offer loses its waiting row and gets a history row built
                        // from its saved record. When there is none, a record is created from the
                        // visible projection, but it is only displayed here and not written to
                        // storage.
                        _contactClipboardOfferRows!.Remove(item.Offer.OfferId);
                        _contactClipboardIncomingHistoryRows![ContactClipboardRowId.ForOffer(item.Offer.OfferId)] =
                            BuildContactClipboardHistoryRow(
                                item.Saved ?? CreateContactClipboardHistoryRecord(context, item.Offer, item.Visible),
                                item.Offer, item.Visible, new Dictionary<Guid, string>());
                    }
                }
                // Actions, the offer list and the transfer projection are refreshed once, after
                // all rows are updated.
                coordinator.RefreshOfferActions();
                LoadAllContactOffers();
                PublishTransferProjection(context);
            });
        }

    /// <summary>Confirmed and rejected rows intentionally share one durable schema.</summary>
    private Task SaveConfirmedContactClipboardHistoryAsync(
        TransferOperationContext context, ContactClipboardOfferDto offer,
        Func<bool> isCurrent, CancellationToken cancellationToken) =>
        SaveContactClipboardHistoryAsync(context, offer,
            new ContactClipboardLifecycleProjection(ContactClipboardPresentationPhase.History,
                "copied", "ContactClipboard_HistoryConfirmed",
                CanAccept: false, AckOnly: false), isCurrent, cancellationToken);

    /// <summary>
    /// Saving writes the record first and updates local state afterwards. If the operation goes
    /// stale during the write, the stored record stays but the window is left untouched.
    /// </summary>
    private async Task SaveContactClipboardHistoryAsync(
        TransferOperationContext context, ContactClipboardOfferDto offer,
        ContactClipboardLifecycleProjection phase,
        Func<bool> isCurrent, CancellationToken cancellationToken)
    {
        if (!isCurrent())
            return;

        // The record may be replaced by the one read back from storage, so the row shows what the
        // store holds for this offer.
        var record = CreateContactClipboardHistoryRecord(context, offer, phase);
        var persisted = await Task.Run(() =>
            PersistContactClipboardHistory(context, record, cancellationToken), cancellationToken);
        record = persisted.Record;
        if (!isCurrent())
            return;
        // The offer is marked archived and its lifecycle is set even when persisting failed. The
        // failure is only reflected by setting the incoming state to Failed below.
        _contactClipboardArchivedLifetime!.Add(offer.OfferId);
        _contactClipboardLifecycles![offer.OfferId] = phase;
        _contactClipboardOfferRows!.Remove(offer.OfferId);
        // A history row is built only while the offer is inside the retention window, so an offer
        // saved after expiry leaves no visible row.
        if (ContactClipboardLifecyclePolicy.Retained(offer.CreatedAtUnixMs, ContactClipboardNowUnixMs()))
            _contactClipboardIncomingHistoryRows![ContactClipboardRowId.ForOffer(offer.OfferId)] =
                BuildContactClipboardHistoryRow(record, offer, phase,
                    new Dictionary<Guid, string>());
        if (!persisted.Succeeded)
            _contactClipboardIncomingState = VellaTor.Launcher.Cross.State.TransferSourceRefreshState.Failed;
        LoadAllContactOffers();
        PublishTransferProjection(context);
    }

    /// <summary>
    /// The record's participant is the offer's recipient. The sender label comes from the contact
    /// display name, or from the waiting card's resolved sender name when the lookup returns null,
    /// and is then capped at 256 characters.
    /// </summary>
    private ContactClipboardHistoryRecord CreateContactClipboardHistoryRecord(
        TransferOperationContext context, ContactClipboardOfferDto offer,
        ContactClipboardLifecycleProjection phase)
    {
        return new ContactClipboardHistoryRecord(
            ContactClipboardHistoryRecord.RelayForContext(context),
            context.OwnerAccountId, context.DeviceId,
            offer.ParsedRecipientId, offer.ParsedOfferId, offer.EnvelopeDigest,
            offer.Revision, offer.CreatedAtUnixMs,
            offer.Format, offer.BundleLength,
            SafeContactClipboardLabel(LookupContactClipboardDisplayName(
                    offer.ParsedSenderId,
                    _contactClipboardOfferLabels!.GetValueOrDefault(offer.OfferId).Name ?? string.Empty)
                ?? SenderNameFromWaitingCard(offer.OfferId)),
            phase.Status, phase.TextKey,
            ArchivedOnce: true, Generation: context.AccountGeneration);

        // Gives an empty string when no waiting row exists for the offer.
        string SenderNameFromWaitingCard(string offerId) =>
            _contactClipboardOfferRows!.GetValueOrDefault(offerId)?.ResolvedSenderName ?? string.Empty;
    }

    /// <summary>
    /// Upserts a single record, then reads the participant's history back at the same timestamp and
    /// returns the stored row with the same offer id. If it is not found, the input record is
    /// returned, together with the upsert's success flag.
    /// </summary>
    private (bool Succeeded, ContactClipboardHistoryRecord Record) PersistContactClipboardHistory(
        TransferOperationContext context, ContactClipboardHistoryRecord record,
        CancellationToken cancellationToken)
    {
        var now = ContactClipboardNowUnixMs();
        var saved = _contactClipboardHistory!.Upsert(context, record.Participant, [record], now, cancellationToken);
        var reloaded = _contactClipboardHistory.Read(context, record.Participant, now)
            .Items.FirstOrDefault(row => row.OfferId == record.OfferId);
        return (saved, reloaded ?? record);
    }

    /// <summary>
    /// The matching keys are copied with ToArray before removal, because removing entries while
    /// enumerating the dictionary would throw. The checked cast throws OverflowException for a
    /// creation time before the Unix epoch.
    /// </summary>
    private void PruneContactClipboardHistory(long nowUnixMs)
    {
        foreach (var id in _contactClipboardIncomingHistoryRows!
            .Where(pair => !ContactClipboardLifecyclePolicy.Retained(
                checked((ulong)pair.Value.CreatedAtUtc.ToUnixTimeMilliseconds()), nowUnixMs))
            .Select(pair => pair.Key).ToArray())
        {
            _contactClipboardIncomingHistoryRows.Remove(id);
        }
    }

    /// <summary>
    /// Builds a received clipboard row from a history record. The optional live offer gives a
    /// fresher sender name and email, and the optional phase controls status, detail text and
    /// whether acknowledgement can be retried.
    /// </summary>
    private TransferViewModel BuildContactClipboardHistoryRow(
        ContactClipboardHistoryRecord record, ContactClipboardOfferDto? offer,
        ContactClipboardLifecycleProjection? phase, IReadOnlyDictionary<Guid, string> labels)
    {
        // Without a live offer the persisted label is refreshed through the contact lookup by user
        // id prefix. With one, the display name is looked up using the supplied labels, then the
        // offer's label.
        var senderLabel = offer is null
            ? TransferCounterpartName.RefreshPersistedLabel(
                record.SenderLabel, LookupContactNameByUserIdPrefix)
            : LookupContactClipboardDisplayName(
                offer.ParsedSenderId,
                labels.GetValueOrDefault(offer.ParsedSenderId)
                    ?? _contactClipboardOfferLabels!.GetValueOrDefault(offer.OfferId).Name ?? string.Empty);
        // The fallbacks run in order: persisted label, then the localized "sender unavailable"
        // text, so the device name is never blank.
        if (string.IsNullOrWhiteSpace(senderLabel))
            senderLabel = TransferCounterpartName.RefreshPersistedLabel(
                record.SenderLabel, LookupContactNameByUserIdPrefix);
        if (string.IsNullOrWhiteSpace(senderLabel))
            senderLabel = Loc.T("ContactClipboard_SenderUnavailable");
        // The checked cast throws if the stored millisecond value exceeds long.MaxValue.
        var created = DateTimeOffset.FromUnixTimeMilliseconds(checked((long)record.CreatedAtUnixMs));
        // With no phase the row shows saved-metadata text and the status "unconfirmed".
        var detailsKey = phase?.TextKey ?? "ContactClipboard_HistorySavedMetadata";
        var row = new TransferViewModel
        {
            Id = ContactClipboardRowId.ForOffer(record.OfferId.ToString("D")),
            Direction = TransferDirection.Received,
            ContentKind = TransferContentKind.Clipboard,
            FileName = Loc.T("Transfers_Type_Clipboard"),
            DeviceName = senderLabel,
            CounterpartEmail = offer is null ? ""
                : LookupContactEmail(labels.GetValueOrDefault(offer.ParsedSenderId)),
            ClipboardEncrypted = true,
            ClipboardContentType = ContactClipboardOfferContentType(record.Format),
            SizeBytes = record.Size,
            SizeText = LauncherHelpers.FormatSize(ContactClipboardContentBytes(record.Format, record.Size)),
            SizeTextSource = () => LauncherHelpers.FormatSize(
                ContactClipboardContentBytes(record.Format, record.Size)),
            CreatedAtUtc = created, TimeAgo = LauncherHelpers.FormatTimeAgo(created),
            Status = phase?.Status ?? "unconfirmed",
            DetailsText = Loc.T(detailsKey),
            DetailsLocalizationKey = detailsKey,
            HistorySource = new ClipboardHistorySource.AcceptedContact(record),
            CanRetryContactClipboardAcknowledgement = phase?.AckOnly ?? false,
            NoteText = _contactClipboardHistoryComments.TryGetValue(record.OfferId, out var note)
                ? note : null,
            CopyIsFirst = detailsKey == "ContactClipboard_HistoryReceived"
        };
        // Received rows and inactive-contact declines get a batch status label. For
        // inactive-contact declines it is "not accepted". Every other row keeps the row built
        // above.
        if (detailsKey == "ContactClipboard_HistoryReceived")
            return row.WithLocalizedText(item => item.BatchStatusText = Loc.T("Transfers_Status_ReceivedClip"));
        return phase?.Status == "declined"
            && phase.TextKey == "ContactClipboard_HistoryInactiveContact"
            ? row.WithLocalizedText(item => item.BatchStatusText = Loc.T("Transfers_Status_NotAccepted"))
            : row;
    }

    /// <summary>
    /// The saved content is read off the calling thread. The finally block disposes the bundle on
    /// every return path once the read has finished.
    /// </summary>
    private async Task<ClipboardHistoryActionResult> CopyContactClipboardHistoryAsync(
        TransferOperationContext context,
        ContactClipboardHistoryRecord record, Func<bool> isCurrent,
        CancellationToken cancellationToken)
    {
        if (!isCurrent())
            return ClipboardHistoryActionResult.Failure("owner_changed");
        var bundle = await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            return _contactClipboardHistory!.ReadContent(context, record.Participant, record, ContactClipboardNowUnixMs());
        }, cancellationToken);
        try
        {
            // A stale operation after the read is reported as content_unavailable, not
            // owner_changed.
            if (bundle is null || !isCurrent())
                return ClipboardHistoryActionResult.Failure("content_unavailable");
            // A test or host override for the clipboard takes priority over the window's top-level
            // clipboard.
            var clipboard = ContactClipboardResolverOverride is { } resolveClipboard
                ? resolveClipboard()
                : TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is null)
                return ClipboardHistoryActionResult.Failure("clipboard_unavailable");
            uint? fallback = await ClipboardSyncService.ApplyContactBundleAndVerifyWithFallbackAsync(
                clipboard, bundle, isCurrent, cancellationToken,
                () => IsActive);
            // A null result from the apply-and-verify call means verification failed. When the
            // bundle is rich and the result is 1 the copy counts as PlainTextFallbackSuccess, and
            // any other value counts as full Success.
            return fallback is null
                ? ClipboardHistoryActionResult.Failure("verification_failed")
                : (bundle.IsRich && fallback == 1
                    ? ClipboardHistoryActionResult.PlainTextFallbackSuccess
                    : ClipboardHistoryActionResult.Success);
        }
        finally
        {
            bundle?.Dispose();
        }
    }

    // ── Received clipboard offer actions ─────────────────────────────
    private async Task ArchiveContactClipboardOfferAsync(string offerId)
    {
        // Only known offers whose lifecycle is acknowledgement-only can be archived. Other calls
        // return without feedback.
        if (!_contactClipboardOffers!.TryGetValue(offerId, out var offer)
            || _contactClipboardLifecycles!.GetValueOrDefault(offerId)?.AckOnly != true)
        {
            return;
        }

        var context = CaptureTransferContext();
        // The lifecycle token and account generation are captured before the await, so a result
        // that comes back after an account or lifecycle change can be detected and dropped.
        var lifecycle = CaptureContactClipboardLifecycle(out var accountGeneration);
        // The history participant is the verified user. If it cannot be resolved the archive is
        // skipped silently.
        if (!TryResolveParticipantId(_verifiedUserId ?? string.Empty, out var historyOwner))
            return;
        var phase = _contactClipboardLifecycles![offerId];
        var row = new ContactClipboardHistoryRecord(
            ContactClipboardHistoryRecord.RelayForContext(context),
            context.OwnerAccountId, context.DeviceId, historyOwner,
            offer.ParsedOfferId, offer.EnvelopeDigest, offer.Revision, offer.CreatedAtUnixMs,
            offer.Format, offer.BundleLength,
            SafeContactClipboardLabel(LookupContactClipboardDisplayName(offer.ParsedSenderId, string.Empty) ?? string.Empty),
            phase.Status, phase.TextKey, ArchivedOnce: true,
            context.AccountGeneration);
        // Persisting uses the lifecycle token, so a lifecycle cancellation stops the write.
        var persisted = await Task.Run(()
            => PersistContactClipboardHistory(context, row, lifecycle.Token),
            lifecycle.Token);
        var saved = persisted.Succeeded;
        row = persisted.Record;
        // A stale result is dropped without a toast, although the record may already be stored.
        if (!IsCurrentContactClipboardLifecycle(lifecycle, accountGeneration)
            || !IsCurrentTransferContext(context))
        {
            return;
        }
        if (!saved)
        {
            ShowFailureToast(Loc.T("Transfers_Type_Clipboard"),
                Loc.T("ContactClipboard_ArchiveFailed"));
            return;
        }
        // AckOnly and Status carry over through `with`. Only the phase becomes History and
        // CanAccept becomes false.
        _contactClipboardArchivedLifetime!.Add(offerId);
        var nextPhase = phase with
        {
            Phase = ContactClipboardPresentationPhase.History,
            CanAccept = false
        };
        _contactClipboardLifecycles[offerId] = nextPhase;
        _contactClipboardOfferRows!.Remove(offerId);
        _contactClipboardIncomingHistoryRows![
            ContactClipboardRowId.ForOffer(offerId)] =
            BuildContactClipboardHistoryRow(row, offer, nextPhase,
                new Dictionary<Guid, string>());
        LoadAllContactOffers();
        PublishTransferProjection(context);
        // Action sources are refreshed after the row has moved into history.
        await RefreshContactClipboardActionSourcesAsync();
    }

    /// <summary>
    /// A blank label is replaced by the fallback, or by an empty string when there is none. Labels
    /// longer than 256 characters are cut, e.g. a 300-character name keeps its first 256.
    /// </summary>
    private static string? SafeContactClipboardLabel(string label, string? fallback = null)
    {
        if (string.IsNullOrWhiteSpace(label)) label = fallback ?? string.Empty;
        return label.Length <= 256 ? label : label[..256];
    }

    /// <summary>
    /// An ended offer is reported as an action failure that can no longer be accepted, with the
    /// state prefixed by "local:", e.g. "expired" becomes "local:expired".
    /// </summary>
    private void ReportEndedContactClipboardOffer(
        string offerId, string text, string state, Func<bool> isCurrent) =>
        ReportContactClipboardActionFailure(
            offerId, text, canAccept: false, isCurrent, $"local:{state}");
}
