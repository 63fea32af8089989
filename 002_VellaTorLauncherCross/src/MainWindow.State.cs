using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Threading;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.FolderSharing;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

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

    // Rows and refresh state each transfer source last committed for the current identity.
    private readonly TransferSourceSnapshot<ShareLinkSummary> _shareLinkSource = new();
    private readonly TransferSourceSnapshot<TransferViewModel> _manualTransferSource = new();
    private readonly TransferSourceSnapshot<TransferViewModel> _clipboardTransferSource = new();

    private readonly PostCheckoutPlanSyncPolicy _postCheckoutPlanSync = new();
    private readonly PresenceFactStore _presenceFacts = new();
    private readonly PresencePollSchedule _presencePollSchedule = new();
    private readonly SharedFolderBrowseListener _sharedFolderBrowse = new();
    private readonly LocalContactOfferRecalls _localContactOfferRecalls = new();
    private readonly ContactClipboardSharedRetrySchedule _contactClipboardSharedRetry = new();
    private readonly ContactKeyConfirmationLedger _contactKeyConfirmations = new();
    private readonly DeviceWithoutE2eHoldWatch _deviceWithoutE2eHoldWatch = new();
    private readonly FolderGoneNoticeGate _folderGoneNoticeGate = new();

    // Timers that run only while something asked for a tick.
    private readonly OnDemandTimerGate _transferUiGate = new();
    private readonly OnDemandTimerGate _logFlushGate = new();

    // Copy buttons whose label flips to "Copied" and back.
    private readonly CopyLabelGate _copyCommandGate = new();
    private readonly CopyLabelGate _desktopCopyCommandGate = new();
    private readonly CopyLabelGate _desktopCopyAddressGate = new();

    // Diagnostics reported once per episode or state.
    private readonly ManualTransferPollEpisodes _manualPollEpisodes = new();
    private readonly DiagNoticeEpisode _contactCapabilityUnreadableEpisode = new();
    private readonly DiagNoticeEpisode _relayProbeUnknownEpisode = new();
    private readonly DiagNoticeSet _contactClipboardUnavailableNotices = new();
    private readonly DeviceStatusLogGate _deviceStatusLog = new();
    private readonly DeviceStatusLogGate _contactsStatusLog = new();

    // Folder, offer and transfer ids with work in flight or already reported.
    private readonly HashSet<string> _foldersBeingAdded = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _pendingFolderRebinds = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _agentRearmLoops = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _pendingSingleFolderAgentRefreshes = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _folderStatusLatchCleared = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _optOutRefusalsReported = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _ackedFolderKeyEnvelopes = new(StringComparer.Ordinal);
    private readonly HashSet<string> _contactClipboardStorageUnavailableOffers = new(StringComparer.Ordinal);
    private readonly HashSet<string> _contactBatchAccepting = new(StringComparer.Ordinal);
    private readonly HashSet<string> _autoReceiveInFlight = new(StringComparer.Ordinal);

    // Cancellation of the current run of each background operation; a new run swaps its source in.
    private CancellationTokenSource? _targetedClipboardSendCts;
    private CancellationTokenSource? _deviceRefreshCts;
    private CancellationTokenSource? _ownDeviceKeyApprovalPoll;
    private CancellationTokenSource _folderKeyMaintenanceCts = new();
    private CancellationTokenSource _folderE2eLifecycleCts = new();

    private readonly object _receiveFailureLock = new();
    private DateTimeOffset? _transfersLoadingSinceUtc;
    // -1 until the account's device count is first known.
    private int _lastKnownDeviceCount = -1;
    private string? _pendingRevokeDeviceName;
    private string? _pendingJoinApprovalFingerprint;
    private string? _joinTimedOutInviteId;
    // The account generation and access token a join's device identity was last validated on.
    private (long Generation, string? AccessToken)? _joinIdentityValidatedOn;

    // Controls found inside other views once they are built.
    private ScrollViewer? _logScrollViewer;
    private Button? _publicIpHomeButton;
    private TextBlock? _publicIpHomeText;
}
