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
        // The in-app card keeps clear of the Save bar: placed again once the bar's layout settles.
        view.SaveBarVisibilityChanged += OnUploadPillLayoutUpdated;
        // A reverted page drops the typed received folder a save is still checking.
        view.Reverted += (_, _) => SupersedeTypedReceivedFolderCheck();
        foreach (var name in SettingsTabNames)
            FindSettingsControl<Avalonia.Controls.Primitives.ToggleButton>($"SettingsTab{name}Button").Click += OnSettingsTabClicked;
        WireImmediateSettingRequests();
    }
}
