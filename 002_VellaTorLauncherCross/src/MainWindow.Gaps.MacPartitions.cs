using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// Where owed macOS keychain partition retirements and the legacy key owner are recorded, and the
// account-store custody park waiting for a surviving agent.
public partial class MainWindow
{
    private readonly object _macPartitionOwedGate = new();
    private readonly string _macPartitionOwedPath = MacPartitionRetireOwedRecord.DefaultPath;
    private readonly string _legacyKeyOwnerRecordPath = LegacyAccountKeyOwnerRecord.DefaultPath;

    /// <summary>The newest arguments of a custody park deferred until a surviving agent exits.</summary>
    private (string? UserId, string? SessionOwnerBefore, long Generation) _custodyParkRetry;
}
