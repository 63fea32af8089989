using Avalonia.Threading;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// Settings sections refreshed from current state when a settings tab is chosen. Each is posted at
// most once per dispatcher turn, however many clicks arrive before it runs.
public partial class MainWindow
{
    private readonly HashSet<string> _pendingSettingsInits = new(StringComparer.Ordinal);

    private void ScheduleSettingsInit(string section, Action init)
    {
        if (!_pendingSettingsInits.Add(section)) return;
        Dispatcher.UIThread.Post(() =>
        {
            _pendingSettingsInits.Remove(section);
            if (!_isClosing && _settingsView is not null) init();
        }, DispatcherPriority.Background);
    }

    // Where received payloads land: a folder changed outside the page (for example by a save
    // elsewhere) becomes the page's committed folder.
    private void SchedulePayloadSettingsInit() => ScheduleSettingsInit("payload", () =>
    {
        if (!string.Equals(_settingsView.CommittedReceivedFolder, _receivedFolder ?? string.Empty, StringComparison.Ordinal))
            _settingsView.MarkReceivedFolderSaved(_receivedFolder);
    });

    // The paired devices, painted from the cached list.
    private void SchedulePairHostsSettingsInit() => ScheduleSettingsInit("pair-hosts", RefreshDevicesView);

    private void ScheduleAppSettingsInit() => ScheduleSettingsInit("app", () =>
    {
        _settingsView.UpdateDeviceName(DisplayDeviceName);
        _settingsView.UpdateProfileName(ResolveOwnProfileName());
    });

    private void ScheduleContactClipboardPreferenceLoad() =>
        ScheduleSettingsInit("contact-clipboard", () => _ = LoadContactClipboardSetupAsync());

    /// <summary>Reads whether this relay offers contact clipboard (cached answers are reused until they expire).</summary>
    private Task LoadContactClipboardSetupAsync() =>
        RefreshContactSendCapabilityAsync(
            RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/')));
}
