using Avalonia.Threading;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using static VellaTor.Launcher.Cross.State.LauncherState;

namespace VellaTor.Launcher.Cross;

/// <summary>Own folder-key handoffs at activation, pending folder sessions and the surfaces a session fan-out refreshes.</summary>
public partial class MainWindow
{
    private PendingFolderSessionRecovery? _pendingFolderSessionRecoveryCore;

    /// <summary>Seeds the account session into eligible folders that still have none; none once closing.</summary>
    private PendingFolderSessionRecovery? _pendingFolderSessionRecovery
        => _pendingFolderSessionRecoveryCore ?? (_isClosing ? null : _pendingFolderSessionRecoveryCore = new(RecoverPendingFolderSessions));

    private void RecoverPendingFolderSessions(long generation, IReadOnlyCollection<string> folderPaths)
    {
        var account = _auth.ReadAccountSession();
        if (account is null || string.IsNullOrWhiteSpace(account.OwnerUserId))
            return;
        foreach (var path in folderPaths)
        {
            if (_isClosing || !_accountGeneration.IsCurrent(generation))
                return;
            var probe = FolderPathAccessProbe.Shared.RunBounded(path, p => _auth.ReadAgentAuthSession(p), TimeSpan.FromSeconds(1.5));
            if (probe.State != FolderPathProbeState.Succeeded || probe.Value is not null)
                continue;
            var written = _auth.WriteAgentAuthSession(
                account.AccessToken, account.AccessTokenExpiresAtUtc, account.RefreshToken, account.RefreshTokenExpiresAtUtc,
                explicitFolderPath: path, deviceId: account.DeviceId, ownerUserId: account.OwnerUserId,
                persistAsAccountPrincipal: false, scheduleRecovery: false, serverUrl: account.ServerUrl);
            DiagLog.Step("AUTH", $"pending folder session {(written ? "seeded" : "not seeded")}");
        }
    }

    /// <summary>Shows the permission-blocked state on every folder whose root the system refuses or stalls on.</summary>
    private Task PresentSyncPermissionSurfacesAsync() => Dispatcher.UIThread.InvokeAsync(() =>
    {
        foreach (var folder in _folders.Where(folder => !string.IsNullOrWhiteSpace(folder.LocalPath)
                     && FolderPathAccessProbe.Shared.IsBlockedByPermissionOrStall(folder.LocalPath)).ToArray())
            ApplyTccFolderPermissionBlocked(folder);
    }).GetTask();

    /// <summary>Folder owners changed: the contact list, which shows who shares each folder, is read again.</summary>
    private Task RefreshContactSyncOwnerAssociationsAsync()
        => Dispatcher.UIThread.InvokeAsync(() => RefreshContactsAsync());

    /// <summary>A folder needs a rejoin: the account's key-recovery status is redrawn.</summary>
    private Task RefreshAccountRecoverySurfacesAsync() => Dispatcher.UIThread.InvokeAsync(RefreshEncryptionRecoveryStatus).GetTask();

    /// <summary>Transfers moved to this account by a rejoin are picked up again by the batch recovery.</summary>
    private Task RecoverRehomedTransfersAsync() => RecoverBatchSendsAsync(forceHistory: true, observeNow: false, refreshHistory: true);

    /// <summary>The targets whose stored owner is this owner or none (folders of other accounts get no handoff).</summary>
    private IReadOnlyList<(string? FolderId, string LocalPath)> FilterHandoffTargetsForCurrentOwnerBindings(
        IReadOnlyList<(string FolderId, string LocalPath)> targets, string owner, Func<string, string> wrappedKeyPath)
        => targets.Where(target => StoredFolderOwner(target.FolderId) is not { } stored
                                   || string.Equals(stored, owner, StringComparison.OrdinalIgnoreCase))
            .Select(target => ((string?)target.FolderId, target.LocalPath))
            .ToArray();

    /// <summary>
    /// The targets bound to this owner: stored under it, or stored under none with a wrapped key
    /// of this profile for the folder.
    /// </summary>
    private IReadOnlyList<(string FolderId, string LocalPath)> FilterHandoffTargetsForOwnerBindingScope(
        IReadOnlyList<(string FolderId, string LocalPath)> targets, string owner, Func<string, string> wrappedKeyPath)
        => targets.Where(target => StoredFolderOwner(target.FolderId) is { } stored
                ? string.Equals(stored, owner, StringComparison.OrdinalIgnoreCase)
                : File.Exists(wrappedKeyPath(target.FolderId)))
            .ToArray();

