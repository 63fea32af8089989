using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// The settings page's selected tab, by the tag of its tab button.
public partial class MainWindow
{
    // The settings view's tabs in its own order; a tab's position is the index SelectSettingsTab takes.
    private static readonly string[] SettingsTabNames = { "Account", "General", "Sync", "Remote", "Advanced" };

    /// <summary>The selected settings tab's tag ("account", "general", "sync", "remote", "advanced").</summary>
    private string SettingsTab { get; set; } = "account";

    private bool IsSettingsOpen => Shell?.CurrentRoute == "settings";

    // -1 for a tag with no tab of its own (for example "clipboard"): the tabs then stay as they are.
    private int SettingsTabIndex => Array.FindIndex(SettingsTabNames,
        name => string.Equals(name, SettingsTab, StringComparison.OrdinalIgnoreCase));

    private void UpdateSettingsSelectedButtons()
    {
        var selected = SettingsTabIndex;
        if (selected < 0 || _settingsView is null) return;
        for (var i = 0; i < SettingsTabNames.Length; i++)
            FindSettingsControl<ToggleButton>($"SettingsTab{SettingsTabNames[i]}Button").IsChecked = i == selected;
    }

    private void UpdateSettingsContent()
    {
        var selected = SettingsTabIndex;
        if (selected >= 0) _settingsView?.SelectSettingsTab(selected);
    }

    /// <summary>Shows where received content lands while the received-folder box is empty.</summary>
    private void UpdateIncomingFolderDisplay()
    {
        if (_settingsView is null) return;
        FindSettingsControl<TextBox>("ReceivedFolderTextBox").Watermark =
            FolderContentDestinationResolver.Instance.Resolve(_settingsService.Raw?.ReceivedFolder).Path;
    }

    /// <summary>Checks for a desktop update now, so the advanced tab shows a current answer.</summary>
    private Task RefreshDesktopUpdateStateAsync()
        => _updateChecker is { } checker ? checker.CheckForUpdateAsync() : Task.CompletedTask;
}
