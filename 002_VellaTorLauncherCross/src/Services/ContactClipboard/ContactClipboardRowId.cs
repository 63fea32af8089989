/*
 * Builds transfer-row ids by putting a fixed prefix before an offer id, and recovers the offer id
 * only from ids that carry that prefix and at least one character after it.
 */
namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>Transfer-row ids of contact clipboard offers: a fixed prefix before the offer id.</summary>
internal static class ContactClipboardRowId
{
    private const string Prefix = "contact-clipboard:";

    public static string ForOffer(string offerId) => Prefix + offerId;

    public static bool IsContactClipboardRow(string? rowId) =>
        rowId is not null && rowId.StartsWith(Prefix, StringComparison.Ordinal) && rowId.Length > Prefix.Length;

    public static bool TryParseOfferId(string? rowId, out string offerId)
    {
        // An id that is just the prefix, or is null, leaves the offer id empty, so TryParseOfferId
        // returns false.
        offerId = IsContactClipboardRow(rowId) ? rowId![Prefix.Length..] : string.Empty;
        return offerId.Length > 0;
    }
}
