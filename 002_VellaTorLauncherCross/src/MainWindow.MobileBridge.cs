using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// The mobile sync bridge and foreground sync around a change of folder key material (a device
// revoke, an account deletion). This build has no mobile companion to bridge to, so applying the
// bridge state always settles on "off": nothing here starts a bridge.
public partial class MainWindow
{
    /// <summary>The running mobile sync bridge; null while none runs.</summary>
    private IDisposable? _mobileSyncBridge;

    /// <summary>Brings the bridge to its state, off in this build, dropping cached keys when asked.</summary>
    private Task ApplyMobileBridgeStateAsync(bool verifyLocalRoute, bool probeExternalAccess, bool resumePairing,
        bool clearKeysWhenDisabled)
    {
        DiagLog.Step("MOBILE-BRIDGE", $"apply off verifyLocalRoute={verifyLocalRoute} probeExternal={probeExternalAccess} resumePairing={resumePairing}");
        Interlocked.Exchange(ref _mobileSyncBridge, null)?.Dispose();
        if (clearKeysWhenDisabled) _folderKeyStore?.ClearCachedKeys();
        return Task.CompletedTask;
    }

    /// <summary>Stops the bridges that hold folder keys (the mobile bridge and the relay forward) so new key material is not served by old ones.</summary>
    private Task StopTrayBridgesForFolderKeyMaterialChangeAsync()
    {
        Interlocked.Exchange(ref _mobileSyncBridge, null)?.Dispose();
        RelayPortForwardService.Instance.Stop();
        return Task.CompletedTask;
    }

    /// <summary>Stops the folder Agents and waits for them to exit; false when one is still alive after the join timeout.</summary>
    private async Task<bool> StopForegroundSyncForTransferReadinessChangeAsync()
    {
        if (!_folderRunner.IsRunning && !_folderRunner.HasPendingStart) return true;
        _folderRunner.StopProcesses(stopSyncAfter: false, cancelPendingStart: true);
        return await _folderRunner.WaitForExitAsync(FolderRunnerService.StopJoinTimeout);
    }

    /// <summary>Starts the Agents again from the saved settings when the stop owed a restart.</summary>
    private async Task RestartForegroundSyncForTransferReadinessChangeAsync(bool restart)
    {
        if (!restart || _isClosing) return;
        await StartAgentsFromCurrentSettings("transfer-readiness-change");
    }
}
