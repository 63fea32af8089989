/*
 * Reconciles the creator's share links with the relay's owner copies. ResolveAsync walks the links
 * in order. A creator link the relay has no copy of goes to OfferOwnerCopyAsync, which seals the
 * local entry with the account key through TrySeal and PUTs it; a 4xx reply is stored in RefusedAt
 * for ten minutes. A creator link with a copy is opened and verified, and its summary is replaced
 * when verified content exists. Before and after each await, isCurrent and the secrets gate are
 * checked again: a stale caller gets an empty list, and losing secret access returns the links
 * with OwnerCopy stripped. Static state is shared across calls and locked on each access.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Resolves and seals the owner copies of the creator's share links. A relay's refusal of an owner copy is reported once
/// per retry window.
/// </summary>
internal static class ShareLinkOwnerCopySync
{
    /// <summary>Observes the state transitions the test suite asserts on, so a test can wait for one instead of sleeping.</summary>
    internal static Action<string>? NoticeObserverForTests { get; set; }

    /// <summary>
    /// The key joins server, account and link id with '|', so the same link id under another relay
    /// or account has its own refusal window.
    /// </summary>
    private static string RefusalKey(string serverUrl, string accountId, string linkId) =>
        serverUrl + '|' + accountId + '|' + linkId;

    // Refusals are remembered across passes: re-announcing the same outcome on every pass is noise, not a second
    // observation. Only a refusal is remembered -- every other outcome leaves the link eligible.
    private static readonly TimeSpan RefusalRetry = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Maps a refusal key to the time of its latest refusal; every read and write locks on the
    /// dictionary itself.
    /// </summary>
    private static readonly Dictionary<string, DateTimeOffset> RefusedAt = new(StringComparer.Ordinal);

    /// <summary>
    /// Settable clock used by the refusal-window checks only; link expiry checks elsewhere read
    /// DateTimeOffset.UtcNow directly.
    /// </summary>
    internal static Func<DateTimeOffset> UtcNow { get; set; } = () => DateTimeOffset.UtcNow;

    /// <summary>
    /// Holds "linkId|cause" pairs so that each distinct seal failure is logged only once while the
    /// process runs.
    /// </summary>
    private static readonly HashSet<string> ReportedSealFailures = new(StringComparer.Ordinal);

    private sealed record KeyPolicy(bool ClipboardE2eEnabled, int KeyVersion);

    private static bool IsRefusedRecently(string key)
    {
        lock (RefusedAt)
        {
            if (!RefusedAt.TryGetValue(key, out DateTimeOffset when))
                return false;

            // Example: refused at 12:00 and checked at 12:09 still counts as refused; at 12:10 the
            // difference equals the window, which is not less than it, so the entry is dropped.
            if (UtcNow() - when < RefusalRetry)
                return true;

            // A lapsed entry is removed here, so the link is offered again on this pass.
            RefusedAt.Remove(key);
            return false;
        }
    }

    private static void RememberRefusal(string key, string linkId, HttpStatusCode status)
    {
        // Overwritten every time the relay says no, so a deploy that starts accepting the write is noticed once the retry
        // window lapses.
        lock (RefusedAt)
            RefusedAt[key] = UtcNow();

        // The numeric status is formatted with the invariant culture, so 403 becomes "403"
        // whatever the locale.
        string code = ((int)status).ToString(CultureInfo.InvariantCulture);
        DiagLog.Write("[SHARELINK] owner-copy result=refused status=" + code + " link=" + linkId);
        NoticeObserverForTests?.Invoke("sharelink-owner-copy-put-refused");
        Telemetry.CaptureNotice(
            "Relay refused a share link owner copy (HTTP " + code + ").",
            "sharelink",
            new[] { "sharelink-owner-copy-put-refused", code });
    }

    /// <summary>
    /// Resolves the owner copies of the creator's links, returning the projection with those that now resolve. When the
    /// caller is no longer current the result is empty; when secrets may not be read, owner copies are stripped.
    /// </summary>
    public static async Task<IReadOnlyList<ShareLinkSummary>> ResolveAsync(
        HttpClient client,
        string serverUrl,
        string accountId,
        IReadOnlyList<ShareLinkSummary> links,
        IReadOnlyDictionary<string, ShareLinkOwnerCopy> copies,
        Func<string, ShareLinkLocalStore.Entry?> readLocal,
        Func<int, SecureStoreRead<AccountKey>> readKey,
        Func<bool> isCurrent,
        Func<bool>? canReadSecrets = null,
        CancellationToken cancellationToken = default,
        IDictionary<string, ShareLinkOwnerCopyMiss>? misses = null)
    {
        // Secrets are allowed only while the caller is current; a null canReadSecrets counts as
        // allowed.
        bool SecretsAllowed() => isCurrent() && (canReadSecrets?.Invoke() ?? true);

        string publicBase = PublicShareLinkUrl.PublicBaseUrl(serverUrl);
        // Working copy of the input; only entries with verified owner content are replaced in it.
        var result = links.ToList();
        HashSet<string> creatorEntries = links.Where(l => l.CreatorEntry).Select(l => l.Id).ToHashSet(StringComparer.Ordinal);
        bool ShouldReport(ShareLinkSummary link)
        {
            // Reports only creator links that have a relay copy, are not revoked and have not yet
            // expired.
            if (copies?.ContainsKey(link.Id) != true || !creatorEntries.Contains(link.Id) || link.RevokedAtUtc.HasValue)
                return false;
            return link.ExpiresAtUtc > DateTimeOffset.UtcNow;
        }

        // Applies the gates a final time after the loop's awaits; when secrets are no longer
        // allowed it strips the original links rather than returning the resolved ones.
        IReadOnlyList<ShareLinkSummary> Finish()
        {
            if (!isCurrent())
                return Array.Empty<ShareLinkSummary>();

            if (!(canReadSecrets?.Invoke() ?? true))
                return links.Select(link => link with { OwnerCopy = null }).ToArray();

            return result;
        }

        // Returns before any network call when the caller is already stale or may not read
        // secrets.
        if (!isCurrent())
            return Array.Empty<ShareLinkSummary>();

        if (!SecretsAllowed())
        {
            misses?.Clear();
            return links.Select(link => link with { OwnerCopy = null }).ToArray();
        }

        // Links are handled one after another, so each link's awaits finish before the gates are
        // checked for the next.
        foreach (ShareLinkSummary link in links)
        {
            if (!isCurrent())
                return Array.Empty<ShareLinkSummary>();

            if (!SecretsAllowed())
            {
                misses?.Clear();
                return links.Select(item => item with { OwnerCopy = null }).ToArray();
            }

            // The relay keeps no copy yet: the device that holds the link offers one.
            if (link.CreatorEntry && copies?.ContainsKey(link.Id) != true)
            {
                await OfferOwnerCopyAsync(client, serverUrl, accountId, link, readLocal(link.Id), readKey, cancellationToken).ConfigureAwait(false);
                continue;
            }

            // The links left at this point are creator entries the relay already holds a copy for;
            // all others are skipped.
            if (!link.CreatorEntry || copies?.ContainsKey(link.Id) != true)
                continue;

            if (link.RevokedAtUtc.HasValue)
                continue;

            if (!ShouldReport(link))
                continue;

            ShareLinkLocalStore.Entry? local = readLocal(link.Id);

            VellaTor.Core.Transfers.ShareLinkOwnerContent? content = null;
            ShareLinkOwnerOutcome? outcome = null;
            bool exposeContent = false;
            // Opening needs the local secret and an expected URL the protocol can advertise for
            // this server; otherwise outcome stays null.
            if (local?.Secret is not null
                && VellaTor.Core.Transfers.ShareLinkOwnerCopyProtocol.AdvertisedUrl(link.ExpectedUrl, serverUrl) is not null)
            {
                SecureStoreRead<AccountKey> key = readKey(AccountKey.FormatVersion);
                // A NotRequired key status ends the pass with every owner copy stripped.
                if (key.Status == SecureStoreReadStatus.NotRequired)
                    return links.Select(item => item with { OwnerCopy = null }).ToArray();
                if (!isCurrent())
                    return Array.Empty<ShareLinkSummary>();

                // An unavailable key store ends the pass and returns the input list as it was,
                // dropping any replacements made so far.
                if (key.Status == SecureStoreReadStatus.Unavailable)
                    return links;

                if (!SecretsAllowed())
                {
                    misses?.Clear();
                    return links.Select(item => item with { OwnerCopy = null }).ToArray();
                }

                ShareLinkOwnerOpenResult opened = await ShareLinkOwnerOpen.OpenVerifiedAsync(
                    client, publicBase, link.ExpectedUrl, key.Value, cancellationToken).ConfigureAwait(false);
                // The caller may have gone stale during the network call, so the result is
                // discarded.
                if (!isCurrent())
                    return Array.Empty<ShareLinkSummary>();

                outcome = opened.Outcome;
                exposeContent = opened.ExposeContent;
                content = opened.Content;
            }

            // Content counts only when the outcome confirms it was verified and the opener allows
            // it to be exposed.
            bool trustedBody = ShareLinkOwnerOutcomeMapper.VerifiedOwnerContentExists(outcome);
            var content2 = exposeContent ? content : null;
            // Verified content that may not be exposed is skipped, so the entry keeps its listed
            // form.
            if (trustedBody && content2 is null)
                continue;

            ShareLinkSummary resolved = ShareLinkOwnerOutcomeMapper.Map(link, content2, outcome);

            // Looks the entry up by id; with duplicate ids only the first match is replaced.
            int index = result.FindIndex(item => item.Id == link.Id);
            if (trustedBody && index >= 0)
                result[index] = resolved;
        }

        return Finish();
    }

    /// <summary>
    /// Seals the link's local entry and PUTs it as the link's owner copy. A refusal is remembered
    /// for the retry window; a transport failure is simply tried on a later pass.
    /// </summary>
    private static async Task OfferOwnerCopyAsync(
        HttpClient client, string serverUrl, string accountId, ShareLinkSummary link, ShareLinkLocalStore.Entry? local,
        Func<int, SecureStoreRead<AccountKey>> readKey, CancellationToken cancellationToken)
    {
        string refusalKey = RefusalKey(serverUrl, accountId, link.Id);
        // Nothing is offered for a link with no local secret, or one that is revoked, expired or
        // inside its refusal window.
        if (local?.Secret is null || link.RevokedAtUtc.HasValue || link.ExpiresAtUtc <= DateTimeOffset.UtcNow || IsRefusedRecently(refusalKey))
            return;
        SecureStoreRead<AccountKey> key = readKey(AccountKey.FormatVersion);
        // Any status other than Found skips the link without remembering anything, so it is tried
        // again on the next pass.
        if (key.Status != SecureStoreReadStatus.Found)
            return;
        ShareLinkOwnerCopy? copy = TrySeal(new ShareLinkLocalContent(local.Url, local.SourcePath, local.OriginalFileName, local.PlainSizeBytes),
            key.Value!, AccountKey.FormatVersion, accountId, link.Id, serverUrl);
        // A null copy means TrySeal skipped or failed, and it has already reported why.
        if (copy is null)
            return;
        try
        {
            using HttpResponseMessage response = await client.PutAsync(
                serverUrl + "/share-links/" + Uri.EscapeDataString(link.Id) + "/owner-copy",
                new StringContent(JsonSerializer.Serialize(copy), System.Text.Encoding.UTF8, "application/json"),
                cancellationToken).ConfigureAwait(false);
            // Only 4xx replies start the refusal window; success and 5xx replies leave the link
            // eligible for the next pass.
            if ((int)response.StatusCode is >= 400 and < 500)
                RememberRefusal(refusalKey, link.Id, response.StatusCode);
        }
        catch (HttpRequestException)
        {
        }
    }

    /// <summary>
    /// Rebases the URL onto the public base for the server and falls back to the given URL when
    /// rebasing yields null.
    /// </summary>
    internal static string PublicUrl(string url, string serverUrl) =>
        ShareLinkOwnerCopyProtocol.Rebase(url, PublicShareLinkUrl.PublicBaseUrl(serverUrl)) ?? url;

    internal static ShareLinkOwnerCopy? TrySeal(
        ShareLinkLocalContent local,
        AccountKey key,
        int keyVersion,
        string accountId,
        string linkId,
        string serverUrl)
    {
        // A blank local URL yields null without any report.
        if (string.IsNullOrWhiteSpace(local.Url))
            return null;

        string? rebased = ShareLinkOwnerCopyProtocol.Rebase(local.Url, serverUrl);
        if (rebased is null)
        {
            // A URL that cannot be rebased is logged once but not sent to telemetry.
            ReportSealFailure(linkId, "url is not a share link", false);
            return null;
        }

        try
        {
            var content = new VellaTor.Core.Transfers.ShareLinkOwnerContent(rebased, local.OriginalFileName, local.PlainSizeBytes);
            return ShareLinkOwnerCopyProtocol.Seal(content, key, keyVersion, accountId, linkId, serverUrl);
        }
        catch (ArgumentException ex)
        {
            // An ArgumentException from Seal is reported with the exception's type name as its
            // cause, and that report is sent to telemetry.
            ReportSealFailure(linkId, "seal refused: " + ex.GetType().Name, true);
            return null;
        }
    }

    private static void ReportSealFailure(string linkId, string cause, bool captured)
    {
        lock (ReportedSealFailures)
        {
            // Add returns false for a pair already seen, so repeated failures stay silent.
            if (!ReportedSealFailures.Add(linkId + "|" + cause))
                return;
        }

        DiagLog.Write("[SHARELINK] owner-copy result=skipped cause=" + cause);
        // Causes that are not captured stop after the log line.
        if (!captured)
            return;

        NoticeObserverForTests?.Invoke("sharelink-owner-copy-seal-failed");
        Telemetry.CaptureNotice(
            "Share link owner copy was not sealed: " + cause,
            "sharelink",
            new[] { "sharelink-owner-copy-seal-failed", cause });
    }
}
