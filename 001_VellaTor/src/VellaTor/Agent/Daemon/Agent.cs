using System.Collections.Concurrent;
using VellaTor.Core.FolderLifecycle;
using VellaTor.Core.Paths;

namespace VellaTor.Agent;

/// <summary>
/// Process-wide coordination of the folder daemon: where its per-folder control files live, the
/// serialization of identity, runtime-switch and scope-promotion mutations (one at a time, in
/// arrival order), and the upload capacity decision the live loop reads each pass.
/// </summary>
internal static partial class Agent
{
    private static readonly SemaphoreSlim IdentityMutations = new(1, 1);
    private static readonly SemaphoreSlim ScopePromotions = new(1, 1);
    private static readonly SemaphoreSlim OutboundSideEffects = new(1, 1);
    private static readonly ConcurrentDictionary<string, DateTimeOffset> RestageBackoffUntil = new(StringComparer.Ordinal);

    private static readonly string[] WorkingTreeStagingPrefixes = [".vellator-inbound-", ".pelverel-inbound-", ".vellator-copy-"];

    /// <summary>A staging artifact of an interrupted partition reset could not be removed from the working tree.</summary>
    internal sealed partial class PartitionResetStagingPreflightException(string message, Exception? inner = null) : Exception(message, inner);

    private static string FolderStateDirectory(string rootFolder) => Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(rootFolder), "state");

    public static string CommandReplayStatePath(string rootFolder) => Path.Combine(FolderStateDirectory(rootFolder), "command-replay.json");

    public static string ConnectionControlFencePath(string rootFolder) => Path.Combine(FolderStateDirectory(rootFolder), "connection-control-fence.json");

    public static Task<T> CoordinateFolderIdentityMutationAsync<T>(Func<T> mutation) => CoordinateAsync(IdentityMutations, () => Task.FromResult(mutation()));

    public static Task<T> CoordinateFolderIdentityMutationAsync<T>(Func<Task<T>> mutation) => CoordinateAsync(IdentityMutations, mutation);

    /// <summary>A runtime switch is an identity mutation: it waits for any running one and holds others off.</summary>
    public static Task CoordinateRuntimeSwitchAsync(Action switchRuntime) => CoordinateAsync(IdentityMutations, () =>
    {
        switchRuntime();
        return Task.FromResult(true);
    });

    public static Task<T> CoordinateScopePromotionAsync<T>(Func<Task<T>> promotion) => CoordinateAsync(ScopePromotions, promotion);

    /// <summary>
    /// Runs one local mutation pass as the only outbound side effect in flight; the fresh-snapshot
    /// hook (quiescing outbound mutations) runs first, inside the same turn.
    /// </summary>
    public static Task<T> RunLocalOutboundMutationSideEffectAsync<T>(Func<Task<T>> pass, Func<CancellationToken, Task>? beforeFreshSnapshot = null, CancellationToken cancellationToken = default)
        => CoordinateAsync(OutboundSideEffects, async () =>
        {
            if (beforeFreshSnapshot is not null) await beforeFreshSnapshot(cancellationToken);
            return await pass();
        });

    private static async Task<T> CoordinateAsync<T>(SemaphoreSlim turn, Func<Task<T>> work)
    {
        await turn.WaitAsync();
        try
        {
            return await work();
        }
        finally
        {
            turn.Release();
        }
    }

    public static UploadCapacityDecision UploadCapacityDecisionSnapshot() => UploadCapacityDecision.Current();

    /// <summary>Holds restage attempts for the folder for the given minutes (a restage that needs attention is not retried at once).</summary>
    public static void SetRestageAttemptOrBlockedBackoff(string folderId, int minutes)
        => RestageBackoffUntil[folderId] = DateTimeOffset.UtcNow.AddMinutes(minutes);

    /// <summary>When restage may be attempted again for the folder; null when it is not held.</summary>
    public static DateTimeOffset? RestageAttemptAllowedAfter(string folderId)
        => RestageBackoffUntil.TryGetValue(folderId, out var until) && until > DateTimeOffset.UtcNow ? until : null;

    /// <summary>A committed partition reset drops the folder's persisted connection context from the cache directory.</summary>
    public static void ClearDurableStateForPartitionResetCommit(string? cachePath)
    {
        if (string.IsNullOrWhiteSpace(cachePath)) return;
        var path = Path.Combine(cachePath, LocalConnectionContext.FileName);
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Removes what an interrupted partition reset left in the working tree: the staging directory
    /// and inbound/copy temporaries. Throws when one of them cannot be removed.
    /// </summary>
    public static void ReconcilePartitionResetWorkingTreeArtifacts(string rootFolder)
    {
        var current = "";
        try
        {
            current = Path.Combine(rootFolder, ".fp-staging");
            FolderScopedRecursivePathDeletion.DeleteExisting(current);
            if (!Directory.Exists(rootFolder)) return;
            var serviceDirectory = SyncPathSafety.ResolveServiceDirectoryPath(rootFolder);
            foreach (var file in Directory.EnumerateFiles(rootFolder, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint }))
            {
                if (file.StartsWith(serviceDirectory, StringComparison.Ordinal)
                    || !WorkingTreeStagingPrefixes.Any(prefix => Path.GetFileName(file).StartsWith(prefix, StringComparison.Ordinal))) continue;
                current = file;
                File.Delete(file);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new PartitionResetStagingPreflightException("Partition reset staging could not be repaired: " + Path.GetFileName(current), ex);
        }
    }
}
