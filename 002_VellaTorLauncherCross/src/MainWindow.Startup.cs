using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// The window's construction and the small members the start path leans on.
public partial class MainWindow
{
    // Shell routes: the Tag of each AppShell nav button.
    internal const string HomeRoute = "home";
    internal const string SendRoute = "send";
    internal const string TransfersRoute = "transfers";
    internal const string FolderUpdatesRoute = "folders";
    internal const string ContactsRoute = "people";

    /// <summary>The relay a fresh install talks to until Settings names another (the local stand-in).</summary>
    internal const string DefaultServerUrl = "http://127.0.0.1:5080";

    /// <summary>
    /// The exclude patterns a fresh install fills in (';'-separated, on top of the agent's
    /// built-in list): partial browser downloads and Office lock files.
    /// </summary>
    internal const string DefaultExcludePatterns = "*.part;*.crdownload;~$*";

    /// <summary>The sign-in status shown when the relay refuses this app version.</summary>
    private const string TooOldStatusResource = "SignIn_Status_ClientTooOld";

    /// <summary>Longest device or folder name accepted, in UTF-16 code units after trimming.</summary>
    internal const int MaxNameLength = 64;

    /// <summary>Lines kept in each log list, and lines the log view renders at once.</summary>
    private const int MaxLogLines = 2000;
    private const int MaxRenderedLogLines = 500;

    /// <summary>The share-link expiry preselected in the dialog; one of <see cref="ShareLinkExpiryHourOptions"/>.</summary>
    internal const int ShareLinkDefaultExpiryHours = 24;

    private readonly SettingsService _settingsService;
    private readonly ClipboardSyncService _clipboardSync;
    private EscapeLayer[]? _escapeLayers;
    private readonly Dictionary<NotificationCategory, long> _heldCardTokens = new();
    private NotificationCategory? _inAppCardCategory;
    private readonly SemaphoreSlim _transfersRefreshGate = new(1, 1);
    private readonly TransfersRerunRequest _transfersRerun = new();
    private readonly SemaphoreSlim _ensureDefaultFolderGate = new(1, 1);

    /// <param name="healthCheck">The relay health probe's network leg (production: <see cref="CheckServerHealthAsync"/>).</param>
    /// <param name="auth">The token service; null builds the one over this profile's account-session.json.</param>
    internal MainWindow(
        Func<string, TimeSpan, Task<ServerHealthCheckResult>> healthCheck,
        AuthTokenService? auth)
    {
        HealthCheckAsync = healthCheck;
        var profile = LauncherRuntimeOptions.GetAppDataFolder();
        _settingsService = ServiceLocator.GetOptional<ISettingsService>() as SettingsService
            ?? new SettingsService(Path.Combine(profile, "launcher-settings.json"));
        _settingsPath = _settingsService.Path;
        _auth = auth ?? new AuthTokenService(
            _settingsService,
            Path.Combine(profile, "account-session.json"),
            line => { DiagLog.Step("AUTH", line); AppendLog(line); });

        InitializeCollections();
        InitializeComponent();
        InitializeShellRoutes();
        ApplyPlatformWindowIcon();
        // --window-title (VELLATOR_WINDOW_TITLE) names this window, e.g. one of two launchers.
        var windowTitle = Environment.GetEnvironmentVariable("VELLATOR_WINDOW_TITLE");
        if (!string.IsNullOrWhiteSpace(windowTitle)) Title = windowTitle.Trim();
        _clipboardSync = new ClipboardSyncService(
            _settingsService,
            _auth,
            () => Clipboard,
            AppendLog,
            ShowToast,
            keyStore: _folderKeyStore ??= FolderKeyStore.Create(),
            showArrivalToast: ShowClipboardArrivalToast)
        {
            OriginDeviceName = id => _devices.FirstOrDefault(d => string.Equals(d.DeviceId, id, StringComparison.OrdinalIgnoreCase))?.DeviceName,
        };

        // The folder Agents' runner: its lines and stops reach the window's log and folder rows.
        _folderRunner = new FolderRunnerService();
        _folderRunner.AgentUiEventReceived += OnAgentUiEventReceived;
        // A folder a start pass held back starts once its hold is gone.
        _folderRunner.DeferredStartReleased += OnFolderAuxiliaryAgentStarted;
        // What the agents' lines tell (through ConsumeAgentUiEvent) reaches the footer, the counters
        // and the cards; a readout under way keeps the transfer tick (speed) running.
        _telemetry.TransferSnapshotChanged += snapshot =>
        {
            OnFolderTransferAgentSnapshotReceived(snapshot);
            if (snapshot.IsActive) RequestTransferUiTick();
        };
        _telemetry.FolderTransferUpdated += OnFolderTransferAgentUpdateReceived;
        _telemetry.FileCountsChanged += OnFileCountsAgentSnapshotReceived;
        _telemetry.RelayClosedReceived += OnRelayClosedAgentNotificationReceived;
        _telemetry.IncomingFilesReceived += OnIncomingFilesAgentNotificationReceived;
        _telemetry.OwnWriteConflictCopySaved += OnOwnWriteConflictCopySaved;
        _telemetry.ConflictCountObserved += OnFolderConflictCountObserved;
        _syncCheck = new SyncCheckService(BuildSyncCheckFolderInputs, () => (_deviceId ?? string.Empty, EnsureLocalDeviceName()),
            folderId => _folderSubscriptionSnapshots.TryGetValue(folderId, out var subscriptions)
                ? subscriptions.Devices.Where(d => d.Enabled && d.SupportsFullFolderSync
                    && !string.Equals(d.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase)).ToList()
                : []);
        // The key store's deferred clear of a reset account reports to the window (the closing and detach paths
        // unsubscribe these: MainWindow.AgentStartAndWindowLifecycle.cs, OnDeferredResetClearStuckDetached).
        FolderKeyStore.UiDeferredClearCompleted += OnUiDeferredKeyClearCompleted;
        FolderKeyStore.DeferredResetClearStuck += OnDeferredResetClearStuck;
        DetachedFromVisualTree += OnDeferredResetClearStuckDetached;
        // A session the account takes (sign-in, refresh) is queued for every folder's agent file;
        // the queue is drained off the writer's lock, for the account current at that moment.
        _auth.SessionFanOutPending += () =>
        {
            var generation = _accountGeneration.Capture();
            _ = Task.Run(() => _auth.RetryPendingSessionRecovery(
                () => !_isClosing && IsCurrentAccount(generation),
                path => _settingsService.Raw?.Folders?.Any(f => string.Equals(f.LocalPath?.Trim(), path, StringComparison.Ordinal)) == true));
        };

        // Keyless Mac custody reads this device's own key state (tests replace these).
        AutoKeylessMacCustodyApplies = () => MacKeyAccessRecoveryProcess.IsSupported;
        AutoKeylessMacOwnKeyUnreadable = IsMacOwnDeviceE2eKeyUnreadable;
        AutoReadableMacOwnKeyPresent = () => MacKeyAccessRecoveryProcess.IsSupported
            && SecureTokenStore.Create().ReadSecretState("device-e2e-keypair").State == SecureStoreState.Found;

        WireSettingsViewEvents();
        WireClipboardDevicesList();
        WireManageRelayLinksList();
        // Done in the folder scope drawer saves the devices' membership for that folder.
        FolderScopeDoneButton.Click += (_, _) => OnFolderScopeActivated();
        InitializeBannerSlot();
        InitializeAttentionModel();
        InitializeLocalizedActionToasts();
        InitializeContactClients();
        InitializeFolderOperations();
        InitializeFolderUpdates();
        InitializeBatchSend();
        InitializeSendFanOut();
        InitializeSendRecipientRefresh();
        InitializeShellActions();
        InitializeContactBatchReceive();
        InitializeTransfersLivePoll();
        InitializeEncryptionRecoveryStatus();
        InitializeWindowFileDrop();
        InitializePublicIpDisplay();

        WireEnterSubmit();
        WireEscapeDismiss();
        WireMomentBanners();
        WireQuitCommand();
        WireWindowEvents();

        LoadSettings();
        _ = LoadUiStateAsync();
        SubscribeToClientBlock();
        StartUpdateChecker();
        StartPresenceClock();
    }

