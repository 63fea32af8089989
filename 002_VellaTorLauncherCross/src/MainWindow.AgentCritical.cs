using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// The folder-level signal an agent line carries.
public partial class MainWindow
{
    /// <summary>RootMissing, DiskFull or CloudPlaceholder when the event's line says so; None for any other line.</summary>
    private static FolderStatusSignal CriticalSignalOf(AgentUiEvent item) =>
        item.Line is { } line
        && ClassifyFolderLine(line) is var signal
        && signal is FolderStatusSignal.RootMissing or FolderStatusSignal.DiskFull or FolderStatusSignal.CloudPlaceholder
            ? signal
            : FolderStatusSignal.None;
}
