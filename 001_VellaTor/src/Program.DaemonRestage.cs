using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using VellaTor.Agent;
using VellaTor.Core.Paths;

/// <summary>
/// Startup restage cleanup: each queued decision of the FIFO cleanup journal is carried out
/// (a remote orphan deleted at the relay, a local residue removed from the service directory)
/// after the local mutation fence has drained, and the workspace quota journal is read so a
/// cleanup that needs quota waits for it.
/// </summary>
internal partial class Program
{
    internal const string RestageRemoteDeleteKind = "remote-delete";
    internal const string RestageLocalResidueKind = "local-residue";

    /// <summary>
    /// Consumes one cleanup decision (none: the startup pass only drains the local mutation
    /// fence). A remote delete the relay refuses for quota or a conflict stays retryable; any other
    /// refusal, an unknown kind or a residue outside the service directory needs attention.
    /// </summary>
    internal static async Task<ConsumeRestageCleanupJournalResult> ConsumeStartupRestageForFolder(
        string? folderId,
        HttpClient httpClient,
        string serverUrl,
        string rootFolder,
        string cachePath,
        LocalStateStore localStateStore,
        Func<bool> drainLocalMutationFence,
        RestageCleanupDecision? decision,
        RestageCleanup? startupCleanup = null)
    {
        if (!drainLocalMutationFence()) return ConsumeRestageCleanupJournalResult.Retryable;
        if (decision is null)
        {
            if (startupCleanup?.Capture().Count is > 0 and var pending)
                Console.WriteLine($"[sync][RESTAGE] {pending} cleanup decision(s) queued for folder {folderId ?? "(default)"}.");
            return ConsumeRestageCleanupJournalResult.Complete;
        }
        if (string.IsNullOrWhiteSpace(decision.RelativePath)) return ConsumeRestageCleanupJournalResult.NeedsAttention;
        switch (decision.Kind)
        {
            case RestageRemoteDeleteKind:
                using (var response = await httpClient.PostAsJsonAsync(serverUrl.TrimEnd('/') + "/delete", new { relativePath = decision.RelativePath }))
                {
                    if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotFound) return ConsumeRestageCleanupJournalResult.Complete;
                    return response.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.TooManyRequests or HttpStatusCode.InsufficientStorage or HttpStatusCode.ServiceUnavailable
                        ? ConsumeRestageCleanupJournalResult.Retryable
                        : ConsumeRestageCleanupJournalResult.NeedsAttention;
                }
            case RestageLocalResidueKind:
                var serviceRoot = SyncPathSafety.ResolveServiceDirectoryPath(rootFolder);
                var residue = Path.GetFullPath(Path.Combine(serviceRoot, decision.RelativePath));
                if (!residue.StartsWith(Path.GetFullPath(serviceRoot) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    return ConsumeRestageCleanupJournalResult.NeedsAttention;
                if (File.Exists(residue)) File.Delete(residue);
                return ConsumeRestageCleanupJournalResult.Complete;
            default:
                return ConsumeRestageCleanupJournalResult.NeedsAttention;
        }
    }

    /// <summary>
    /// A remote cleanup decision waits while the account has no relay quota left (GET /me/quota
    /// availableBytes is 0); otherwise, and for local decisions, the quota journal has nothing to
    /// hold back. An unreadable quota answer is retried later.
    /// </summary>
    internal static async Task<ConsumeRestageCleanupJournalResult> InspectRestageCleanupWorkspaceQuotaJournal(
        string? folderId,
        HttpClient httpClient,
        string serverUrl,
        string cachePath,
        LocalStateStore localStateStore,
        Func<bool> drainLocalMutationFence,
        RestageCleanupDecision decision)
    {
        if (decision.Kind != RestageRemoteDeleteKind) return ConsumeRestageCleanupJournalResult.Complete;
        if (!drainLocalMutationFence()) return ConsumeRestageCleanupJournalResult.Retryable;
        try
        {
            using var response = await httpClient.GetAsync(serverUrl.TrimEnd('/') + "/me/quota");
            if (!response.IsSuccessStatusCode) return ConsumeRestageCleanupJournalResult.Retryable;
            using var quota = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            return quota.RootElement.TryGetProperty("availableBytes", out var available) && available.TryGetInt64(out var bytes) && bytes <= 0
                ? ConsumeRestageCleanupJournalResult.Retryable
                : ConsumeRestageCleanupJournalResult.Complete;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException)
        {
            return ConsumeRestageCleanupJournalResult.Retryable;
        }
    }
}
