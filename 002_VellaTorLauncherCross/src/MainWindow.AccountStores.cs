using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// Account local store custody around the folder Agents: the teardown seam and the resume after a park.
public partial class MainWindow
{
    // Retires this account's macOS key partition at teardown; a seam so teardown can run without one.
    private Func<LauncherSettings, string, bool?> _retireMacPartitionForTeardown = RetireMacPartitionForTeardown;

    /// <summary>
    /// A store notice meant for whoever uses the window next: with <paramref name="preferAfterDialogs"/>
    /// false it is not bound to the account, so a switch does not drop it.
    /// </summary>
    internal void ShowToastAfterModals(string title, string message, bool preferAfterDialogs, string? key) =>
        ShowToastAfterModals(title, message, accountSpecific: preferAfterDialogs, key: key);

    /// <summary>
    /// Starts the folder Agents again after a custody park paused them, unless the account moved on,
    /// the user stopped sync, or a switch hold remains. <paramref name="snapshot"/> logs the runner state after.
    /// </summary>
    private async Task ResumeParkedAccountAgentsAfterCustodyPark(long generation, bool snapshot)
    {
        if (_isClosing || _signOutInProgress || _accountStoreSwitchHold || !_accountGeneration.IsCurrent(generation))
            return;
        var url = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        var token = string.IsNullOrWhiteSpace(url)
            ? null
            : _auth.GetAccountAccessTokenForRelay(RelayEndpointResolver.ResolveApiBaseUrl(url));
        if (!_syncStoppedByUser && _folders.Count > 0 && !string.IsNullOrWhiteSpace(token))
        {
            StartAgentsForDiscoveredFolders(token);
            if (_discoveredFolderStartTask is { } start) await start;
        }
        if (!_accountGeneration.IsCurrent(generation)) return;
        if (CustodyParkResumeLeftSyncStopped(_syncStoppedByUser, _isClosing, _signOutInProgress,
                CustodyResumeAgentsRunningOrStarting(), _folders.Count, _accountStoreSwitchHold, accountChanged: false))
        {
            DiagLog.Warn("AGENT", "custody park resume left folder sync stopped");
            AppendUserLog("Folder sync did not resume after this account's local stores moved; start sync to resume.");
        }
        if (snapshot)
            DiagLog.Step("AGENT", $"custody park resume running={_folderRunner.IsRunning} pending={_folderRunner.HasPendingStart}");
    }
}
