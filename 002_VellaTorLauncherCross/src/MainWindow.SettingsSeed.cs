namespace VellaTor.Launcher.Cross;

// Settings built from the window when none were loaded yet.
public partial class MainWindow
{
    /// <summary>
    /// The window's current settings as one record, under the same e-mail-skipped and backup-nudge
    /// rules as a normal save; used when a save has no stored record to start from.
    /// </summary>
    private LauncherSettings ImmediateSettingsSeed() =>
        CaptureSettingsRecord(
            string.IsNullOrEmpty(_verifiedUserId) && (_settingsService.Raw?.EmailSkipped ?? false),
            _settingsService.Raw?.BackupNudgeDismissed ?? false);
}
