using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// The link send panel's app layer, its controller, and the maintenance progress they drive.
public partial class MainWindow
{
    private LauncherApp? _appLayer;
    private LinkTransferController? _linkController;
    private LauncherAppState? _appState;

    // True once the controller's events are bound to this window.
    private bool _fileTransferUiHandlersBound;

    private LauncherApp _app => _appLayer ??= new LauncherApp(
        LauncherRuntimeOptions.GetVellaTorPath("link-app-state.json"),
        text => RunOnUiThread(() => StatusText.Text = text),
        () => Dispatcher.UIThread.CheckAccess() ? ServerUrlTextBox.Text ?? "" : Dispatcher.UIThread.Invoke(() => ServerUrlTextBox.Text ?? ""));

    private LinkTransferController _controller => _linkController ??= new LinkTransferController(_app, OpenLinkRelayClientAsync);

    // The app state as last read back from disk.
    private LauncherAppState _state
    {
        get => _appState ??= _app.ReadState();
        set => _appState = value;
    }

    private async Task<HttpClient> OpenLinkRelayClientAsync(CancellationToken cancellationToken)
    {
        var apiBaseUrl = RelayEndpointResolver.ResolveApiBaseUrl(_app.StateRelayUrl);
        var bearer = await ResolveAccountBearerAsync(apiBaseUrl);
        cancellationToken.ThrowIfCancellationRequested();
        var client = CreateRelayClient(bearer, TimeSpan.FromMinutes(10));
        client.BaseAddress = new Uri(apiBaseUrl.TrimEnd('/') + "/");
        return client;
    }

    private void ControllerStateChanged(object? sender, EventArgs e) => RunOnUiThread(RefreshUi);

    private void ControllerPairedDevicesChanged(object? sender, EventArgs e) => RunOnUiThread(RefreshDevicesView);

    private void ControllerPendingDevicesChanged(object? sender, EventArgs e) => RunOnUiThread(RefreshDevicesView);

    private void ControllerIncomingChangesChanged(object? sender, EventArgs e) => RunOnUiThread(RefreshInbox);

    private Task<bool> ConfirmIncomingSenderModelAsync(string senderModel) =>
        ConfirmListAsync(Loc.T("Transfers_Action_Accept"), senderModel, Loc.T("Accept"));

    private Task<bool> ConfirmOutgoingSenderModelAsync(string senderModel) =>
        ConfirmListAsync(Loc.T("Main_SendFile"), senderModel, Loc.T("Allow"));

    /// <summary>Asks to go on with what the body names; closing the dialog answers no.</summary>
    private async Task<bool> ConfirmListAsync(string title, string body, string confirmText)
    {
        if (_isClosing) return false;
        var dialog = new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
        };
        var confirm = new Button { Content = confirmText, Classes = { "primary" } };
        var cancel = new Button { Content = Loc.T("Main_Cancel") };
        confirm.Click += (_, _) => dialog.Close(true);
        cancel.Click += (_, _) => dialog.Close(false);
        dialog.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 16,
            Children =
            {
                new TextBlock { Text = body, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { confirm, cancel } },
            },
        };
        return await dialog.ShowDialog<bool>(this);
    }

    /// <summary>Repaints the inbox, the send controls and the share-link list after a change.</summary>
    private void RefreshUi()
    {
        if (_isClosing) return;
        RefreshInbox();
        if (_folderShareSettingsOpen) RefreshFolderShareSettings();
    }

    private void RefreshFolderShareSettings() => _ = RefreshShareLinksAsync();

    // Maintenance progress: Begin shows the panel, a phase fills it, EndPhase returns it to waiting,
    // EndMaintenance hides it. Controller events may come from any thread.
    private void BeginMaintenanceProgress() => RunOnUiThread(() =>
    {
        SendProgressPanel.IsVisible = true;
        SendProgressBar.IsIndeterminate = true;
        ProgressTextBlock.Text = "";
    });

    private void ChangeMaintenanceProgress(string phase) => RunOnUiThread(() => ProgressTextBlock.Text = phase);

    private void ChangeMaintenanceProgress(TransferProgress progress) => RunOnUiThread(() =>
    {
        SendProgressBar.IsIndeterminate = false;
        SendProgressBar.Value = progress.Percent;
    });

    private void EndPhaseProgress() => RunOnUiThread(() =>
    {
        SendProgressBar.IsIndeterminate = true;
        ProgressTextBlock.Text = "";
    });

    private void EndMaintenanceProgress() => RunOnUiThread(() =>
    {
        SendProgressPanel.IsVisible = false;
        SendProgressBar.IsIndeterminate = false;
        SendProgressBar.Value = 0;
        ProgressTextBlock.Text = "";
    });
}
