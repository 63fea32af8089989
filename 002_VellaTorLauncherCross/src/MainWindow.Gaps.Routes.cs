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
}
