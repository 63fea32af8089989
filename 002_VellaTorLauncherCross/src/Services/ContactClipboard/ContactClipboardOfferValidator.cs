namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>Structural checks on a contact clipboard offer before it is trusted for an action.</summary>
internal static class ContactClipboardOfferValidator
{
    /// <summary>
    /// True when the offer has GUID ids, runs in the expected direction with
    /// <paramref name="localParticipant"/> on this side (recipient when incoming, sender when
    /// outgoing) and a different party on the other, names this relay (its origin or host), carries a
    /// supported format, a SHA-256 envelope digest, ciphertext at least as long as the bundle,
    /// and expires after it was created.
    /// </summary>
    public static bool IsValidOffer(ContactClipboardOfferDto offer, string relayBaseUrl, Guid localParticipant, bool incoming)
    {
        if (offer.ParsedOfferId == Guid.Empty || offer.ParsedSenderId == Guid.Empty ||
            offer.ParsedRecipientId == Guid.Empty || offer.ParsedSenderId == offer.ParsedRecipientId)
            return false;
        if (offer.Direction != (incoming ? ShareOfferDirections.Incoming : ShareOfferDirections.Outgoing))
            return false;
        if ((incoming ? offer.ParsedRecipientId : offer.ParsedSenderId) != localParticipant)
            return false;
        if (!SameRelay(offer.RelayDomain, relayBaseUrl))
            return false;
        return ContactClipboardOfferHeader.IsSupportedFormat(offer.Format)
            && offer.EnvelopeDigest.Length == 64 && offer.EnvelopeDigest.All(Uri.IsHexDigit)
            && offer.BundleLength > 0 && offer.CiphertextLength >= offer.BundleLength
            && offer.ExpiresAtUnixMs > offer.CreatedAtUnixMs;
    }

    private static bool SameRelay(string relayDomain, string relayBaseUrl)
    {
        if (string.IsNullOrWhiteSpace(relayDomain)) return false;
        if (!Uri.TryCreate(relayBaseUrl?.Trim(), UriKind.Absolute, out var relay)) return false;
        // The relay's API base may carry a path; the offer names only its origin or host.
        var origin = relay.GetLeftPart(UriPartial.Authority);
        var host = relay.IdnHost;
        return string.Equals(relayDomain.Trim().TrimEnd('/'), origin, StringComparison.OrdinalIgnoreCase)
            || string.Equals(relayDomain.Trim(), host, StringComparison.OrdinalIgnoreCase);
    }
}
