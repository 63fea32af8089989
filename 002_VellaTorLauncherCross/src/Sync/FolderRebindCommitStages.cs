namespace VellaTor.Launcher.Cross.Sync;

internal enum FolderRebindCommitStatus
{
    /// <summary>Every stage passed; the rebind is proven.</summary>
    Committed,
    /// <summary>The account or transfer context moved on; the binding is kept for recovery.</summary>
    Superseded,
    /// <summary>The root is live in memory but its lifecycle, record or keys are not yet confirmed.</summary>
    Retained,
    /// <summary>A stage before activation failed; the binding rolls back.</summary>
    Failed,
}

internal sealed record FolderRebindCommitResult(FolderRebindCommitStatus Status, Exception? Error = null);

/// <summary>
/// Runs the stages of a folder rebind commit in order. Before in-memory activation a failure fails
/// the commit; from activation on, the root is live and a failure leaves it retained.
/// </summary>
internal static class FolderRebindCommitStages
{
    public static async Task<FolderRebindCommitResult> RunAsync(
        Func<Task<bool>> reconcileRoot,
        Func<Task<bool>> earlyKeyRefresh,
        Func<Task<bool>> adoptAgent,
        Func<bool> useRoot,
        Func<bool> activate,
        Func<Task<bool>> transitionLifecycle,
        Func<Task<bool>> saveRecords,
        Func<Task<bool>> keyHydrationReceipt)
    {
        var activated = false;
        try
        {
            if (!await reconcileRoot().ConfigureAwait(true))
                return new(FolderRebindCommitStatus.Failed);
            // A failed early refresh is left to the later normal key refresh.
            await earlyKeyRefresh().ConfigureAwait(true);
            if (!await adoptAgent().ConfigureAwait(true))
                return new(FolderRebindCommitStatus.Failed);
            if (!useRoot())
                return new(FolderRebindCommitStatus.Superseded);
            if (!activate())
                return new(FolderRebindCommitStatus.Failed);
            activated = true;
            if (!await transitionLifecycle().ConfigureAwait(true)
                || !await saveRecords().ConfigureAwait(true)
                || !await keyHydrationReceipt().ConfigureAwait(true))
            {
                return new(FolderRebindCommitStatus.Retained);
            }
            return new(FolderRebindCommitStatus.Committed);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return new(activated ? FolderRebindCommitStatus.Retained : FolderRebindCommitStatus.Failed, ex);
        }
    }
}
