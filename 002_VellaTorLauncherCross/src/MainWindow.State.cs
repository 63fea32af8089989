using System.Collections.ObjectModel;
using Avalonia.Threading;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross;

// More window state the code-behind parts share (see MainWindow.Fields.cs); each type follows
// how the parts use the field.
public partial class MainWindow
{
    // Account devices as the Devices page lists them (reconciled by device id).
    private readonly ObservableCollection<DeviceViewModel> _devices = new();
    private readonly List<LogEntryViewModel> _logEntries = new();
    private readonly List<LogEntryViewModel> _diagnosticLogEntries = new();
    private readonly ObservableCollection<IncomingTransferViewModel> _incomingTransfers = new();
    private List<ServerFolderBinding> _serverBindings = new();

    // Offer, batch and join-request ids this session already acted on.
    private readonly HashSet<string> _contactBatchDecided = new(StringComparer.Ordinal);
    private readonly HashSet<string> _contactClipboardSharedReceiving = new(StringComparer.Ordinal);
    private readonly HashSet<string> _contactClipboardSecurityHold = new(StringComparer.Ordinal);
    private readonly HashSet<string> _contactClipboardAuthoritativeSafetyStatus = new(StringComparer.Ordinal);
    private readonly HashSet<string> _autoShownJoinRequestIds = new(StringComparer.Ordinal);
    private readonly Dictionary<string, TransferViewModel> _contactClipboardSentRows = new(StringComparer.Ordinal);

    // Per-folder state keyed by folder id.
    private readonly Dictionary<string, DateTimeOffset> _folderDiagnosisDeadlineByFolder = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _rootBindingRefusals = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, RemoteDesktopPreferenceCacheEntry> _remoteDesktopPreferences = new(StringComparer.OrdinalIgnoreCase);
    private DispatcherTimer? _folderDiagnosisDeadlineTimer;

    private FolderKeyStore? _folderKeyStore;
    private readonly FolderKeyRecoveryTracker _folderKeyRecovery = new();
    private readonly FolderKeyOfferWatch _folderKeyOfferWatch = new();
    private readonly OutstandingDeliveryReceipts _outstandingDeliveryReceipts = new();
    private readonly PendingJoinPollingOwner _pendingJoinPollingOwner = new();
    private readonly OwnDeviceKeySessionState _ownDeviceKeySession = new();
    private PlanState? _planState;
    private ManualSendRequest? _lastManualSendRequest;

    // Folders parked for accounts that signed out, and folders stopped on this device.
    private List<AccountFolderBinding> _signedOutFolderBindings = new();
    private List<StoppedFolderBinding> _stoppedFolderBindings = new();

    private IReadOnlyList<PendingJoinRequest> _pendingJoinRequests = Array.Empty<PendingJoinRequest>();
    private Task<StartupFolderSessionPreparation.Result>? _startupFolderPreparation;
    private RemoteDesktopBridgeSession? _remoteDesktopBridgeSession;
    private RemoteDesktopBridgeSession? _remoteAccessCommandBridgeSession;
    private TransferRefreshSources _lastFetchedTransferSources = TransferRefreshSources.NothingAskedYet;
    private TransferOperationContext? _contactClipboardIncomingOwner;
    // Re-evaluated on each paint so the managed remote-desktop status follows the UI language.
    private Func<string> _managedRemoteDesktopSetupStatusSource = () => string.Empty;
    private readonly Dictionary<string, DateTimeOffset> _lastStatusReceivedUtcByFolder = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ContactClipboardSecuritySnapshot> _contactClipboardSecurity = new(StringComparer.Ordinal);
}
