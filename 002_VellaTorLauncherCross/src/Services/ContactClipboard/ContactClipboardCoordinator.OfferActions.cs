using VellaTor.Core.Clipboard;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

// The user's answers to one offer: take it, turn it down, or (the sender) take it back.
internal sealed partial class ContactClipboardCoordinator
{
    /// <summary>
    /// Opens the offer with the same checks as an acknowledgement retry, hands the bundle to
    /// <paramref name="apply"/> (the clipboard write), and marks it claimed only once that write held.
    /// </summary>
    public async Task<ContactClipboardApplyOutcome> AcceptAsync(
        ContactClipboardOfferDto offer,
        Func<ClipboardBundle, CancellationToken, Task<bool>> apply,
        CancellationToken cancellationToken)
    {
        if (!CanAccept(offer))
            return new(ContactClipboardOperationStatus.Failed, offer, null, "local:" + EffectiveLifecycleStatus(offer));
        var (failure, security, bundle) = await OpenVerifiedAsync(offer, cancellationToken);
        if (failure is not null) return failure;
        using (bundle)
        {
            if (!await apply(bundle!, cancellationToken))
                return new(ContactClipboardOperationStatus.RetryableFailure, offer, security, "clipboard_write_failed");
            var outcome = await AcknowledgeClaimedAsync(offer, security!, bundle!.Version, cancellationToken);
            return outcome with { NativeWritePerformed = true };
        }
    }

    /// <summary>Turns down an incoming offer on the relay; this device remembers it as declined.</summary>
    public async Task<ContactClipboardApplyOutcome> DeclineAsync(ContactClipboardOfferDto offer, CancellationToken cancellationToken)
    {
        if (offer.Direction != ShareOfferDirections.Incoming)
            return new(ContactClipboardOperationStatus.Failed, offer, null, "offer_not_incoming");
        if (EffectiveLifecycleStatus(offer) != "pending")
            return new(ContactClipboardOperationStatus.Failed, offer, null, "local:" + EffectiveLifecycleStatus(offer));
        _cancelWork?.Invoke(cancellationToken);
        if (!Admit(() => true))
            return new(ContactClipboardOperationStatus.Failed, offer, null, "lifecycle_retired");
        var declined = await _wire.AcknowledgeAsync(offer, "declined", null, cancellationToken);
        if (!declined.Succeeded || declined.Value is null)
            return new(declined.Error?.Retryable == true ? ContactClipboardOperationStatus.RetryableFailure : ContactClipboardOperationStatus.Failed,
                offer, null, declined.Error?.Code ?? "decline_failed", RetryAfterSeconds: declined.Error?.RetryAfterSeconds);
        Offers[offer.OfferId] = new OfferMemory(declined.Value, "declined");
        return new(ContactClipboardOperationStatus.Succeeded, declined.Value, null, string.Empty);
    }

    /// <summary>Takes back an offer this account sent while the contact has not settled it.</summary>
    public async Task<ContactClipboardApplyOutcome> RecallAsync(ContactClipboardOfferDto offer, CancellationToken cancellationToken)
    {
        if (offer.Direction != ShareOfferDirections.Outgoing)
            return new(ContactClipboardOperationStatus.Failed, offer, null, "offer_not_outgoing");
        if (!Admit(() => true))
            return new(ContactClipboardOperationStatus.Failed, offer, null, "lifecycle_retired");
        var recalled = await _wire.RecallAsync(offer.OfferId, cancellationToken);
        if (!recalled.Succeeded || recalled.Value is null)
            return new(recalled.Error?.Retryable == true ? ContactClipboardOperationStatus.RetryableFailure : ContactClipboardOperationStatus.Failed,
                offer, null, recalled.Error?.Code ?? "recall_failed", RetryAfterSeconds: recalled.Error?.RetryAfterSeconds);
        Offers[offer.OfferId] = new OfferMemory(recalled.Value, "recalled");
        return new(ContactClipboardOperationStatus.Succeeded, recalled.Value, null, string.Empty);
    }
}
