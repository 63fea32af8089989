using VellaTor.Launcher.Cross.Controls;

namespace VellaTor.Launcher.Cross;

// Settings tabs a refused save reveals, and the agent restart a settings change asks for.
public partial class MainWindow
{
    private const int GeneralTab = SettingsView.GeneralTab;
    // Server URL and poll interval live on the Sync tab; the shared-folder roots on the Remote tab.
    private const int NetworkTab = SettingsView.SyncTab;
    private const int ChangesTab = SettingsView.SyncTab;
    private const int BrowseTab = SettingsView.RemoteTab;

    /// <summary>Restarts running agents with the committed settings; <paramref name="unavailableNotice"/> is shown when they cannot be.</summary>
    private Task RestartAgentsForSettingsChange(string phase, string reason, string unavailableNotice) =>
        StartAgentsFromCurrentSettings(reason, unavailableNotice, phase);
}
