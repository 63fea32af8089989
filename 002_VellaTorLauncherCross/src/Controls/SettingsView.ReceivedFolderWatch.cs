/*
 * Shows a warning under the received-folder field. It is cleared for an empty or default path and
 * shows a "temporary" notice for a folder that is not allowed. Any other path gets a delayed
 * existence probe. At most one check is live: each update cancels the previous token source, and a
 * result is dropped unless its source is still the current one. A five-second timer rechecks
 * quietly while the view is visible.
 */
namespace VellaTor.Launcher.Cross.Controls;

using Avalonia.Controls;
using Avalonia.Threading;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using CoreLoc = VellaTor.Core.Localization.Loc;

public partial class SettingsView
{
    private void StartReceivedFolderWatch()
    {
        if (_receivedFolderWatchTimer == null)
        {
            // The timer is created once and reused by later starts.
            _receivedFolderWatchTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _receivedFolderWatchTimer.Tick += ReceivedFolderWatchTick;
        }

        UpdateReceivedFolderWarning();
        _receivedFolderWatchTimer.Start();
    }

    private void ReceivedFolderWatchTick(object? sender, EventArgs e)
    {
        // Ticks do nothing while the view is hidden or a check is still running; a timer recheck
        // never shows the "checking" text.
        if (IsEffectivelyVisible && _receivedFolderWarningCheck == null) UpdateReceivedFolderWarning(false);
    }

    private void StopReceivedFolderWatch()
    {
        _receivedFolderWatchTimer?.Stop();
        var check = _receivedFolderWarningCheck;
        // The field is cleared before cancelling, so the cancelled task's finally block sees it is
        // no longer current.
        _receivedFolderWarningCheck = null;
        check?.Cancel();
    }

    private void ReceivedFolderTextChanged(object? sender, TextChangedEventArgs e)
    {
        // A changed path is checked again.
        UpdateReceivedFolderWarning();
    }

    private void UpdateReceivedFolderWarning(bool showChecking = true)
    {
        // There is nothing to update while the warning control is null.
        if (ReceivedFolderWarningText is null) return;
        var pending = _receivedFolderWarningCheck;
        _receivedFolderWarningCheck = null;
        pending?.Cancel();
        var text = (ReceivedFolderTextBox.Text ?? "").Trim();
        if (text.Length == 0 || string.Equals(text, LauncherHelpers.GetDefaultReceivedFolder(), StringComparison.Ordinal))
        {
            ShowReceivedFolderWarning(null);
            return;
        }
        // A folder that is not allowed is shown as such and not probed.
        if (!ReceivedFolderSafety.IsAllowed(text, LauncherRuntimeOptions.HasIsolatedQaStorage))
        {
            ShowReceivedFolderWarning("Settings_ReceivedFolderTemporary");
            return;
        }
        // Stored as the current check; only this source's task may show a result.
        var check = new CancellationTokenSource();
        _receivedFolderWarningCheck = check;
        // When a warning is already on screen a recheck stays silent; otherwise
        // show that a check is in progress.
        if (showChecking && !ReceivedFolderWarningText.IsVisible)
        {
            ShowReceivedFolderWarning("Settings_ReceivedFolderChecking");
        }
        // The probe may block on a slow file system, so it runs off the UI thread.
        _ = CheckReceivedFolderWarningAsync(text, check);
    }

    private async Task CheckReceivedFolderWarningAsync(string path, CancellationTokenSource check)
    {
        try
        {
            // Each edit cancels the previous check, so the probe starts only after 300 ms without
            // a further change.
            await Task.Delay(300, check.Token);
            var exists = await ReceivedFolderSafety.ExistsAsync(path, TimeSpan.FromSeconds(2), check.Token);
            // A newer check has taken over, so this result is discarded.
            if (!ReferenceEquals(_receivedFolderWarningCheck, check)) return;
            if (exists is true)
            {
                ShowReceivedFolderWarning(null);
                return;
            }
            // For example, a missing folder that equals the committed path shows "missing", a
            // missing new path shows "will create", and an unknown (null) probe result shows
            // "check unavailable".
            var key = exists == false
                ? (string.Equals(path, _loadedReceivedFolder, StringComparison.Ordinal)
                    ? "Settings_ReceivedFolderMissing"
                    : "Settings_ReceivedFolderWillCreate")
                : "Settings_ReceivedFolderCheckUnavailable";
            ShowReceivedFolderWarning(key);
        }
        catch (OperationCanceledException) { }
        finally
        {
            // The shared field is cleared only if no newer check has replaced it; the token source
            // is always disposed here.
            if (ReferenceEquals(_receivedFolderWarningCheck, check)) _receivedFolderWarningCheck = null;
            check.Dispose();
        }
    }

    private void ShowReceivedFolderWarning(string? key)
    {
        ReceivedFolderWarningText.Text = key == null ? "" : CoreLoc.T(key);
        ReceivedFolderWarningText.IsVisible = key != null;
    }
}
