/*
 * Commits the error-reporting and start-at-login checkboxes as soon as they are clicked, through
 * the `ImmediateSettingRequested` delegate, instead of waiting for Save. Only one commit runs at a
 * time, and `PendingImmediateSettingChange` tracks it; Save and Revert check the same task. While
 * a commit runs, these checkboxes and the Save, Revert and recheck buttons are disabled. A
 * finished commit updates the committed value or rolls the checkbox back. The result is ignored if
 * `_immediateSettingsVersion` changed in the meantime.
 */
namespace VellaTor.Launcher.Cross.Controls;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using VellaTor.Launcher.Cross.Services;
using Telemetry = VellaTor.Core.Diagnostics.Telemetry;
using CoreLoc = VellaTor.Core.Localization.Loc;

public partial class SettingsView
{
    /// <summary>
    /// A true result means the setting was committed; false, a thrown exception or no handler at
    /// all all count as a failure.
    /// </summary>
    internal System.Func<ImmediateSetting, bool, System.Threading.Tasks.Task<bool>>? ImmediateSettingRequested { get; set; }
    internal System.Threading.Tasks.Task PendingImmediateSettingChange { get; private set; } = System.Threading.Tasks.Task.CompletedTask;
    internal string CommittedServerUrl => _loadedServerUrl;
    internal string CommittedToken => _loadedToken;
    internal string CommittedPollSeconds => _loadedPollSeconds;
    private void SetImmediateSettingChecks()
    {
        // Suppression keeps these writes from re-entering `ImmediateSettingCheckBoxChanged`; the
        // finally block clears it even if a write throws.
        _suppressImmediateSettingChange = true;
        try
        {
            ErrorReportingCheckBox.IsChecked = _loadedErrorReportingEnabled;
            StartAtLoginCheckBox.IsChecked = _loadedStartAtLoginEnabled;
            // SharedFolderBrowseCheckBox is deliberately not here: it is committed
            // on Save with the other page settings and reverted by Revert.
        }
        finally
        {
            _suppressImmediateSettingChange = false;
        }
    }

    private void ImmediateSettingCheckBoxChanged(object? sender, RoutedEventArgs e)
    {
        if (_suppressImmediateSettingChange) return;
        if (!PendingImmediateSettingChange.IsCompleted)
        {
            // A click during a pending commit is undone by putting the boxes back to their
            // committed values.
            SetImmediateSettingChecks();
            return;
        }
        // Any sender other than the error-reporting box is taken as the start-at-login box.
        var setting = sender == ErrorReportingCheckBox
            ? ImmediateSetting.ErrorReporting
            : ImmediateSetting.StartAtLogin;
        var requested = ((CheckBox)sender!).IsChecked == true;
        var committed = setting == ImmediateSetting.ErrorReporting
            ? _loadedErrorReportingEnabled
            : _loadedStartAtLoginEnabled;
        // A click that lands back on the committed value starts no commit.
        if (requested == committed) return;
        PendingImmediateSettingChange = CommitImmediateSettingAsync(setting, requested);
    }
    private async Task CommitImmediateSettingAsync(ImmediateSetting setting, bool value)
    {
        // A snapshot of the version, compared in the finally block, to tell whether the loaded
        // settings were replaced during the await.
        var version = _immediateSettingsVersion;
        var error = setting == ImmediateSetting.ErrorReporting
            ? ErrorReportingSaveErrorText
            : StartAtLoginSaveErrorText;
        error.IsVisible = false;
        SetImmediateSettingBusy(true);
        var saved = false;
        try
        {
            // With no handler the pattern fails and `saved` stays false without awaiting anything.
            saved = ImmediateSettingRequested is
                { } handler && await handler(setting, value);
            if (!saved && ImmediateSettingRequested is null)
                Telemetry.CaptureNotice(
                    "Immediate settings handler is unavailable.",
                    "settings",
                    "settings-immediate-handler-unavailable");
        }
        catch (Exception ex)
        {
            Telemetry.CaptureNotice(
                "Immediate settings failed: " + ex.GetType().Name,
                "settings",
                "settings-immediate-handler-failed");
        }
        finally
        {
            // If the loaded settings were replaced while this was in flight, the
            // result no longer applies to what the view shows.
            if (version == _immediateSettingsVersion)
            {
                // A setting that did not commit rolls back to the last committed
                // value, so the control never shows a state the save did not reach.
                if (saved)
                {
                    if (setting == ImmediateSetting.ErrorReporting)
                        _loadedErrorReportingEnabled = value;
                    else _loadedStartAtLoginEnabled = value;
                }
                SetImmediateSettingChecks();
                error.IsVisible = !saved;
            }
            // The busy state is cleared even when the result was discarded as stale.
            SetImmediateSettingBusy(false);
        }
    }
    private void SetImmediateSettingBusy(bool busy)
    {
        ErrorReportingCheckBox.IsEnabled = !busy;
        StartAtLoginCheckBox.IsEnabled = !busy;
        SharedFolderBrowseCheckBox.IsEnabled = !busy;
        SaveButton.IsEnabled = !busy;
        RevertButton.IsEnabled = !busy;
        RecheckBrowseRootsButton.IsEnabled = !busy;
        ImmediateSettingsBusyText.IsVisible = busy;
    }
    public event System.EventHandler? QuitRequested;
    private void QuitClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => QuitRequested?.Invoke(this, System.EventArgs.Empty);
}
