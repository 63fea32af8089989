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

    /// <summary>How an owed partition stands now (fingerprint, device, listed slots), with its owner when active; replaceable in tests.</summary>
    private Func<string, string, IReadOnlyCollection<string>?, (MacOwnKeyRetirement.OwedEnrollment, MacOwnKeyBinding?)> _classifyOwedMacPartition =
        (fingerprint, deviceId, _) => MacOwnKeyRetirement.Classify(LauncherRuntimeOptions.GetVellaTorPath(), fingerprint, deviceId);

    /// <summary>Retires owed partitions (fingerprints, device, still-owed check, listed slots); the retired fingerprints or null.</summary>
    private Func<IReadOnlyList<string>, string, Func<string, bool>, Func<string, IReadOnlyCollection<string>?>, IReadOnlyList<string>?> _retireOwedMacPartitions =
        (fingerprints, deviceId, stillOwed, slotsOf) =>
            MacOwnKeyRetirement.RetireOwed(LauncherRuntimeOptions.GetVellaTorPath(), fingerprints, deviceId, stillOwed, slotsOf);

    /// <summary>Empties a returning account's active partition in place (owner, device, listed slots); true when done.</summary>
    private Func<MacOwnKeyBinding, string, IReadOnlyCollection<string>?, bool> _scrubReturningMacPartition =
        (owner, deviceId, slots) => MacOwnKeyRetirement.ScrubInPlace(LauncherRuntimeOptions.GetVellaTorPath(), owner, deviceId, slots);
}
