/*
 * Runs the settings view's interactions: switching among five tab panels, checking the server URL
 * as it is typed, and tying browse-root status and the received-folder watch to the view's
 * lifetime. Tab clicks go to SelectSettingsTab, which stores the choice in _selectedSettingsTab
 * and shows one panel. Browse-root status is redrawn on root edits, timer ticks and the Check
 * again button. The received-folder watch runs only while the view is attached and visible.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Controls;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// The position in this array is the index that each tab button selects (a numeric Tag here, or
    /// the window's tab name list for a named Tag), so reordering entries changes which panel a
    /// button opens.
    /// </summary>
    private (ToggleButton Button, Control Panel)[] SettingsTabs() => new[]
    {
        (SettingsTabAccountButton, SettingsTabAccountPanel),
        (SettingsTabGeneralButton, SettingsTabGeneralPanel),
        (SettingsTabSyncButton, SettingsTabSyncPanel),
        (SettingsTabRemoteButton, SettingsTabRemotePanel),
        (SettingsTabAdvancedButton, (Control)SettingsTabAdvancedPanel),
    };

    public void SelectSettingsTab(int index)
    {
        var tabs = SettingsTabs();
        // An out-of-range index falls back to the first tab, so 7 with five tabs opens Account.
        if (index < 0 || index >= tabs.Length) index = 0;
        _selectedSettingsTab = index;
        for (var i = 0; i < tabs.Length; i++)
        {
            // Setting every button, not only the new one, means re-clicking the active tab leaves
            // it checked instead of none selected.
            tabs[i].Button.IsChecked = i == index;
            tabs[i].Panel.IsVisible = i == index;
        }
    }

    private void SettingsTabClicked(object? sender, RoutedEventArgs e)
    {
        // Only a numeric string Tag is handled here, so Tag "2" opens Sync and other tags are
        // ignored.
        if (sender is ToggleButton btn && btn.Tag is string tag && int.TryParse(tag, out var idx))
            SelectSettingsTab(idx);
    }

    private void RefreshServerUrlValidation()
    {
        // The normalized URL is thrown away; the message is shown only when normalization fails.
        ServerUrlValidationText.IsVisible = !ServerUrlResolution.TryNormalizeBaseUrl(
            ServerUrlTextBox.Text, out _);
    }

    private void ServerUrlTextBox_TextChanged(object? sender, TextChangedEventArgs e)
        => RefreshServerUrlValidation();

    private void ServerUrlTextBox_LostFocus(object? sender, RoutedEventArgs e)
        => RefreshServerUrlValidation();

    private void BrowseRootsTextBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // A new edit clears the earlier rejected pick so the status reflects the current text.
        _browseRootSelectionRejected = false;
        RenderBrowseRootStatus();
    }

    private void Field_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only text edits refresh the save bar.
        if (e.Property == TextBox.TextProperty)
            UpdateSaveBar();
    }

    private void BrowseStatusTimer_Tick(object? sender, EventArgs e)
        => RenderBrowseRootStatus();

    // "Check again" probes the approved roots now, as the status timer does each second.
    private void RecheckBrowseRootsClicked(object? sender, RoutedEventArgs e)
        => RenderBrowseRootStatus();

    private void SettingsView_AttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        => SyncBrowseStatusTimer();

    /// <summary>
    /// Stopping on detach keeps the timer from probing roots for an off-screen view.
    /// </summary>
    private void SettingsView_DetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        => _browseStatusTimer.Stop();

    private void SettingsView_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == IsVisibleProperty)
            SyncBrowseStatusTimer();
    }

    private void UserControl_AttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        AttachCodeDrivenText();
        // Watch only while visible; PropertyChanged covers later visibility changes.
        if (IsVisible)
            StartReceivedFolderWatch();
    }

    private void UserControl_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs change)
    {
        if (change.Property != IsVisibleProperty)
            return;
        // Visibility can change before the view is in a visual tree, so VisualRoot must also be
        // set before watching starts.
        if (IsVisible && VisualRoot != null)
            StartReceivedFolderWatch();
        else
            StopReceivedFolderWatch();
    }

    private void UserControl_DetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        DetachCodeDrivenText();
        StopReceivedFolderWatch();
    }
}
