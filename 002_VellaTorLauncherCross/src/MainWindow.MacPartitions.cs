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

    /// <summary>Retries the linked-account store merges still owed (created on first need, UI thread).</summary>
    private OwedMergeRetryScheduler? _owedLinkedMergeScheduler;

    /// <summary>The keychain partition last found without a readable own key, so idle polling does not rescan it.</summary>
    private string? _autoReadableMacCustodyCheckedPartition;
}
