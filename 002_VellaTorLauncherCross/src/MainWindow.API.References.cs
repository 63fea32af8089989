/*
 * Reacts to an account-session change by refreshing sync, account, device-coherence and shell-menu
 * UI unless the window is closing, and snapshots the trimmed relay base URL, verified user id,
 * device id and account generation as a transfer context.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    void OnAccountSessionUiObserved()
    {
        if (_isClosing) return;
        RefreshSyncUiTruth();
        RefreshAccountStatus();
        UpdateThisDeviceCoherence();
        QueueShellMenuRefresh();
    }

    TransferOperationContext CaptureDevicePresentationContext() =>
        new TransferOperationContext(
            RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/')),
            string.IsNullOrWhiteSpace(_verifiedUserId) ? null : _verifiedUserId.Trim(),
            _deviceId ?? string.Empty,
            _accountGeneration.Capture());
}
