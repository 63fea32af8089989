using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// Sender side of contact-clipboard receipts: reads this account's sent offers once per instance and
/// reports, per offer, whether the contact claimed it.
/// </summary>
internal sealed class ContactClipboardReceiptCoordinator(ContactClipboardWireClient wire)
{
    private Task<ContactClipboardWireResult<ContactClipboardOfferPage>>? _sent;

    /// <summary>
    /// Unavailable when the sent list cannot be read. A claimed offer carries a receipt-proof journal
    /// row (Applied, revision 1, no claim token); adopted now when the caller's row did not show the claim yet.
    /// </summary>
    public async Task<ContactClipboardReceiptObservation> ObserveIncomingReceiptAsync(ContactClipboardOfferDto offer, CancellationToken cancellationToken)
    {
        var sent = await (_sent ??= wire.ListSentAsync(cancellationToken));
        if (!sent.Succeeded || sent.Value is null)
        {
            _sent = null;
            return new ContactClipboardReceiptObservation(false, null, false, false);
        }
        var current = sent.Value.Offers.FirstOrDefault(row => row.ParsedOfferId == offer.ParsedOfferId && row.ParsedOfferId != Guid.Empty);
        if (current?.State != "claimed")
            return new ContactClipboardReceiptObservation(current is not null, null, false, false);
        return new ContactClipboardReceiptObservation(true,
            new ContactClipboardApplyJournalEntry(ContactClipboardApplyState.Applied, 1, null), true, offer.State != "claimed");
    }
}
