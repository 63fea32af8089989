using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// Where owed macOS keychain partition retirements and the legacy key owner are recorded.
public partial class MainWindow
{
    private readonly object _macPartitionOwedGate = new();
    private readonly string _macPartitionOwedPath = MacPartitionRetireOwedRecord.DefaultPath;
    private readonly string _legacyKeyOwnerRecordPath = LegacyAccountKeyOwnerRecord.DefaultPath;
}
