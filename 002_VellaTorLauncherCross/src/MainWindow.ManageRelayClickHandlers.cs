/*
 * Handles three main-window clicks: revoking a share link from the relay management list, opening
 * a managed remote desktop session, and finishing managed remote desktop setup. The revoke handler
 * captures a transfer context before its first await. After each later await it checks that
 * context and the closing flag again, and stops if either has changed. The setup handler stores a
 * status-text delegate in _managedRemoteDesktopSetupStatusSource and evaluates it at once.
 * Depending on the result, it then starts or stops the remote desktop target.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using QRCoder;
using System.IO.Compression;
using System.Text.Json;
using System.Threading.Channels;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.RemoteDesktop;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.State;
using SkiaSharp;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    private async void OnManageRelayLinkRevokeClick(object? sender, RoutedEventArgs e)
    {
        // Only buttons bound to a ShareLinkItemViewModel are handled; any other sender is ignored.
        if (sender is not Button b || b.DataContext is not ShareLinkItemViewModel vm)
            return;
        // Trailing slashes are stripped, so "host/" and "host" give the same base; a blank box
        // means there is no server to revoke against.
        var server = ServerUrlTextBox.Text?.Trim().TrimEnd('/') ?? string.Empty;
        if (string.IsNullOrWhiteSpace(server))
            return;
        var relayId = vm.Id;
        // The context is captured before the confirmation dialog, so a context change while the
        // dialog is open cancels the revoke.
        var operationContext = CaptureTransferContext();
        if (!await ConfirmShareLinkRevokeAsync(vm.FileName) ||
            _isClosing || !IsCurrentTransferContext(operationContext))
        {
            return;
        }
        try
        {
            var apiBase = RelayEndpointResolver.ResolveApiBaseUrl(server);
            var token = await ResolveAccountBearerAsync(apiBase);
            if (_isClosing || !IsCurrentTransferContext(operationContext)) return;
            var r = await _shareLinkCoordinator.RevokeAsync(server, relayId, token);
            // A result with LifecycleEnded set also ends the handler, without any toast.
            if (_isClosing || !IsCurrentTransferContext(operationContext) || r.LifecycleEnded) return;
            if (r.NoSession)
            {
                ShowToast(Loc.T("Main_ToastTitle_Relay"), Loc.T("Main_SignInToRevoke"));
                return;
            }

            if (!r.Ok)
            {
                // The status is cast to int so the message shows the numeric code, such as 403.
                ShowToast(Loc.T("Main_ToastTitle_Relay"), Loc.TF("Main_RevokeFailedHttp", (int)r.Status));
                return;
            }

            // Local state is updated before the server refresh: relay usage is reduced by the
            // link's size, the revocation is recorded, the row is removed and the list chrome is
            // resynced.
            ApplyShareLinkRevokedToRelayCard(vm.SizeBytes);
            ApplyConfirmedShareLinkRevocation(relayId);
            _manageRelayLinks.Remove(vm);
            SyncManageRelayLinkChrome();
            AppendUserLog($"[sharelink] revoked id={relayId} (manage relay)");
            await RefreshRelayUsageAsync();
            if (_isClosing || !IsCurrentTransferContext(operationContext)) return;
            // Usage was just refreshed, so the link refresh is told to skip refreshing it a second
            // time.
            await RefreshShareLinksAsync(skipRelayUsageRefresh: true);
            return;
        }
        catch (Exception ex)
        {
            // The failure is always logged, but the toast is shown only if the context is still
            // current.
            DiagLog.Fail("SHARELINK", "revoke", "exception", ex);
            if (_isClosing || !IsCurrentTransferContext(operationContext)) return;
            ShowToast(Loc.T("Main_ToastTitle_Relay"), Loc.TF("Main_RevokeError", SendFailureText.PlainCause(ex)));
        }
    }

    private async void ManagedRemoteDesktopOpenButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // The fields are copied to locals so later changes to them do not affect this call.
        var session = _managedRemoteDesktopSession;
        var targetDeviceId = _managedRemoteDesktopTargetDeviceId;
        if (session is null || string.IsNullOrWhiteSpace(targetDeviceId))
            return;
        // The button is disabled before opening, and this handler never enables it again.
        ManagedRemoteDesktopOpenButton.IsEnabled = false;
        var viewer = RemoteDesktopBridgeCommand.GetDefaultViewer(OperatingSystem.IsMacOS());
        await session.OpenAsync(targetDeviceId, viewer, CancellationToken.None);
    }

    private async void ManagedRemoteDesktopSetupButton_OnClick(object? sender, RoutedEventArgs e)
    {
        var setup = _managedRemoteDesktopSetup;
        var scope = BuildManagedRemoteDesktopScope();
        if (setup is null || scope is null)
        {
            // A missing setup service or scope is reported with the signed_out reason text.
            _managedRemoteDesktopSetupStatusSource = () => DescribeReason("signed_out");
            ManagedRemoteDesktopSetupStatusText.Text = _managedRemoteDesktopSetupStatusSource();
            return;
        }

        var password = ManagedRemoteDesktopSetupPasswordBox.Text ?? string.Empty;
        // The port must parse and fall within 1 to 65535; "0", "70000" or "abc" all give the
        // offer_malformed text.
        if (!int.TryParse(ManagedRemoteDesktopSetupPortBox.Text, out var port) || port is < 1 or > 65_535)
        {
            _managedRemoteDesktopSetupStatusSource = () => DescribeReason("offer_malformed");
            ManagedRemoteDesktopSetupStatusText.Text = _managedRemoteDesktopSetupStatusSource();
            return;
        }

        ManagedRemoteDesktopSetupButton.IsEnabled = false;
        _managedRemoteDesktopSetupStatusSource = () => Loc.T("Main_ManagedRemoteDesktopStateAuthenticatingBackend");
        ManagedRemoteDesktopSetupStatusText.Text = _managedRemoteDesktopSetupStatusSource();
        try
        {
            // Copies the current settings, replacing only BackendPort.
            var requested = setup.Current with { BackendPort = port };
            var result = await setup.CompleteSetupAsync(scope.Value, requested, password);
            // The password box is cleared once setup returns, whatever the result.
            ManagedRemoteDesktopSetupPasswordBox.Text = string.Empty;
            _managedRemoteDesktopSetupStatusSource = result.IsReady
                ? () => Loc.T("Main_ManagedRemoteDesktopSetupReady")
                : () => DescribeReason(result.ReasonCode);
            ManagedRemoteDesktopSetupStatusText.Text = _managedRemoteDesktopSetupStatusSource();
            // The target starts only when setup is ready, remote access is on, and the window is
            // neither closing nor signing out; otherwise any existing target is stopped.
            if (result.IsReady && _remoteAccessEnabled && !_isClosing && !_signOutInProgress)
            {
                _managedRemoteDesktopTarget?.Start();
            }
            else if (_managedRemoteDesktopTarget is not null)
            {
                await _managedRemoteDesktopTarget.StopAsync();
            }
        }
        finally
        {
            // Runs even if setup throws, so the button is always enabled again.
            ManagedRemoteDesktopSetupButton.IsEnabled = true;
        }
    }
}
