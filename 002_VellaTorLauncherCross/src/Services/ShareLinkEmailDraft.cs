namespace VellaTor.Launcher.Cross.Services;

/// <summary>Host-neutral mailto draft for a capability share link.</summary>
internal static class ShareLinkEmailDraft
{
    private const string Subject = "A file was shared with you";

    /// <summary>
    /// Build a draft for the user's default mail client. No SMTP, no relay API;
    /// the recipient is only inserted into an external draft.
    /// </summary>
    public static Uri CreateMailToUri(string recipientEmail, string shareUrl)
    {
        // The normalizer accepts an empty address as optional, but a draft needs a recipient, so
        // empty is rejected here.
        if (!ShareLinkCoordinator.TryNormalizeOptionalEmail(recipientEmail, out var normalizedRecipient)
            || string.IsNullOrWhiteSpace(normalizedRecipient))
        {
            throw new ArgumentException("A valid recipient email is required.", nameof(recipientEmail));
        }

        // Only http and https links are placed in the draft.
        if (!Uri.TryCreate(shareUrl, UriKind.Absolute, out var shareUri)
            || (shareUri.Scheme != Uri.UriSchemeHttp && shareUri.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException("An absolute HTTP or HTTPS share URL is required.", nameof(shareUrl));
        }

        // The "@" is restored after escaping so mail clients show a normal address. Everything
        // else stays percent-encoded.
        var escapedRecipient = Uri.EscapeDataString(normalizedRecipient)
            .Replace("%40", "@", StringComparison.OrdinalIgnoreCase);
        var escapedSubject = Uri.EscapeDataString(Subject);
        // The link is escaped so that its own "?" and "&" do not split the mailto query.
        var escapedBody = Uri.EscapeDataString(shareUri.AbsoluteUri);
        return new Uri($"mailto:{escapedRecipient}?subject={escapedSubject}&body={escapedBody}", UriKind.Absolute);
    }
}
