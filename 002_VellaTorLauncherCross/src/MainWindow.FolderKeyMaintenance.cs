using System.Threading;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// Folder-key maintenance passes: their gate, the grant backoff and the device key publication.
public partial class MainWindow
{
    private readonly object _folderKeyMaintenanceGate = new();
    private readonly FolderKeyGrantBackoff _folderKeyGrantBackoff = new();
    private readonly DeviceE2ePublicationState _deviceE2ePublication = new();

    /// <summary>
    /// The agent session still names the owner captured when the pass began (both may be none).
    /// The read is bounded like the capture, so a slow agent reads as no owner.
    /// </summary>
    private async Task<bool> IsAgentOwnerStillCurrentAsync(string? capturedAgentOwnerUserId, CancellationToken cancellationToken)
    {
        if (_isClosing || cancellationToken.IsCancellationRequested) return false;
        var current = (await _auth.ReadAgentAuthSessionAsync(
            TimeSpan.FromMilliseconds(500),
            cancellationToken,
            "device-e2e-agent-owner-check",
            false))?.OwnerUserId;
        return string.Equals(
            string.IsNullOrWhiteSpace(current) ? null : current.Trim(),
            string.IsNullOrWhiteSpace(capturedAgentOwnerUserId) ? null : capturedAgentOwnerUserId.Trim(),
            StringComparison.Ordinal);
    }
}