    private string? StoredFolderOwner(string folderId)
        => _settingsService.Raw?.Folders?.FirstOrDefault(folder => string.Equals(folder.FolderId.Trim(), folderId.Trim(), StringComparison.OrdinalIgnoreCase))
            ?.OwnerUserId is { Length: > 0 } owner ? owner.Trim() : null;

    /// <summary>
    /// Writes this device's own key handoff for a folder bound to <paramref name="owner"/>, from the
    /// stored folder key. A folder whose key is not here yet, whose binding moved, or whose relay
    /// is no longer the configured one is left for a later activation.
    /// </summary>
    private async Task PrepareFolderHandoffWithRecoveryAsync(
        string folderId,
        string localPath,
        string owner,
        FolderOwnerBindingState bindingState,
        string device,
        MacOwnKeyBinding? sourceBinding,
        bool macCustody,
        string selectedRelay)
    {
        if (string.IsNullOrWhiteSpace(folderId) || bindingState != FolderOwnerBindingState.Current)
            return;
        if (macCustody && sourceBinding?.IsValid != true)
        {
            DiagLog.Warn("E2E", $"folder-key handoff paused: no valid custody binding folder={folderId}");
            return;
        }
        var key = await Task.Run(() => _folderKeyStore.ReadFolderKey(folderId));
        if (key.State != SecureStoreState.Found)
        {
            DiagLog.Step("E2E", $"folder-key handoff waits for the key folder={folderId} state={key.State}");
            return;
        }
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (_isClosing || GetConfiguredUserId() != owner || ResolveAgentLaunchDeviceId() != device
                || !SameConfiguredRelay(ServerUrlTextBox.Text, selectedRelay))
                return;
            try
            {
                WriteGlobalFolderKeyHandoff(folderId, key.Value!);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                // The next activation writes it again.
                DiagLog.Warn("E2E", $"folder-key handoff not written folder={folderId} path={localPath}: {ex.GetType().Name}");
            }
        });
    }
}

/// <summary>Whether activation work begun under one start request and lifecycle may still run.</summary>
internal static class FolderActivationBindingPolicy
{
    public static bool MayWork(long startEpoch, long currentEpoch, CancellationToken lifecycle, CancellationToken currentLifecycle)
        => startEpoch == currentEpoch && lifecycle == currentLifecycle && !currentLifecycle.IsCancellationRequested;
}

/// <summary>
/// Folders waiting for a session, for one account generation. A request runs the recovery once
/// for the eligible paths; a request that comes while it runs makes it run once more.
/// </summary>
internal sealed class PendingFolderSessionRecovery(Action<long, IReadOnlyCollection<string>> recover) : IDisposable
{
    private readonly object _gate = new();
    private long _generation = -1;
    private string[] _eligible = [];
    private bool _running;
    private bool _rerun;
    private bool _disposed;

    public void UpdateEligibility(long generation, IEnumerable<string> folderPaths)
    {
        var paths = folderPaths.Where(path => path.Length > 0).Distinct(StringComparer.Ordinal).ToArray();
        lock (_gate)
        {
            _generation = generation;
            _eligible = paths;
        }
    }

    public void Request(long generation)
    {
        lock (_gate)
        {
            if (_disposed || generation != _generation || _eligible.Length == 0)
                return;
            if (_running)
            {
                _rerun = true;
                return;
            }
            _running = true;
        }
        _ = Task.Run(() => RunAsync(generation));
    }

    private void RunAsync(long generation)
    {
        while (true)
        {
            string[] paths;
            lock (_gate)
            {
                if (_disposed || generation != _generation)
                {
                    _running = false;
                    return;
                }
                paths = _eligible;
                _rerun = false;
            }
            try
            {
                recover(generation, paths);
            }
            catch (Exception ex)
            {
                DiagLog.Warn("AUTH", "pending folder session recovery failed: " + ex.GetType().Name);
            }
            lock (_gate)
            {
                if (!_rerun)
                {
                    _running = false;
                    return;
                }
            }
        }
    }

    public void Dispose()
    {
        lock (_gate) _disposed = true;
    }
}
