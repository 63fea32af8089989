using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// The live effect of a setting that applies the moment it changes.
public partial class MainWindow
{
    /// <summary>The Settings page's immediate switches reach their saves here, and its browse readout the serving state.</summary>
    private void WireImmediateSettingRequests()
    {
        _settingsView.ImmediateSettingRequested = SaveImmediateSettingAsync;
        _settingsView.SharedFolderBrowseRequested = ApplySharedFolderBrowseAsync;
        _settingsView.SharePresenceChangeRequested = ApplySharePresenceFromSettingsAsync;
        _settingsView.SharedFoldersServedNow = SharedFoldersServedNow;
    }

    /// <summary>
    /// Saves one immediate setting for the account generation of the toggle, then applies its
    /// effect; false (the switch rolls back) when the save did not land or the account moved on.
    /// </summary>
    private async Task<bool> SaveImmediateSettingAsync(ImmediateSetting setting, bool value)
    {
        var save = new ImmediateSettingSave
        {
            window = this, generation = _accountGeneration.Capture(), setting = setting,
            seed = ImmediateSettingsSeed(), requested = value,
        };
        return await save.EnqueueSaveAsync() && save.IsStillCurrent() && await save.ApplyEffectAsync(value);
    }

    /// <summary>
    /// Error reporting switches telemetry and analytics; start at login repairs the login item
    /// (off the UI thread) and shows a supervisor give-up if it reports one. False while the
    /// window closes.
    /// </summary>
    private async Task<bool> ApplyImmediateSettingEffectAsync(ImmediateSetting setting, bool value)
    {
        if (_isClosing) return false;
        if (setting == ImmediateSetting.ErrorReporting)
        {
            _errorReportingEnabled = value;
            Telemetry.SetEnabled(value);
            ProductAnalytics.SetEnabled(value);
            return true;
        }
        _startAtLoginEnabled = value;
        var giveUp = await Task.Run(() => StartupRegistration.Apply(value));
        if (_isClosing) return false;
        ShowSupervisorGiveUpBannerIfNeeded(giveUp);
        return true;
    }
}