    /// <summary>A dialog this window opens wears the window's own icon.</summary>
    private void ApplyWindowIcon(Window window) => window.Icon = Icon;

    /// <summary>True while the captured account generation is still the current one.</summary>
    private bool IsCurrentAccount(long generation) => _accountGeneration.IsCurrent(generation);

    /// <summary>The generation is current and the account it was captured for is still the signed-in one.</summary>
    private bool IsCurrentAccount(string? owner, long generation) =>
        _accountGeneration.IsCurrent(generation)
        && !string.IsNullOrEmpty(owner)
        && string.Equals(owner, _verifiedUserId, StringComparison.OrdinalIgnoreCase);

    private bool IsDeviceIdentityBlocked => _deviceIdentityBlocked;

    /// <summary>
    /// A press on an overlay's dim backdrop (not on its card, whose handler marks the press
    /// handled) dismisses the overlay the way Escape does, unless <paramref name="canClose"/>
    /// refuses; a refused press puts focus back on <paramref name="focusTarget"/>.
    /// </summary>
    private void WireOverlayBackdrop(Control overlay, Control? focusTarget = null, Func<bool>? canClose = null)
    {
        overlay.PointerPressed += (_, e) =>
        {
            if (e.Handled || !overlay.IsVisible || !ReferenceEquals(e.Source, overlay)) return;
            e.Handled = true;
            if (canClose?.Invoke() == false)
            {
                focusTarget?.Focus(NavigationMethod.Pointer);
                return;
            }
            var layer = _escapeLayers?.FirstOrDefault(l => ReferenceEquals(l.Host, overlay));
            if (layer?.Dismiss is { } dismiss) dismiss();
            else overlay.IsVisible = false;
        };
    }

    /// <summary>
    /// Shows a dialog's status line; an error takes the danger colour when the theme has it,
    /// otherwise the line keeps the style's colour. Empty text hides the line.
    /// </summary>
    private void ShowInlineStatus(TextBlock target, string text, bool error = false)
    {
        target.Text = text;
        target.IsVisible = !string.IsNullOrWhiteSpace(text);
        if (error && this.TryFindResource("DangerTextBrush", ActualThemeVariant, out var found) && found is IBrush danger)
            target.Foreground = danger;
        else
            target.ClearValue(TextBlock.ForegroundProperty);
    }
}
