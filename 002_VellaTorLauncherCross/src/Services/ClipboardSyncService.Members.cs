using Avalonia.Input;
using Avalonia.Threading;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService
{
    /// <summary>
    /// Stops the tick and automatic runs (Disable also cancels ready maintenance), then drops the
    /// long-poll request, its pending response and the HTTP clients. The long-poll client is only
    /// ever released here.
    /// </summary>
    public void Dispose()
    {
        if (Dispatcher.UIThread.CheckAccess()) _timer.Stop();
        else Dispatcher.UIThread.Post(_timer.Stop);
        Disable();
        CancelLongPollWake(disposing: true);
        _httpClient.Dispose();
        _maintenanceHttpClient.Dispose();
    }

    /// <summary>The configured relay (the auth service reads it from the settings).</summary>
    private string ServerUrl => _auth.ServerUrl;

    private string SettingsDeviceId => _settings.Raw?.DeviceId ?? string.Empty;

    private string ConfiguredUserId => _settings.Raw?.UserId ?? string.Empty;

    private string ApiToken => _settings.Raw?.Token ?? string.Empty;

    /// <summary>
    /// The device id clipboard events carry for this install: the one resolved from the session
    /// once registration ran, otherwise the configured one.
    /// </summary>
    private string DeviceId => string.IsNullOrWhiteSpace(_effectiveDeviceId) ? SettingsDeviceId : _effectiveDeviceId;

    /// <summary>The folder id of the active folder (for diagnostics); empty when none is configured there.</summary>
    private string ActiveFolderId =>
        _settings.Raw?.Folders?.FirstOrDefault(folder =>
            string.Equals(folder.LocalPath, _auth.ActiveFolderPath, StringComparison.OrdinalIgnoreCase))?.FolderId ?? string.Empty;

    private string ResolveEffectiveDeviceId(AgentAuthSessionFile? session) => ResolveSessionDeviceId(session);

    internal sealed partial record ClipboardCaptureWitness
    {
        // Backing fields of the explicit BorrowedData/IsolatedText properties, seeded from the
        // positional parameters so the constructor keeps what the caller captured.
        private IAsyncDataTransfer _borrowedData = BorrowedData!;
        private string _isolatedText = IsolatedText!;
    }
}
