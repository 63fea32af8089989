using Avalonia.Controls;
using Avalonia.Threading;
using VellaTor.Launcher.Cross.Controls;

namespace VellaTor.Launcher.Cross;

// The window's empty lists, and the shell's pages: each rail route gets its view, built with the window so the window's code can wire them.
public partial class MainWindow
{
    internal const string DevicesRoute = "devices";
    internal const string SettingsRoute = "settings";

    /// <summary>The window's lists start empty and its UI timers exist (MainWindow.Fields.cs declares them without a value).</summary>
    private void InitializeCollections()
    {
        _contactBatchIncoming = [];
        _contactDisplayNames = new(StringComparer.Ordinal);
        _contactEmails = new(StringComparer.Ordinal);
        _contactOffers = [];
        _contactUserIds = new(StringComparer.Ordinal);
        _folderGoneParkedUntilUtc = new(StringComparer.Ordinal);
        _manualTransferTargets = new();
        _memberViewModels = new();
        _pendingMemberViewModels = new();
        _qaDeviceRosterFixture = new();
        _startFreshFolders = new();
        _structuredFolders = new(StringComparer.Ordinal);
        _transferViewModels = new();
        _accountRosterSnapshot = [];
        // No sign-out is running at start.
        _signOutCompletion = Task.CompletedTask;
        // A transfers refresh waits a bounded while for a busy pass, and one pass (the sent and the
        // clipboard reads, each bounded by the relay timeout) has a budget of both reads.
        TransfersGateWaitForQa = TimeSpan.FromSeconds(2);
        TransfersPassBudgetForQa = RelayRequestTimeout * 2;
        _contactClipboardLifecycleCts = new();
        _membershipAcceptCancellation = new();
        // The log and transfer readouts repaint on these ticks while their gates have work queued.
        _logFlushTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _logFlushTimer.Tick += OnLogFlushTimerElapsed;
        _transferUiTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _transferUiTimer.Tick += OnTransferUiTimerElapsed;
    }

    private void InitializeShellRoutes()
    {
        _dashboard = new SyncDashboardView();
        WireHomeView();
        _manualSendView = new SendView();
        _transfersView = new TransfersView();
        _folderMembersView = new FolderMembersView();
        WireFoldersPage(_folderMembersView);
        _devicesView = new DevicesView();
        WireDevicesView(_devicesView);
        _settingsView = new SettingsView();
        WireSendAndTransfersViews();
        var people = BuildContactSurfaces();
        Shell.RegisterRoute(HomeRoute, new Lazy<Control>(_dashboard));
        Shell.RegisterRoute(SendRoute, new Lazy<Control>(_manualSendView));
        Shell.RegisterRoute(TransfersRoute, new Lazy<Control>(_transfersView));
        Shell.RegisterRoute(FolderUpdatesRoute, new Lazy<Control>(_folderMembersView));
        Shell.RegisterRoute(ContactsRoute, new Lazy<Control>(people));
        Shell.RegisterRoute(DevicesRoute, new Lazy<Control>(_devicesView));
        Shell.RegisterRoute(SettingsRoute, new Lazy<Control>(_settingsView));
        Shell.NavigateTo(HomeRoute);
    }

    // The Home view's controls the window's code drives, and its handlers (SyncDashboardView.axaml).
    private TextBlock SyncStatusTextBlock = null!, ProgressTextBlock = null!, SpeedTextBlock = null!, TotalTextBlock = null!,
        SyncedFilesTextBlock = null!, StartButtonText = null!, TestButtonText = null!, ClipboardDevicesEmpty = null!,
        ClipboardDevicesUnknown = null!, LogCountText = null!;
    private Button SyncAttentionActionButton = null!, StartButton = null!, StopButton = null!, TestButton = null!, _addFolderButton = null!,
        ToggleLogsButton = null!, AllLogsFilterButton = null!, ImportantLogsFilterButton = null!, ErrorLogsFilterButton = null!,
        RawLogsButton = null!, CopyLogsButton = null!;
    private StackPanel SyncProgressPanel = null!;
    private ProgressBar SyncProgressBar = null!;
    private CheckBox ClipboardSyncCheckBox = null!;
    private ItemsControl ClipboardDevicesList = null!;
    private Border LogBodyBorder = null!;
    private ListBox LogsList = null!;
    private TextBox LogRawTextBox = null!;

