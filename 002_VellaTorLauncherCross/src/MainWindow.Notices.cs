using VellaTor.Core.Sync;
using Avalonia.Threading;

namespace VellaTor.Launcher.Cross;

// Short notices and the relay-reachability reading the banners share.
public partial class MainWindow
{
    private string? _lastToastMessage;

    /// <summary>
    /// A one-line notice in the toast strip (no card), logged like any toast; it clears itself
    /// after a few seconds unless a newer notice replaced it.
    /// </summary>
    private void ShowBriefToast(string message)
    {
        _lastToastMessage = message;
        NotificationToastMessage.Text = message;
        NotificationToastMessage.IsVisible = true;
        AppendLog(message);
        DispatcherTimer.RunOnce(() =>
        {
            if (!ReferenceEquals(_lastToastMessage, message)) return;
            _lastToastMessage = null;
            NotificationToastMessage.Text = string.Empty;
            NotificationToastMessage.IsVisible = false;
        }, TimeSpan.FromSeconds(4));
    }

    /// <summary>The relay reads as unreachable from this device's folder reports and latest account poll.</summary>
    private bool CurrentDeviceServerUnreachable() =>
        IsDeviceServerUnreachable(
            CurrentReachabilityReports(),
            IsSyncUiUnavailable
                ? null
                : _deviceReachability.Read(CaptureDevicePresentationContext(), DateTimeOffset.UtcNow));

    /// <summary>The latest status report of each folder on screen (folders without one are skipped).</summary>
    private IReadOnlyCollection<SyncStatusReport> CurrentReachabilityReports() =>
        _folderViewModels
            .Select(vm => _lastStatusByFolder.GetValueOrDefault(vm.FolderId))
            .OfType<SyncStatusReport>()
            .ToArray();
}
