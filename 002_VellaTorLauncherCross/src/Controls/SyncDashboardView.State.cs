using Avalonia.Controls;

namespace VellaTor.Launcher.Cross.Controls;

// State the window pushes into the Home view; styles read it through pseudo-classes.
public partial class SyncDashboardView
{
    private bool _logsExpanded;

    /// <summary>Raised when the log panel's expanded state changes.</summary>
    internal event EventHandler<bool>? LogsExpandedChanged;

    /// <summary>Sets the log panel's expanded state; a change is announced to listeners.</summary>
    internal void ApplyLogsExpanded(bool expanded)
    {
        if (_logsExpanded == expanded) return;
        _logsExpanded = expanded;
        PseudoClasses.Set(":logs-expanded", expanded);
        LogsExpandedChanged?.Invoke(this, expanded);
    }

    /// <summary>Shows the clipboard master switch as on or off without raising a toggle.</summary>
    internal void SetClipboardMasterVisual(bool enabled) => PseudoClasses.Set(":clipboard-on", enabled);

    /// <summary>Marks clipboard registration as stopped on this device.</summary>
    internal void SetClipboardRegistrationStopped(bool stopped) => PseudoClasses.Set(":clipboard-stopped", stopped);
}
