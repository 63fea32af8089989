using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

// One file sent to a device or contact through the manual send path.
public partial class MainWindow
{
    /// <summary>A retry passes the earlier attempt's client transfer id, so the relay resumes it; a new send mints one.</summary>
    private Task SendFileToTargetAsync(string filePath, string fileName, ManualSendTarget target, string? clientTransferId = null, string? note = null) =>
        SendManualFileAsync(filePath, fileName, target, clientTransferId ?? Guid.NewGuid().ToString("N"), note ?? string.Empty);

    /// <summary>Runs apply on the UI thread only while the transfer context is still current, so a late callback never paints another account's view.</summary>
    private void WhenContext(TransferOperationContext context, Action apply) =>
        RunOnUiThread(() =>
        {
            if (IsCurrentTransferContext(context)) apply();
        });
}
