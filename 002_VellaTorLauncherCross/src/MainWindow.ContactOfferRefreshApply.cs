using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using VellaTor.Core;
using VellaTor.Core.Crypto;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow : Window,
        VellaTor.Launcher.Cross.ViewModels.IFolderUpdatesActions,
        VellaTor.Launcher.Cross.ViewModels.IIncomingChangeActions
    {
        private sealed partial class ContactOfferRefreshClosure
        {
            internal void ApplyRefresh()
            {
                // When this check fails nothing below runs, so every offer map and history row
                // keeps its previous contents.
                if (!refreshScope.IsRefreshCurrent()) return;
                // Snapshot taken before the per-offer maps are cleared. Its four items go back
                // into the status, accept, acknowledge-only and revision maps for offers that are
                // still incoming, and its keys stop phase text from replacing that status further
                // down.
                var pendingMutationState =
                    System.Linq.Enumerable.ToDictionary(
                        System.Linq.Enumerable.Where(incoming.Keys, refreshScope.inFlightOfferFilter ??= refreshScope.IsOfferActionInFlight),
                        id => id,
                        refreshScope.offerStatusSelector ??= refreshScope.SnapshotOfferStatus,
                        StringComparer.Ordinal);
                // Every per-offer map is rebuilt from incoming alone, so an offer missing from
                // incoming loses all of its entries here. The security hold and archived-lifetime
                // sets are not cleared and carry over.
                refreshScope.mainWindow._contactClipboardOffers.Clear();
                refreshScope.mainWindow._contactClipboardOfferRows.Clear();
                refreshScope.mainWindow._contactClipboardOfferLabels.Clear();
                refreshScope.mainWindow._contactClipboardOfferStatus.Clear();
                refreshScope.mainWindow._contactClipboardOfferStatusRevision.Clear();
                refreshScope.mainWindow._contactClipboardAuthoritativeSafetyStatus.Clear();
                refreshScope.mainWindow._contactClipboardStorageUnavailableOffers.Clear();
                refreshScope.mainWindow._contactClipboardProcessedOffers.Clear();
                refreshScope.mainWindow._contactClipboardOfferCanAccept.Clear();
                refreshScope.mainWindow._contactClipboardOfferAckOnly.Clear();
                refreshScope.mainWindow._contactClipboardLifecycles.Clear();
                // rows is the same dictionary as the history-row field, not a copy.
                var rows = refreshScope.mainWindow._contactClipboardIncomingHistoryRows;
                // Materialized before the optional Clear below; a lazy query over rows would see
                // the dictionary already emptied.
                var kept = rows
                    .Where(refreshScope.keptRowFilter ??= refreshScope.IsRowKeptThroughRebuild)
                    .ToArray();
                // Kept rows are written back whether or not the dictionary was cleared; without
                // the clear they overwrite their own keys.
                if (prepared.Item5)
                    refreshScope.mainWindow._contactClipboardIncomingHistoryRows.Clear();
                refreshScope.mainWindow._contactClipboardHistoryComments =
                    prepared.Item6;
                foreach (var row in kept)
                    refreshScope.mainWindow._contactClipboardIncomingHistoryRows
                        [row.Key] = row.Value;
                // The stale keys are copied before removal, because the loop removes entries from
                // the dictionary it filters. This runs after the kept rows are restored, so
                // restored rows past retention are dropped too.
                foreach (var stale in rows
                    .Where(staleRowFilter ??= IsRowPastRetention)
                    .Select(pair => pair.Key)
                    .ToArray()) refreshScope.mainWindow
                    ._contactClipboardIncomingHistoryRows
                    .Remove(stale);
                // The loop writes back into prepared.Item1 while walking it, so the keys are
                // copied first.
                foreach (var offerId in prepared.Item1.Keys.ToArray())
                {
                    // An offer archived for its lifetime but not yet in history becomes history. A
                    // saved inactive-contact decline is used when one exists; otherwise the
                    // projection is copied with the History phase and accept turned off.
                    if (refreshScope.mainWindow._contactClipboardArchivedLifetime
                            .Contains(offerId) &&
                        !prepared.Item1[offerId].IsHistory)
                        prepared.Item1[offerId] =
                            MainWindow.KeepSavedInactiveContactDecline(
                                prepared.Item1[offerId],
                                refreshScope.mainWindow
                                    .SavedContactClipboardHistoryRecord(
                                        offerId,
                                        prepared.Item2)) ??
                                (prepared.Item1[offerId] with {
                                    Phase =
                                        ContactClipboardPresentationPhase
                                            .History,
                                    CanAccept = false
                                });
                }
                // Only records that pass IsRetainedArchivedRecord get a history row: archived once or archived for
                // life, and still inside retention.
                foreach (var record in prepared.Item2
                    .Where(historyRecordFilter ??= IsRetainedArchivedRecord))
                {
                    // incoming is keyed by the "D" form of the offer id (hyphenated, 36
                    // characters), so the lookup must use the same format.
                    var offer = incoming.GetValueOrDefault(
                        record.OfferId.ToString("D"));
                    // With no incoming offer, an id in prepared.Item3 shows as confirmed copied.
                    // Otherwise the record's own inactive-contact decline is used, then the saved
                    // record's. This can end as null.
                    var current = offer is null
                        ? prepared.Item3.Contains(record.OfferId)
                              ? new ContactClipboardLifecycleProjection(
                                    ContactClipboardPresentationPhase
                                        .History,
                                    "copied",
                                    "ContactClipboard_HistoryConfirmed",
                                    false, false, null)
                              : MainWindow.SavedInactiveContactDecline(
                                    record) ??
                                MainWindow.SavedInactiveContactDecline(
                                    refreshScope.mainWindow
                                        .SavedContactClipboardHistoryRecord(
                                            record.OfferId.ToString("D"),
                                            Array
                                                .Empty<
                                                    ContactClipboardHistoryRecord
                                                >()))
                        : prepared.Item1.GetValueOrDefault(
                              offer.OfferId);
                    // If the record is not itself an inactive-contact decline but the current
                    // projection is, the row takes the projection's status and text so the decline
                    // stays visible.
                    refreshScope.mainWindow._contactClipboardIncomingHistoryRows[
                        ContactClipboardRowId.ForOffer(
                            record.OfferId.ToString("D"))] =
                            refreshScope.mainWindow
                                .BuildContactClipboardHistoryRow(
                                    MainWindow
                                        .SavedInactiveContactDecline(
                                            record) is null &&
                                    current is { Status: "declined" } &&
                                    current.TextKey ==
                                    "ContactClipboard_HistoryInactiveContact"
                                        ? record with {
                                            Status = current.Status,
                                            TextKey = current.TextKey
                                        }
                                        : record,
                                    offer,
                                    current,
                                    labels);
                }
                foreach (var pair in incoming)
                {
                    var offer = pair.Value;
                    refreshScope.mainWindow._contactClipboardOffers[offer.OfferId] =
                        offer;
                    // Restored first, so every check below can override it.
                    if (pendingMutationState.TryGetValue(
                            offer.OfferId,
                            out var stable))
                    {
                        refreshScope.mainWindow._contactClipboardOfferStatus[
                            offer.OfferId] = stable.Item1;
                        refreshScope.mainWindow._contactClipboardOfferCanAccept[
                            offer.OfferId] = stable.Item2;
                        refreshScope.mainWindow._contactClipboardOfferAckOnly[
                            offer.OfferId] = stable.Item3;
                        refreshScope.mainWindow._contactClipboardOfferStatusRevision[
                            offer.OfferId] = stable.Item4;
                    }
                    // A retry-acknowledgement recovery leaves the offer acceptable only for
                    // acknowledgement and marks it processed.
                    if (recoveryByOffer.TryGetValue(
                            offer.OfferId,
                            out var recovery) &&
                        recovery ==
                        ContactClipboardRecoveryAction
                            .RetryAcknowledgement)
                    {
                        refreshScope.mainWindow._contactClipboardOfferStatusRevision
                            .Remove(offer.OfferId);
                        refreshScope.mainWindow._contactClipboardAuthoritativeSafetyStatus
                            .Add(offer.OfferId);
                        refreshScope.mainWindow._contactClipboardOfferStatus[
                            offer.OfferId] =
                                Loc.T("ContactClipboard_RetryAcknowledgement");
                        refreshScope.mainWindow._contactClipboardOfferCanAccept[
                            offer.OfferId] = true;
                        refreshScope.mainWindow._contactClipboardOfferAckOnly[
                            offer.OfferId] = true;
                        refreshScope.mainWindow._contactClipboardProcessedOffers
                            .Add(offer.OfferId);
                    }
                    else if (!recoveryByOffer.ContainsKey(offer.OfferId) &&
                             offer.Claim is null &&
                             (offer.State == "claimed" ||
                              offer.State == "apply_unknown"))
                    {
                        refreshScope.mainWindow._contactClipboardOfferStatusRevision
                            .Remove(offer.OfferId);
                        refreshScope.mainWindow._contactClipboardAuthoritativeSafetyStatus
                            .Add(offer.OfferId);
                        refreshScope.mainWindow._contactClipboardOfferStatus[
                            offer.OfferId] =
                                Loc.T("ContactClipboard_AcceptedElsewhere") +
                                (offer.State == "apply_unknown"
                                    ? " " +
                                      Loc.T(
                                          "ContactClipboard_ApplyUnknown")
                                    : string.Empty);
                        refreshScope.mainWindow._contactClipboardProcessedOffers
                            .Add(offer.OfferId);
                        refreshScope.mainWindow._contactClipboardOfferAckOnly
                            .Remove(offer.OfferId);
                        refreshScope.mainWindow._contactClipboardOfferCanAccept[
                            offer.OfferId] = false;
                    }
                    else if ((recoveryByOffer.TryGetValue(
                                  offer.OfferId,
                                  out recovery) &&
                              recovery ==
                              ContactClipboardRecoveryAction.
                                  ObservableApplyUnknown) ||
                              string.Equals(
                                  offer.State,
                                  "apply_unknown",
                                  StringComparison.Ordinal))
                    {
                        refreshScope.mainWindow._contactClipboardOfferStatusRevision
                            .Remove(offer.OfferId);
                        refreshScope.mainWindow._contactClipboardAuthoritativeSafetyStatus
                            .Add(offer.OfferId);
                        refreshScope.mainWindow._contactClipboardOfferStatus[
                            offer.OfferId] =
                                Loc.T(
                                    "ContactClipboard_ApplyUnknown");
                        refreshScope.mainWindow._contactClipboardProcessedOffers
                            .Add(offer.OfferId);
                        refreshScope.mainWindow._contactClipboardOfferAckOnly
                            .Remove(offer.OfferId);
                        refreshScope.mainWindow._contactClipboardOfferCanAccept[
                            offer.OfferId] = false;
                    }
                    // Runs after the recovery and claim branches, so the upgrade message replaces
                    // their status. Entries those branches added to the processed set stay.
                    if (!ContactClipboardOfferHeader
                            .IsSupportedFormat(offer.Format))
                    {
                        refreshScope.mainWindow._contactClipboardOfferStatusRevision
                            .Remove(offer.OfferId);
                        refreshScope.mainWindow._contactClipboardAuthoritativeSafetyStatus
                            .Add(offer.OfferId);
                        refreshScope.mainWindow._contactClipboardOfferStatus[
                            offer.OfferId] =
                                Loc.T("ContactClipboard_ErrorUpgrade");
                        refreshScope.mainWindow._contactClipboardOfferAckOnly
                            .Remove(offer.OfferId);
                        refreshScope.mainWindow._contactClipboardOfferCanAccept[
                            offer.OfferId] = false;
                    }
                    // Skipped for unsupported formats and apply_unknown offers, so the upgrade and
                    // apply-unknown messages keep priority over the storage message.
                    if (unavailableJournals.Contains(offer.OfferId) &&
                        ContactClipboardOfferHeader.IsSupportedFormat(
                            offer.Format) &&
                        offer.State != "apply_unknown")
                    {
                        refreshScope.mainWindow._contactClipboardOfferStatusRevision
                            .Remove(offer.OfferId);
                        refreshScope.mainWindow._contactClipboardAuthoritativeSafetyStatus
                            .Add(offer.OfferId);
                        refreshScope.mainWindow
                            ._contactClipboardStorageUnavailableOffers
                            .Add(offer.OfferId);
                        refreshScope.mainWindow._contactClipboardOfferStatus[
                            offer.OfferId] =
                                Loc.T(
                                    "ContactSecurity_Unavailable");
                        refreshScope.mainWindow._contactClipboardOfferAckOnly
                            .Remove(offer.OfferId);
                        refreshScope.mainWindow._contactClipboardOfferCanAccept[
                            offer.OfferId] = false;
                    }
                    // Indexer lookup: prepared.Item1 must hold a projection for every incoming
                    // offer.
                    var lifecycleResult = prepared.Item1[offer.OfferId];
                    refreshScope.mainWindow._contactClipboardLifecycles[offer.OfferId] =
                        lifecycleResult;
                    // Applied after the checks above, so for ack-only projections the projection's
                    // accept flag is the final value.
                    if (lifecycleResult.AckOnly)
                    {
                        refreshScope.mainWindow._contactClipboardOfferAckOnly[
                            offer.OfferId] = true;
                        refreshScope.mainWindow._contactClipboardOfferCanAccept[
                            offer.OfferId] =
                                lifecycleResult.CanAccept;
                    }
                    // An empty TextKey leaves the status set above. A pending mutation snapshot
                    // also keeps its own status.
                    if (lifecycleResult.TextKey.Length > 0 &&
                        !pendingMutationState.ContainsKey(
                            offer.OfferId))
                    {
                        refreshScope.mainWindow._contactClipboardOfferStatus[
                            offer.OfferId] =
                                refreshScope.mainWindow
                                    .ContactClipboardPhaseText(
                                        offer.OfferId,
                                        lifecycleResult.TextKey);
                    }
                    // Last status write, so the key-changed hold text wins over every earlier
                    // status. The accept flags are left as they are.
                    if (refreshScope.mainWindow._contactClipboardSecurityHold
                            .Contains(offer.OfferId))
                    {
                        refreshScope.mainWindow._contactClipboardOfferStatus[
                            offer.OfferId] =
                                Loc.T(
                                    "ContactClipboard_KeyChangedHeld");
                    }
                    var senderLabel = labels[offer.ParsedSenderId];
                    refreshScope.mainWindow._contactClipboardOfferLabels[offer.OfferId] =
                        (offer.ParsedSenderId, senderLabel);
                    // History and expired offers keep their status and label entries but get no
                    // offer row and raise no attention.
                    if (!lifecycleResult.IsHistory &&
                        ContactClipboardLifecyclePolicy.Retained(
                            offer.CreatedAtUnixMs,
                            nowMs))
                    {
                        refreshScope.mainWindow._contactClipboardOfferRows[
                            offer.OfferId] = refreshScope.mainWindow
                                .BuildContactClipboardOfferRow(
                                    offer,
                                    senderLabel);
                        refreshScope.mainWindow.NoteTransferAttention(
                            new[] { offer.OfferId });
                    }
                }
                refreshScope.mainWindow._contactClipboardIncomingOwner =
                    refreshScope.sourceContext;
                // Authoritative only when nothing was rejected, no journal was unavailable and
                // prepared.Item4 holds. Any one failure marks the whole source unreadable.
                refreshScope.mainWindow._contactClipboardIncomingState =
                    selection.RejectedItems.Count == 0 &&
                    unavailableJournals.Count == 0 &&
                    prepared.Item4
                        ? TransferSourceRefreshState.Authoritative
                        : TransferSourceRefreshState.StoreUnreadable;
                // Runs only after all maps, rows and the refresh state are in place.
                refreshScope.mainWindow.LoadAllContactOffers();
                refreshScope.mainWindow.ReportContactClipboardMalformedOffers(
                    selection, true);
                refreshScope.mainWindow.HydrateUnknownContactClipboardSenders(
                    labels);
            }

            internal bool IsRowPastRetention(
                System.Collections.Generic.KeyValuePair<string, TransferViewModel> pair)
            {
                // The checked conversion throws OverflowException for a creation time before the
                // Unix epoch instead of wrapping to a huge value.
                return !VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardLifecyclePolicy.Retained(
                    checked
                    (
                        (ulong)pair.Value.CreatedAtUtc.
                            ToUnixTimeMilliseconds()
                    ), nowMs);
            }

            internal bool IsRetainedArchivedRecord(
                VellaTor.Launcher.Cross.Services.ContactClipboard.
                ContactClipboardHistoryRecord row)
            {
                // The conditional binds looser than ||, so either archive flag leads to the
                // retention test, and neither gives false.
                return row.ArchivedOnce ||
                    refreshScope.mainWindow._contactClipboardArchivedLifetime
                        .Contains(row.OfferId.ToString("D"))
                    ? VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardLifecyclePolicy.Retained(
                        row.CreatedAtUnixMs, nowMs)
                    : false;
            }

            internal bool IsAckOnlyDeadlineOpen(
                VellaTor.Launcher.Cross.Services.ContactClipboard.
                ContactClipboardOfferDto offer)
            {
                // Indexer lookup, so a missing projection throws. A null deadline gives false.
                if (prepared.Item1[offer.OfferId].AckOnly &&
                    prepared.Item1[offer.OfferId].DeadlineUnixMs
                        is long deadline)
                {
                    // The deadline instant still counts as open. With a deadline of 1000, nowMs
                    // 1000 gives true and 1001 gives false.
                    return deadline >= nowMs;
                }
                return false;
            }

            internal bool IsSharedRetryDue(
                VellaTor.Launcher.Cross.Services.ContactClipboard.
                ContactClipboardOfferDto offer)
            {
                // The shared retry check only runs for v2 envelopes from active senders. A missing
                // projection gives false here, unlike IsAckOnlyDeadlineOpen and PairWithVisibility, which throw.
                return offer.IsEnvelopeV2 &&
                    !inactiveSenders.Contains(offer.ParsedSenderId) &&
                    refreshScope.mainWindow
                        .ContactClipboardSharedRetryDue(offer.OfferId) &&
                    prepared.Item1.TryGetValue(
                        offer.OfferId,
                        out var retryProjection) &&
                    (
                        retryProjection.Phase ==
                        VellaTor.Launcher.Cross.Services
                            .ContactClipboard.
                            ContactClipboardPresentationPhase.Applying ||
                        (retryProjection.TextKey ==
                            "ContactClipboard_HistoryReceived" &&
                            offer.State == "pending")
                    );
            }

            internal (
                VellaTor.Launcher.Cross.Services.ContactClipboard.
                ContactClipboardOfferDto offer,
                bool visible) PairWithVisibility(
                VellaTor.Launcher.Cross.Services.ContactClipboard.
                ContactClipboardOfferDto offer)
            {
                // An offer in the Applying phase is hidden; every other phase is visible. A
                // missing projection throws.
                return (
                    offer,
                    prepared.Item1[offer.OfferId].Phase !=
                    VellaTor.Launcher.Cross.Services.ContactClipboard
                        .ContactClipboardPresentationPhase.Applying);
            }
        }
    }
}
