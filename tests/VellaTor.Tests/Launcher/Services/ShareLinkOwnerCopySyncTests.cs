/*
 * Checks that resolving share-link owner copies drops every owner copy when the account key cannot
 * be found.
 */
using VellaTor.Core.Crypto;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher.Services;

public class ShareLinkOwnerCopySyncTests
{
    [Fact]
    public async Task Resolve_WithNoAccountKeyStored_StripsEveryOwnerCopy()
    {
        var link = new ShareLinkSummary
        {
            Id = "L1", CreatorEntry = true, ExpiresAtUtc = DateTimeOffset.UtcNow.AddHours(1),
            ExpectedUrl = "http://127.0.0.1:5000/s/tok",
            OwnerCopy = new ShareLinkLocalContent("http://127.0.0.1:5000/s/tok#secret", null, "a.txt", 3),
        };
        using var client = new HttpClient();

        // A remote owner copy and a local entry both exist for L1, but the account key read
        // returns NotFound.
        var resolved = await ShareLinkOwnerCopySync.ResolveAsync(
            client, "http://127.0.0.1:5000", "acct", new[] { link }, new Dictionary<string, ShareLinkOwnerCopy> { ["L1"] = new(1, 1, "acct", "L1", "bm9uY2U=", "Y2lwaGVy") },
            _ => new ShareLinkLocalStore.Entry("http://127.0.0.1:5000/s/tok#secret", null, "a.txt", 3),
            _ => SecureStoreRead<AccountKey>.NotFound(),
            () => true);

        // Single also asserts that the link itself is kept and only its OwnerCopy is cleared.
        Assert.Null(Assert.Single(resolved).OwnerCopy);
    }
}
