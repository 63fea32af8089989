using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// Folder-key and own-device-grant bookkeeping.
public partial class MainWindow
{
    private readonly PendingFolderKeyImports _pendingFolderKeys =
        new(LauncherRuntimeOptions.GetVellaTorPath("pending-folder-keys.json"));

    private readonly DeviceFolderOptOutStore _deviceFolderOptOuts =
        new(LauncherRuntimeOptions.GetVellaTorPath("device-folder-opt-outs.json"));

    // Binding-scoped keys of held folder-key acks already settled with the relay.
    private readonly HashSet<string> _settledHeldFolderKeyAcks = new(StringComparer.Ordinal);

    // Binding-scoped stall keys already reported once.
    private readonly HashSet<string> _reportedStalledFolderKeyGrants = new(StringComparer.Ordinal);

    // Binding-scoped folders known to have end-to-end encryption on at the server.
    private readonly HashSet<string> _folderE2eKnownEnabled = new(StringComparer.Ordinal);

    // 1 while the automatic own-device grant (or its import) runs.
    private int _autoOwnDeviceGrantInFlight;
    private int _autoOwnDeviceGrantImportInFlight;

    // UTC ticks of the last roster pass that tried automatic own-device grants.
    private long _lastAutoOwnDeviceGrantRosterTicks;

    // The message when own keys are gone and no other device can restore them.
    private const string NoRecoverySourceKey = "ContactSecurity_NoRecoverySource";

    // The custody partition found holding a non-keyless device, so it is not probed again.
    private string? _autoKeylessMacCustodyNonKeylessPartition;

    // Secure-store reads made by own-key operations; created on first use.
    private SecureStoreReadMonitor? _ownKeyOperationReads;
}
