namespace VellaTor.Launcher.Cross;

// The Settings page's requests reach the window's handlers.
public partial class MainWindow
{
    private void WireSettingsViewEvents()
    {
        var view = _settingsView;
        view.ReceivedFolderOpenFailed += OnSettingsOpenFolderFailed;
        view.SettingsSaved += OnSettingsSaved;
        view.DeleteAccountRequested += OnDeleteAccountRequested;
        view.StartOverRequested += OnStartOverRequested;
        view.SignOutRequested += OnSignOutRequested;
        view.UseLinkRequested += (_, _) => OpenSignInDialog(preferLink: true);
        view.AddEmailRequested += OnSettingsSignInRequested;
        view.ProfileNameSaveRequested += OnProfileNameSaveRequested;
        view.DeviceNameSaveRequested += OnDeviceNameSaveRequested;
        view.ReceivedFolderChosen += OnReceivedFolderPicked;
        view.RemoteAccessToggled += OnRemoteAccessToggled;
        view.CheckSyncStatusRequested += OnCheckSyncStatusRequested;
        view.ResetContactKeysRequested += OnResetContactKeysRequested;
        WireImmediateSettingRequests();
    }
}