    private void WireHomeView()
    {
        SyncStatusTextBlock = FindDashboardControl<TextBlock>("SyncStatusTextBlock");
        SyncAttentionActionButton = FindDashboardControl<Button>("SyncAttentionActionButton");
        SyncAttentionActionButton.Click += SyncAttentionActionClicked;
        SyncProgressPanel = FindDashboardControl<StackPanel>("SyncProgressPanel");
        SyncProgressBar = FindDashboardControl<ProgressBar>("SyncProgressBar");
        ProgressTextBlock = FindDashboardControl<TextBlock>("ProgressTextBlock");
        SpeedTextBlock = FindDashboardControl<TextBlock>("SpeedTextBlock");
        TotalTextBlock = FindDashboardControl<TextBlock>("TotalTextBlock");
        SyncedFilesTextBlock = FindDashboardControl<TextBlock>("SyncedFilesTextBlock");
        StartButton = FindDashboardControl<Button>("StartButton");
        StartButton.Click += StartClicked;
        StartButtonText = FindDashboardControl<TextBlock>("StartButtonText");
        StopButton = FindDashboardControl<Button>("StopButton");
        StopButton.Click += StopClicked;
        TestButton = FindDashboardControl<Button>("TestButton");
        TestButton.Click += TestClicked;
        TestButtonText = FindDashboardControl<TextBlock>("TestButtonText");
        // Add folder ▾ as on the Folders page: a local folder, or a server's.
        var addFolder = FindDashboardControl<AddFolderMenuButton>("AddFolderButton");
        addFolder.Click += AddFolderClicked;
        addFolder.ServerFolderRequested += AddServerFolderClicked;
        _addFolderButton = addFolder;
        FindDashboardControl<Button>("ConnectServerButton").Click += ConnectServerClicked;
        ClipboardSyncCheckBox = FindDashboardControl<CheckBox>("ClipboardSyncCheckBox");
        ClipboardSyncCheckBox.IsCheckedChanged += ClipboardSyncCheckBoxChanged;
        ClipboardDevicesList = FindDashboardControl<ItemsControl>("ClipboardDevicesList");
        ClipboardDevicesEmpty = FindDashboardControl<TextBlock>("ClipboardDevicesEmpty");
        ClipboardDevicesUnknown = FindDashboardControl<TextBlock>("ClipboardDevicesUnknown");
        ToggleLogsButton = FindDashboardControl<Button>("ToggleLogsButton");
        ToggleLogsButton.Click += ToggleLogsClicked;
        LogCountText = FindDashboardControl<TextBlock>("LogCountText");
        AllLogsFilterButton = FindDashboardControl<Button>("AllLogsFilterButton");
        AllLogsFilterButton.Click += OnLogFilterTileClicked;
        ImportantLogsFilterButton = FindDashboardControl<Button>("ImportantLogsFilterButton");
        ImportantLogsFilterButton.Click += OnImportantTileClicked;
        ErrorLogsFilterButton = FindDashboardControl<Button>("ErrorLogsFilterButton");
        ErrorLogsFilterButton.Click += OnErrorsTileClicked;
        RawLogsButton = FindDashboardControl<Button>("RawLogsButton");
        RawLogsButton.Click += RawLogsClicked;
        CopyLogsButton = FindDashboardControl<Button>("CopyLogsButton");
        CopyLogsButton.Click += CopyLogsClicked;
        FindDashboardControl<Button>("ClearLogsButton").Click += ClearLogsClicked;
        LogBodyBorder = FindDashboardControl<Border>("LogBodyBorder");
        LogsList = FindDashboardControl<ListBox>("LogsList");
        LogsList.ItemsSource = _visibleLogEntries;
        LogRawTextBox = FindDashboardControl<TextBox>("LogRawTextBox");
    }
}
