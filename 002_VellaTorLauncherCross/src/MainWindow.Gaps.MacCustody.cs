using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// The macOS own-key custody generation staged but not yet activated.
public partial class MainWindow
{
    /// <summary>Set once a generation is staged, so a failure or a later disarm can abort it; null when none is pending.</summary>
    private MacOwnKeyPreparedGeneration? _macCustodyPendingGeneration;

    /// <summary>The restart armed for this process, kept until it is aborted or the window closes.</summary>
    private MacCustodyPendingRestart? _macCustodyPendingRestart;

    /// <summary>The account's enrolled partitions for a device (null when unreadable); replaceable in tests.</summary>
    private Func<string, string, IReadOnlyList<MacOwnKeyRetirement.EnrolledPartition>?> _owedMacEnrollments =
        (accountId, deviceId) => MacOwnKeyRetirement.EnrolledPartitions(LauncherRuntimeOptions.GetVellaTorPath(), deviceId, accountId);

    /// <summary>The enrolled partitions read for the outgoing account before a teardown retires them.</summary>
    private (string AccountId, IReadOnlyList<MacOwnKeyRetirement.EnrolledPartition>? Partitions)? _macTeardownOwedSnapshot;
}
