using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// What a share-link send needs to be retried or proven later: the account and relay it ran under,
/// the local file and its content hash, and the link options.
/// </summary>
internal sealed record ShareLinkRetryIntent(
    string AccountScope,
    string ServerUrl,
    string OperationId,
    string FilePath,
    string ContentHash,
    int ExpiresInHours,
    string? RecipientEmail)
{
    /// <summary>Every field the retry needs is present (the recipient is optional).</summary>
    [JsonIgnore]
    public bool IsComplete =>
        !string.IsNullOrWhiteSpace(AccountScope) && !string.IsNullOrWhiteSpace(ServerUrl) &&
        !string.IsNullOrWhiteSpace(OperationId) && !string.IsNullOrWhiteSpace(FilePath) &&
        !string.IsNullOrWhiteSpace(ContentHash) && ExpiresInHours > 0;
}

/// <summary>Names the secret slots that hold the share-link keys of retry intents.</summary>
internal static class ShareLinkRetryIntentStore
{
    internal const string E2eKeyPrefix = "sharelink-e2e-v1-";

    /// <summary>The slot of one operation's key, scoped to its account: sharelink-e2e-v1-{account}-{operation}.</summary>
    internal static string E2eKeyName(string accountScope, string operationId) =>
        E2eKeyPrefix + accountScope + "-" + operationId;
}
