using System.Security.Cryptography;
using System.Text;
using VellaTor.Core.Paths;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// The stages of a rebind commit: the picked root becomes the folder's working root, its agent
// moves there, the entry is activated, and the folder's keys are confirmed.
public partial class MainWindow
{
    private AgentRuntimeController AgentRuntimeController =>
        new(_folderRunner ?? throw new InvalidOperationException("Folder agents are not running in this window."));

    private FolderKeyBootstrapPass FolderKeyBootstrap => new(this);

    /// <summary>The account ids this device currently acts for: the verified user and the stored one.</summary>
    private IReadOnlyCollection<string> _currentUserIds =>
        new[] { _verifiedUserId, _settingsService.Raw?.UserId, _auth.ReadAccountSession()?.OwnerUserId }
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id!.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToArray();

    /// <summary>The root a rebind is placing the folder at; null when no placement is pending.</summary>
    private string? FolderRoute(string folderId) => FolderServiceBinding.CandidateRoot(folderId);

    /// <summary>A folder named in telemetry without its id: a short hash of it.</summary>
    private static string FolderAnchor(string folderId) =>
        "folder#" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(folderId)))[..12].ToLowerInvariant();

    /// <summary>
    /// Makes the pending placement root the folder's working root: it must still be readable and
    /// name the folder; its service directory is brought to the current name; then the folder's
    /// sync-check proof (made for the old root) is dropped.
    /// </summary>
    private async Task<bool> ReconcileWorkingRootAndBootstrapThenInvalidationAsync(string folderId, bool emitSuccessDiagnostic)
    {
        var root = FolderRoute(folderId);
        if (root is null) return false;
        var readable = await FolderPathAccessProbe.Shared.RunAsync(
            root, FolderPathAccessProbe.ProbeDirectoryReadability, TimeSpan.FromSeconds(2),
            timeoutResult: false, reason: "rebind-working-root");
        if (!readable.Result
            || !string.Equals(FolderServiceBinding.ReadBoundFolderId(root), folderId, StringComparison.Ordinal))
        {
            DiagLog.Fail("REBIND", "working-root", readable.State.ToString());
            return false;
        }
        SyncPathSafety.MigrateServiceDirectoryIfNeeded(root);
        InvalidateSyncCheckProof(folderId);
        if (emitSuccessDiagnostic)
            DiagLog.Ok("REBIND", $"working root reconciled {FolderAnchor(folderId)}");
        return true;
    }

    /// <summary>Waits (bounded) for an uncertain agent hand-over to settle at the root; true once accepted.</summary>
    private async Task<bool> WaitForUncertainAgentStartAsync(string folderId, string expectedRoot)
    {
        var deadline = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(10);
        while (!_isClosing)
        {
            var result = await AgentRuntimeController.ConfirmAcceptedFolderResultAsync(
                FolderRoute, AgentCommandResult.Uncertain, folderId, expectedRoot);
            if (result == AgentCommandResult.Accepted) return true;
            if (result != AgentCommandResult.Uncertain || DateTimeOffset.UtcNow >= deadline) return false;
            await Task.Delay(TimeSpan.FromMilliseconds(250));
        }
        return false;
    }

    /// <summary>
    /// Puts the folder's entry on its accepted placement root in place of <paramref name="existing"/>
    /// (at its old position when it is still there); null when no placement is pending or the
    /// entry is gone.
    /// </summary>
    private FolderEntry? ActivateRootCandidateForAcceptedPlacement(
        string folderId, int originalIndex, FolderEntry existing, bool folderWasKnownLive)
    {
        var root = FolderRoute(folderId);
        if (root is null) return null;
        var index = originalIndex >= 0 && originalIndex < _folders.Count && ReferenceEquals(_folders[originalIndex], existing)
            ? originalIndex
            : _folders.IndexOf(existing);
        if (index < 0) return null;
        var activated = existing with { LocalPath = root, RootMissingParked = false, RootEstablished = true };
        _folders[index] = activated;
        FolderServiceBinding.ForgetCandidate(folderId, root);
        _folderRunner?.NoteFolderPath(folderId, root);
        // A folder the relay listed as live before the rebind stays known as live.
        if (folderWasKnownLive) _knownLiveServerFolderIds.Add(folderId);
        return activated;
    }

    /// <summary>Work begun under the old root's E2E lifecycle is fenced off; true while a fresh lifecycle is live.</summary>
    private Task<bool> TransitionPersistedFolderE2eLifecycleForCommit()
    {
        AdvanceFolderE2eLifecycle();
        return Task.FromResult(!_isClosing && !CaptureFolderE2eLifecycleToken().IsCancellationRequested);
    }

    private Task<bool> SaveFolderRecordsAsyncForCommit() => SaveSettingsVerifiedAsync();

    /// <summary>
    /// One folder-key maintenance pass for the signed-in account, awaited to its end; null when no
    /// account session is stored. The answer is the folders whose key is now installed.
    /// </summary>
    private async Task<IReadOnlySet<string>?> TryLoadFolderKeysAsync(string accessToken)
    {
        var session = _auth.ReadAccountSession();
        if (session is null || string.IsNullOrWhiteSpace(accessToken))
            return null;
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var pass = MaintainFolderKeyEnvelopesAsync(
            RelayEndpointResolver.ResolveApiBaseUrl(session.ServerUrl ?? _auth.ServerUrl), accessToken, done);
        await Task.WhenAny(pass, done.Task);
        return InstalledFolderKeyIds();
    }

    /// <summary>This device's folders whose key the key store holds.</summary>
    private IReadOnlySet<string> InstalledFolderKeyIds()
    {
        var store = _folderKeyStore ??= FolderKeyStore.Create();
        return _folders
            .Select(folder => folder.FolderId)
            .Where(id => store.ReadFolderKey(id).State == SecureStoreState.Found)
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>An early folder-key refresh for a rebind: the keys decided for this device are imported now.</summary>
    private sealed class FolderKeyBootstrapPass(MainWindow window)
    {
        /// <summary>
        /// Runs a key pass for the account (one of <paramref name="candidateUserIds"/>) and throws
        /// when any of <paramref name="acceptableFolderIds"/> still has no key afterwards.
        /// </summary>
        public async Task RefreshAndAcceptDecidedOffersAsync(
            string accessToken, IReadOnlyCollection<string> acceptableFolderIds, IReadOnlyCollection<string> candidateUserIds)
        {
            var owner = window._auth.ReadAccountSession()?.OwnerUserId?.Trim();
            if (owner is null || !candidateUserIds.Contains(owner, StringComparer.Ordinal))
                throw new InvalidOperationException("The account changed before the folder-key refresh.");
            var installed = await window.TryLoadFolderKeysAsync(accessToken)
                ?? throw new InvalidOperationException("The session changed before the folder-key refresh.");
            var missing = acceptableFolderIds.Count(id => !installed.Contains(id));
            if (missing > 0)
                throw new InvalidOperationException($"{missing} folder key(s) not yet granted to this device.");
        }
    }
}
