using VellaTor.Core.Sync;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Moves a folder's agent onto the root a rebind is placing the folder at. The folder id the
/// binding wrote in that root's service directory is the authoritative proof: a placement counts
/// as accepted once the root names the folder and no agent of the folder runs at another root.
/// <c>route</c> gives the folder's pending placement root (null when none is current).
/// </summary>
internal sealed class AgentRuntimeController(FolderRunnerService runner)
{
    /// <summary>Stops the folder's agent running at another root, then checks the placement.</summary>
    public async Task<AgentCommandResult> AcceptProvisionalFolderIdIfCurrentAsync(
        Func<string, string?> route, string folderId)
    {
        var root = route(folderId);
        if (root is null
            || !string.Equals(FolderServiceBinding.ReadBoundFolderId(root), folderId, StringComparison.Ordinal))
            return AgentCommandResult.Rejected;
        var running = runner.RunningPathFor(folderId);
        if (running is not null && !SameRoot(running, root))
            await runner.StopAsync(folderId, "rebind", allowJoinTimeout: true).ConfigureAwait(true);
        return Check(route, folderId, root);
    }

    /// <summary>
    /// Re-reads a placement that was not accepted outright: the agent may have taken the root
    /// after the call gave up. The proof must name <paramref name="expectedRoot"/>.
    /// </summary>
    public Task<AgentCommandResult> ConfirmAcceptedFolderResultAsync(
        Func<string, string?> route, AgentCommandResult result, string folderId, string expectedRoot)
        => Task.FromResult(result == AgentCommandResult.Accepted
            ? result
            : Check(route, folderId, expectedRoot));

    private AgentCommandResult Check(Func<string, string?> route, string folderId, string expectedRoot)
    {
        var root = route(folderId);
        if (root is null || !SameRoot(root, expectedRoot)
            || !string.Equals(FolderServiceBinding.ReadBoundFolderId(expectedRoot), folderId, StringComparison.Ordinal))
            return AgentCommandResult.Rejected;
        // An agent still running at the old root has not let go yet.
        var running = runner.RunningPathFor(folderId);
        return running is null || SameRoot(running, expectedRoot)
            ? AgentCommandResult.Accepted
            : AgentCommandResult.Uncertain;
    }

    private static bool SameRoot(string left, string right)
        => SyncRootOverlapPolicy.Classify(left, right) == SyncRootRelation.SamePath;
}
