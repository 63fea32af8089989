using System.Diagnostics;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Paths;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// The signed-out end of the account: sign-out, and the local tail after an account deletion.
public partial class MainWindow
{
    // Started when a relay shutdown is expected; null when none is being watched.
    private Stopwatch? _relayShutdownWatch;
    private bool _relayShutdownWasSignedIn;

    /// <summary>Signs this device out of the account: the one sign-out pipeline every route shares.</summary>
    private Task PerformSignOutAsync() => HandleSignOutClickAsync();

    /// <summary>
    /// This device holds the account's key lifecycle: the process with own-key custody (every launcher
    /// off macOS). A revoke that makes it one owes the replacement key delivery.
    /// </summary>
    private bool IsKeyLifecycleOwner => MacOwnKeyCustody.IsCurrentProcessCustody();

    /// <summary>Starts timing the shutdown the relay reports, and notes whether an account was signed in.</summary>
    private void ExpectRelayShutdownReport()
    {
        _relayShutdownWasSignedIn = IsSignedIn;
        _relayShutdownWatch = Stopwatch.StartNew();
        DiagLog.Step("AUTH", $"relay shutdown expected signedIn={_relayShutdownWasSignedIn}");
    }

    /// <summary>Logs how the signed-out shutdown ended once its tail has run.</summary>
    private void FinishSignedOutShutdownSummary()
    {
        var watch = _relayShutdownWatch;
        _relayShutdownWatch = null;
        if (watch is null) return;
        var agentsLeft = _folderRunner.IsRunning || _folderRunner.HasPendingStart;
        DiagLog.Step("AUTH",
            $"signed-out shutdown finished ms={watch.ElapsedMilliseconds} signedInBefore={_relayShutdownWasSignedIn} agentsLeft={agentsLeft} signedIn={IsSignedIn}");
    }

    /// <summary>Waits until no folder operation (rename, deletion) holds any folder.</summary>
    private async Task WaitForAllFolderOperationsUnblockedAsync()
    {
        while (_folderOperations.HasActive)
            await Task.Delay(100);
    }

    /// <summary>
    /// Releases the per-folder Agent locks left by the Agents that have exited, so the next session's
    /// Agent is not refused. A lock still held by a live process is left alone.
    /// </summary>
    private bool TryReleaseAgentMutex()
    {
        var released = true;
        foreach (var folder in _folders.ToList())
        {
            if (string.IsNullOrWhiteSpace(folder.LocalPath)) continue;
            var lockPath = Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(folder.LocalPath), "state", "agent.lock");
            try
            {
                if (!File.Exists(lockPath)) continue;
                using (new FileStream(lockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                File.Delete(lockPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                released = false;
                DiagLog.Warn("AGENT", "agent lock still held after exit: " + ex.GetType().Name);
            }
        }
        return released;
    }

    /// <summary>Enables the sync controls for the state the runner is in now.</summary>
    private void ApplyControlStates()
    {
        ApplyFolderOperationStates();
        RefreshSyncUiTruth();
    }

    /// <summary>Drops the account session and its identity from the window.</summary>
    private void SetSignedOut()
    {
        _auth.ClearAccountSession();
        _settingsView.ClearToken();
        _verifiedUserId = null;
        _accountEmail = null;
        _lastAccountLinkInvite = null;
        _settingsView.ShowSignedOutIdentity();
        OnboardingOverlay.IsVisible = true;
        SyncSignInViewProps(OnboardingSignInView);
        UpdateEmailReminderBanner();
    }

    /// <summary>Clears what the signed-out account left: folders, their sessions, stores and roster.</summary>
    private void CleanupAfterSignOut()
    {
        // The deleted account's folders are parked under it (as the account teardown parks them), so
        // a new account's starter folder is placed beside them, not on their local state.
        _signedOutFolderBindings = AccountTeardownSettings.ParkDeletedAccountFolders(
            _signedOutFolderBindings, _settingsService.Raw?.UserId, _folders);
        PublishLeavingAccountFolderMask();
        foreach (var folder in _folders)
            _auth.ClearFolderAuthSessions(folder.LocalPath);
        _folders.Clear();
        ParkAccountLocalStores();
        _remoteDesktopPreferences.Clear();
        _contactsFolderId = null;
        RefreshFolderViewModels();
        ClearDeviceRoster();
        _manualSendView.ResetForSignOut();
        ForgetDeliveryReceiptsForAccountChange();
        SaveSettingsWithEmailSkipped(false);
    }
}
