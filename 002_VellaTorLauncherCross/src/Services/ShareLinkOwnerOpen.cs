using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Core.Crypto;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>How reading a link's owner copy ended.</summary>
internal enum ShareLinkOwnerOutcome
{
    /// <summary>The copy opened with the account key.</summary>
    Opened,
    /// <summary>The relay keeps no owner copy for the link.</summary>
    Missing,
    /// <summary>A copy came back but did not open (another key, changed or damaged).</summary>
    Unreadable,
    /// <summary>The relay could not be asked, or refused.</summary>
    Unreachable,
}

/// <summary>The outcome, the opened content, and whether that content is the link's own (its address names the same link).</summary>
internal sealed record ShareLinkOwnerOpenResult(ShareLinkOwnerOutcome Outcome, bool ExposeContent, ShareLinkOwnerContent? Content);

/// <summary>
/// Reads a link's owner copy from the relay (GET {public link}/owner-copy, the creator's bearer on
/// the client) and opens it with the account key.
/// </summary>
internal static class ShareLinkOwnerOpen
{
    internal static async Task<ShareLinkOwnerOpenResult> OpenVerifiedAsync(
        HttpClient client, string publicBase, string? expectedUrl, AccountKey? key, CancellationToken cancellationToken)
    {
        var advertised = ShareLinkOwnerCopyProtocol.Rebase(expectedUrl, publicBase);
        if (advertised is null || key is null)
            return new(ShareLinkOwnerOutcome.Unreachable, false, null);
        ShareLinkOwnerCopy? copy;
        try
        {
            using var response = await client.GetAsync(advertised + "/owner-copy", cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return new(ShareLinkOwnerOutcome.Missing, false, null);
            if (!response.IsSuccessStatusCode)
                return new(ShareLinkOwnerOutcome.Unreachable, false, null);
            copy = await response.Content.ReadFromJsonAsync<ShareLinkOwnerCopy>(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return new(ShareLinkOwnerOutcome.Unreachable, false, null);
        }
        if (copy is null)
            return new(ShareLinkOwnerOutcome.Missing, false, null);
        ShareLinkOwnerContent content;
        try
        {
            content = ShareLinkOwnerCopyProtocol.Open(copy, key);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            return new(ShareLinkOwnerOutcome.Unreadable, false, null);
        }
        // A copy that opens but names another link is kept from the row.
        var sameLink = string.Equals(
            ShareLinkOwnerCopyProtocol.TokenOf(content.Url), ShareLinkOwnerCopyProtocol.TokenOf(advertised), StringComparison.Ordinal);
        return new(ShareLinkOwnerOutcome.Opened, sameLink, content);
    }
}

/// <summary>Turns an owner copy outcome into the row's local content.</summary>
internal static class ShareLinkOwnerOutcomeMapper
{
    internal static bool VerifiedOwnerContentExists(ShareLinkOwnerOutcome? outcome) => outcome == ShareLinkOwnerOutcome.Opened;

    /// <summary>Opened content becomes the row's owner copy (no source path: that stays on the creating device).</summary>
    internal static ShareLinkSummary Map(ShareLinkSummary link, ShareLinkOwnerContent? content, ShareLinkOwnerOutcome? outcome) =>
        link with
        {
            OwnerCopy = outcome == ShareLinkOwnerOutcome.Opened && content is not null
                ? new ShareLinkLocalContent(content.Url, null, content.OriginalFileName, content.PlainSizeBytes)
                : null,
        };
}
