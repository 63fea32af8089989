using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.Json;
using VellaTor.Core.Crypto;
using Microsoft.Data.Sqlite;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

internal sealed record ContactClipboardHistoryRecord(
    string Relay,
    string Account,
    string Device,
    Guid Participant,
    Guid OfferId,
    string Digest,
    long Revision,
    ulong CreatedAtUnixMs,
    uint Format,
    uint Size,
    string SenderLabel,
    string Status,
    string TextKey,
    bool ArchivedOnce,
    long Generation)
{
    // Local material is deliberately absent from receipts, so a neutral receipt
    // can never downgrade a record previously archived from this device.
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasLocalContent { get; init; }

    // True once THIS account has adopted another device's copy. Permanent while
    // the offer is fetchable, so a restarted history keeps the tile instead of
    // letting it vanish after the process that adopted it exits.
    public bool AdoptedFromOtherDevice { get; init; }

    /// <summary>
    /// Never serialized, so it exists only on records built by WithAdoption.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ClearsAdoption { get; init; }

    /// <summary>
    /// A null journal is false. InFlight counts like Applied, so a claim still running already
    /// blocks the adopted flag.
    /// </summary>
    internal static bool AppliedHere(ContactClipboardApplyJournalEntry? journal) => journal?.State is
        ContactClipboardApplyState.InFlight or ContactClipboardApplyState.Applied
        && !IsReceiptProof(journal!);

    /// <summary>
    /// An Applied journal at revision 1 with no claim token counts as receipt proof rather than a
    /// local apply, so AppliedHere excludes it and it never cancels an adoption.
    /// </summary>
    internal static bool IsReceiptProof(ContactClipboardApplyJournalEntry journal) =>
        journal.State == ContactClipboardApplyState.Applied
        && journal.Revision == 1L
        && journal.ClaimToken == null;

    // A cancelled or otherwise released claim deleted its journal. Try-cleanup
    // then proves this was not applied on this device, so an adoption already
    // observed must survive the cancellation instead of collapsing as "elsewhere".
    internal static bool ResolveAdoption(
        bool adoptedNow,
        bool previouslyAdopted,
        ContactClipboardApplyJournalEntry? journal) =>
        !AppliedHere(journal) && (adoptedNow || previouslyAdopted);

    /// <summary>
    /// ClearsAdoption is true only when the stored record was adopted and this device has now
    /// applied the offer. For example, stored adopted plus an Applied journal at revision 2 gives
    /// AdoptedFromOtherDevice false and ClearsAdoption true.
    /// </summary>
    internal ContactClipboardHistoryRecord WithAdoption(
        bool adoptedNow,
        ContactClipboardHistoryRecord? stored,
        ContactClipboardApplyJournalEntry? journal) => this with {
            AdoptedFromOtherDevice = ResolveAdoption(
                adoptedNow,
                stored?.AdoptedFromOtherDevice ?? false,
                journal),
            ClearsAdoption = stored?.AdoptedFromOtherDevice == true
                && AppliedHere(journal),
        };

    public bool OwnedBy(TransferOperationContext context, Guid participant)
    {
        var relay = RelayForContext(context);
        // An OwnerRelay that fails to parse yields an empty relay, so that context never owns any
        // record.
        return relay.Length > 0 && Participant == participant && string.Equals(Relay, relay, StringComparison.Ordinal)
            && context.Owns(Account, context.OwnerRelay, Device, Generation);
    }

    internal static string RelayForContext(TransferOperationContext context)
    {
        try
        {
            return ContactClipboardCanonical.NormalizeRelayOrigin(context.OwnerRelay);
        }
        catch (FormatException)
        {
            return string.Empty;
        }
    }
}

internal static class ContactClipboardSaveResultExtensions
{
    public static bool IsPermanentRefusal(this ContactClipboardSaveResult result) =>
        result is ContactClipboardSaveResult.DisabledPolicy
            or ContactClipboardSaveResult.DigestMismatch
            or ContactClipboardSaveResult.TooLarge;
}

internal sealed record ContactClipboardHistoryLoad(
    bool Available,
    IReadOnlyList<ContactClipboardHistoryRecord> Items);
