using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services.ContactClipboard;

namespace VellaTor.Launcher.Cross;

// Per-offer status written from the relay state, the kept lifecycle and the contact's key check.
public partial class MainWindow
{
    // Puts back the accept flags and phase text of an offer's kept lifecycle after its maps were cleared.
    private void RestoreOfferLifecycle(ContactClipboardOfferDto offer)
    {
        if (!_contactClipboardLifecycles.TryGetValue(offer.OfferId, out var lifecycle)) return;
        _contactClipboardOfferCanAccept[offer.OfferId] = lifecycle.CanAccept;
        if (lifecycle.AckOnly) _contactClipboardOfferAckOnly[offer.OfferId] = true;
        else _contactClipboardOfferAckOnly.Remove(offer.OfferId);
        if (lifecycle.TextKey.Length > 0)
            _contactClipboardOfferStatus[offer.OfferId] = ContactClipboardPhaseText(offer.OfferId, lifecycle.TextKey);
    }

    /// <summary>
    /// A terminal relay state owns the card: its text replaces the status, accepting is turned off
    /// and the offer counts as settled. A live state ("pending") changes nothing.
    /// </summary>
    private void ApplyAuthoritativeStatus(string offerId, string state)
    {
        var key = state switch
        {
            "claimed" => "ContactClipboard_AcceptedElsewhere",
            "apply_unknown" => "ContactClipboard_ApplyUnknown",
            "declined" => "ContactClipboard_AcceptDeclinedElsewhere",
            "expired" => "ContactClipboard_Expired",
            "recalled" => "ContactClipboard_AcceptWithdrawn",
            _ => null,
        };
        if (key is null) return;
        _contactClipboardOfferStatusRevision.Remove(offerId);
        _contactClipboardAuthoritativeSafetyStatus.Add(offerId);
        _contactClipboardOfferStatus[offerId] = Loc.T(key);
        _contactClipboardProcessedOffers.Add(offerId);
        _contactClipboardOfferAckOnly.Remove(offerId);
        _contactClipboardOfferCanAccept[offerId] = false;
    }

    /// <summary>
    /// A changed, rejected or rekey-required contact key holds the offer for security review; a
    /// snapshot that may proceed releases it. Passing states (unavailable, authentication) leave
    /// the hold as it is.
    /// </summary>
    private void ApplyContactClipboardSecuritySnapshot(string offerId, ContactClipboardSecuritySnapshot? snapshot)
    {
        if (snapshot is null) return;
        if (snapshot.CanProceed)
            _contactClipboardSecurityHold.Remove(offerId);
        else if (snapshot.State is ContactClipboardSecurityState.Changed
                 or ContactClipboardSecurityState.TrustBindingRejected
                 or ContactClipboardSecurityState.RekeyRequired)
            _contactClipboardSecurityHold.Add(offerId);
    }

    /// <summary>
    /// Shows a newly received offer as a card: its lifecycle, accept flags and phase text are
    /// recorded, accepting also needs the coordinator's consent, and the offer raises attention.
    /// </summary>
    private void AddReceivedContactClipboardOffer(
        Services.TransferOperationContext context,
        ContactClipboardCoordinator coordinator,
        ContactClipboardOfferDto offer,
        ContactClipboardLifecycleProjection visible,
        string senderLabel,
        Func<bool> isCurrent)
    {
        if (!isCurrent() || !IsCurrentTransferContext(context)) return;
        _contactClipboardOffers[offer.OfferId] = offer;
        _contactClipboardLifecycles[offer.OfferId] = visible;
        _contactClipboardOfferCanAccept[offer.OfferId] = visible.CanAccept && coordinator.CanAccept(offer);
        if (visible.AckOnly) _contactClipboardOfferAckOnly[offer.OfferId] = true;
        else _contactClipboardOfferAckOnly.Remove(offer.OfferId);
        if (visible.TextKey.Length > 0)
            _contactClipboardOfferStatus[offer.OfferId] = ContactClipboardPhaseText(offer.OfferId, visible.TextKey);
        _contactClipboardOfferRows[offer.OfferId] = BuildContactClipboardOfferRow(offer, senderLabel);
        NoteTransferAttention(new[] { offer.OfferId });
    }
}
