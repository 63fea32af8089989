/*
 * Drives the main window's remote-access features: turning remote access on or off, the guide
 * overlay that shows the SSH command and the remote-desktop bridge, checking that a shown tunnel
 * still works, and a background retry for the settings identity. Showing the overlay starts at
 * ShowRemoteAccessGuide, moves to ShowRemoteAccessCommand or ShowRemoteAccessConnection, and can
 * be cut short by InvalidateRemoteAccessCommandSurface. These methods share state through the
 * _remoteAccessCommand* fields, _remoteDesktopBridgeSession and _remoteAccessShownInvalidation,
 * which RelocalizeRemoteAccessGuideOverlay reads to redraw whichever state is showing. The
 * _updatingRemoteDesktopControls flag is held while code fills the desktop controls, so their
 * change handlers do not rebuild the bridge halfway through.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Core;
using VellaTor.Core.Localization;
using System;
using System.Collections.Concurrent;
using System.Formats.Asn1;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    private async Task RetrySettingsIdentityResolutionAsync()
    {
        // Capture the generation up front, and remember which account this loop started under. The
        // spacing is "2, 3, 5, 9, 15, then every 30".
        long generation = _accountGeneration.Capture();
        // Allows only one retry loop per account generation: a second call under the same
        // generation returns at once, and a new generation starts a fresh loop.
        if (_identityRetryLoopGeneration == generation)
        {
            return;
        }
        _identityRetryLoopGeneration = generation;
        TimeSpan[] burstDelays =
        [
            TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(9), TimeSpan.FromSeconds(15)
        ];
        var settleDelay = TimeSpan.FromSeconds(30);
        var retryAttempt = 0;
        // Runs until the identity resolves, the account changes or the user signs out.
        // retryAttempt indexes burstDelays until it reaches 5, so retries fire at about 2, 5, 10,
        // 19, 34 and 64 seconds after start, then every 30 seconds.
        while (true)
        {
            // Delay FIRST.
            await Task.Delay(retryAttempt < burstDelays.Length ? burstDelays[retryAttempt] : settleDelay);
            // Checked after each delay, so a loop left over from an earlier account or a
            // deliberate sign-out stops without touching the current state.
            if (!_accountGeneration.IsCurrent(generation) || _signedOutDeliberately)
            {
                return;
            }
            // The name counts as resolved only when the settings view exists and is not still
            // resolving; a missing view keeps the loop retrying.
            var nameResolved = _settingsView is not null && !_settingsView.IsProfileNameResolving;
            var planResolved = _planState is not null;
            if (nameResolved && planResolved)
            {
                return;
            }
            DiagLog.Step("IDENTITY", $"retrying settings identity resolution attempt={retryAttempt + 1} (name-resolved={nameResolved} plan-resolved={planResolved})");
            // Each part is refreshed only while it is unresolved, so a resolved plan is not
            // fetched again just because the name is still pending.
            if (!nameResolved)
            {
                RefreshOwnProfileName();
                if (FeatureFlags.Contacts)
                {
                    RefreshContactProjectionAsync(true);
                }
            }
            if (!planResolved)
            {
                RefreshRelayUsageAsync();
            }
            retryAttempt++;
        }
    }

    private void OnRemoteAccessToggled(object? sender, bool enabled)
    {
        // Toggle events raised while settings are loading into the controls are ignored, so
        // loading neither saves settings nor starts or stops the listener.
        if (_loadingSettings)
        {
            return;
        }
        _remoteAccessEnabled = enabled;
        SaveSettings();
        if (enabled)
        {
            ShowToast(Loc.T("Main_ToastTitle_RemoteAccess"), Loc.T("Main_RemoteAccessTurningOn"));
            LogRemoteAccess("Remote access: toggled ON by user — starting listener…");
            // Shared-folder browsing is stopped before the listener starts, so the two never run
            // at the same time.
            _sharedFolderBrowse.Stop();
            StartRemoteAccessListener();
            StartManagedRemoteDesktopTargetIfPermitted();
            ShowRemoteAccessGuide();
        }
        else
        {
            // Removes the "remote-listen" entry from the supervisor before stopping the listener,
            // so the supervisor does not start it again.
            _remoteAccessSupervisor.Forget("remote-listen");
            StopManagedRemoteDesktopTarget();
            _remoteAccess.Stop();
            // With remote access off, shared-folder browsing goes back under supervision, and the
            // message and toast below depend on what it now serves.
            SuperviseSharedFolderBrowse();
            var served = SharedFoldersServedNow();
            // SharedFoldersServedNow is tri-state: true means folders are being served, false
            // means none are (worded by whether browsing is allowed), and null means the answer
            // from the relay is still pending.
            var reason = served is true
                ? "Remote access OFF — this device is no longer reachable; folder members can still browse its shared folders that are not end-to-end encrypted."
                : served is false
                    ? _allowSharedFolderBrowse
                        ? "Remote access OFF — this device is no longer reachable; no shared folder is being served for browsing right now."
                        : "Remote access OFF — this device is no longer reachable; shared-folder browsing is off too."
                    : "Remote access OFF — this device is no longer reachable; checking with the relay which shared folders can still be browsed.";
            LogRemoteAccess(reason);
            ShowToast(Loc.T("Main_ToastTitle_RemoteAccess"), served is true
                ? Loc.T("Main_RemoteAccessTurnedOff")
                : served is false ? Loc.T("Main_RemoteAccessTurnedOffNoFolders") : Loc.T("Main_RemoteAccessTurnedOffChecking"));
        }
    }

    /// <summary>The "Remote Access Ready" guide opens with NO command yet: just the
    /// why, the one-time steps, and the buttons.</summary>
    private void ShowRemoteAccessGuide()
    {
        // Puts the overlay back in its first state: step text, no command, every copy and open
        // button disabled and all bridge state cleared. With these fields null,
        // RelocalizeRemoteAccessGuideOverlay takes its last branch and redraws this same view.
        RemoteAccessGuideTitleText.Text = Loc.T("Main_RemoteAccessGuideTitle");
        RemoteAccessGuideIntroText.Text = Loc.T("Main_RemoteAccessGuideIntro");
        RemoteAccessGuideFootnoteText.Text = Loc.T("Main_RemoteAccessGuideNoCommandYet");
        RemoteAccessGuideFootnoteText.IsVisible = true;
        RemoteAccessGuideStepsPanel.IsVisible = true;
        RemoteAccessCommandPanel.IsVisible = false;
        RemoteAccessCommandTextBox.Text = string.Empty;
        RemoteAccessCopyCommandButton.Content = Loc.T("Main_Copy");
        RemoteDesktopCommandPanel.IsVisible = false;
        HideManagedRemoteDesktop();
        RemoteDesktopCommandTextBox.Text = string.Empty;
        RemoteDesktopViewerAddressTextBox.Text = string.Empty;
        RemoteDesktopCopyCommandButton.Content = Loc.T("Main_Copy");
        RemoteDesktopCopyCommandButton.IsEnabled = false;
        RemoteDesktopCopyViewerAddressButton.Content = Loc.T("Main_CopyAddress");
        RemoteDesktopCopyViewerAddressButton.IsEnabled = false;
        RemoteDesktopOpenViewerButton.IsEnabled = false;
        RemoteDesktopViewerActionStatusText.IsVisible = false;
        _remoteDesktopBridgeSession = null;
        _remoteAccessCommandDeviceId = null;
        _remoteAccessCommandDisplayName = null;
        _remoteAccessCommandBridgeSession = null;
        _remoteAccessShownInvalidation = null;
        RemoteAccessGuideOverlay.IsVisible = true;
    }

    private void RemoteAccessGuideSetupRemoteDesktopClicked(object? sender, RoutedEventArgs e)
    {
        ShowManagedRemoteDesktopSetup();
    }

    /// <summary>
    /// Records which device the shown command belongs to. InvalidateRemoteAccessCommandSurface and
    /// RelocalizeRemoteAccessGuideOverlay match on these fields, and any earlier invalidation is
    /// cleared because a fresh command replaces it.
    /// </summary>
    private void ShowRemoteAccessCommand(string deviceId, string displayName, string command, bool copied)
    {
        _remoteAccessCommandDeviceId = deviceId;
        _remoteAccessCommandDisplayName = displayName;
        _remoteAccessCommandCopied = copied;
        _remoteAccessShownInvalidation = null;
        // The stored bridge session is kept only when it is for this same device, compared without
        // regard to case. RestoreRemoteDesktopBridgeSession reads it to reuse that device's local
        // desktop port.
        if (_remoteAccessCommandBridgeSession is not null
            && !string.Equals(_remoteAccessCommandBridgeSession.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
        {
            _remoteAccessCommandBridgeSession = null;
        }
        RemoteAccessGuideTitleText.Text = Loc.T("Main_RemoteAccessCommandReadyTitle");
        RemoteAccessGuideIntroText.Text = Loc.TF(copied
            ? "Main_RemoteAccessCommandCopiedIntro"
            : "Main_RemoteAccessCommandReadyIntro", displayName);
        RemoteAccessGuideFootnoteText.IsVisible = false;
        RemoteAccessGuideStepsPanel.IsVisible = false;
        RemoteAccessCommandTextBox.Text = command;
        RemoteAccessCommandPanel.IsVisible = true;
        RemoteAccessCopyCommandButton.Content = copied ? Loc.T("Main_Copied") : Loc.T("Main_Copy");
        RemoteDesktopCommandPanel.IsVisible = false;
        HideManagedRemoteDesktop();
        // This call shows only the SSH command; ShowRemoteAccessConnection sets the bridge session
        // again when a remote-desktop bridge belongs with it.
        _remoteDesktopBridgeSession = null;
        RemoteAccessGuideOverlay.IsVisible = true;
    }

    private void ShowRemoteAccessConnection(
        string deviceId,
        string displayName,
        string command,
        bool copied,
        RemoteDesktopBridgeSession? remoteDesktop)
    {
        // The SSH command view is drawn first; when a remote-desktop session is given, the bridge
        // panel is added on top and the title and intro are replaced.
        ShowRemoteAccessCommand(deviceId, displayName, command, copied);
        if (remoteDesktop is null)
        {
            return;
        }
        _remoteDesktopBridgeSession = remoteDesktop;
        _remoteAccessCommandBridgeSession = remoteDesktop;
        ShowManagedRemoteDesktop(remoteDesktop.DeviceId, displayName, _managedRemoteDesktopTargetCapability);
        _ = RefreshManagedRemoteDesktopCapabilityAsync(remoteDesktop.DeviceId);
        ShowManagedRemoteDesktopSetup();
        RemoteAccessGuideTitleText.Text = Loc.T("Main_RemoteAccessConnectionReadyTitle");
        RemoteAccessGuideIntroText.Text = Loc.TF("Main_RemoteAccessConnectionReadyIntro", displayName);
        // Starts with defaults for the remote platform and the local OS. A cached preference for
        // this device replaces them only if its port is in range and both stored enum names parse.
        var service = RemoteDesktopBridgeCommand.ResolveServiceProfile(remoteDesktop.RemotePlatform);
        var viewer = RemoteDesktopBridgeCommand.GetDefaultViewer(OperatingSystem.IsMacOS());
        var port = RemoteDesktopBridgeCommand.GetDefaultRemotePort(service);
        if (_remoteDesktopPreferences.TryGetValue(remoteDesktop.DeviceId, out var cachedPreference))
        {
            if (cachedPreference.RemotePort >= 1
                && cachedPreference.RemotePort <= 65535
                // A written-then-corrupted value falls back to the CURRENT presented
                // platform's defaults rather than crash this handoff.
                && Enum.TryParse<RemoteDesktopServiceProfile>(cachedPreference.ServiceProfile, ignoreCase: true, out var cachedService)
                && Enum.TryParse<RemoteDesktopViewerKind>(cachedPreference.ViewerKind, ignoreCase: true, out var cachedViewer))
            {
                service = cachedService;
                port = cachedPreference.RemotePort;
                // Screen Sharing is only offered on macOS.
                viewer = cachedViewer == RemoteDesktopViewerKind.ScreenSharing && !OperatingSystem.IsMacOS()
                    ? RemoteDesktopViewerKind.TigerVnc
                    : cachedViewer;
            }
        }
        // The flag stays set while the service, port and viewer controls are filled in. Without it
        // the service handler would overwrite a cached port with the service default, and each
        // change would rebuild the bridge.
        _updatingRemoteDesktopControls = true;
        RemoteDesktopScreenSharingViewerItem.IsVisible = OperatingSystem.IsMacOS();
        // Enum values are used directly as combo-box indexes; GetSelectedRemoteDesktopService and
        // GetSelectedRemoteDesktopViewer read them back the same way, so item order must match
        // enum order.
        RemoteDesktopServiceSelect.SelectedIndex = (int)service;
        RemoteDesktopPortTextBox.Text = port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        RemoteDesktopViewerSelect.SelectedIndex = (int)viewer;
        _updatingRemoteDesktopControls = false;
        RemoteDesktopCommandPanel.IsVisible = true;
        RefreshRemoteDesktopBridge();
    }

    private RemoteDesktopBridgeSession? RestoreRemoteDesktopBridgeSession(
        RemoteTunnelStateChangedEventArgs e,
        DeviceViewModel device)
    {
        // Reuses the local desktop port of the earlier bridge for the same device, so the viewer
        // address the user copied stays valid when the tunnel comes back. Any other device gets 0,
        // which the range check below treats as unset.
        var preferredPort = _remoteAccessCommandBridgeSession is not null
            && string.Equals(
                _remoteAccessCommandBridgeSession.DeviceId,
                e.DeviceId,
                StringComparison.OrdinalIgnoreCase)
            ? _remoteAccessCommandBridgeSession.LocalDesktopPort
            : 0;
        try
        {
            // Example: a stored port of 5901 for this device is kept; 0 or anything above 65535
            // makes the code ask RemoteDesktopBridgeCommand for a free local port.
            if (preferredPort is < 1 or > 65535)
            {
                preferredPort = RemoteDesktopBridgeCommand.FindAvailableLocalPort();
            }
        }
        catch (SocketException ex)
        {
            // If no port can be allocated the error is logged and no session is returned, so the
            // caller shows no desktop bridge.
            AppendLog("Remote desktop bridge: could not allocate a local viewer port — " + ex.Message);
            return null;
        }
        return new RemoteDesktopBridgeSession(
            e.DeviceId,
            e.LocalPort,
            e.SshUsername,
            device.Platform,
            preferredPort);
    }

    private void InvalidateRemoteAccessCommandSurface(
        string deviceId,
        RemoteAccessTunnelValidationStatus status)
    {
        // Acts only while the overlay is open and showing this same device. Events for other
        // devices, or arriving after the overlay closes, change nothing.
        if (!RemoteAccessGuideOverlay.IsVisible
            || !string.Equals(_remoteAccessCommandDeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        var displayName = _remoteAccessCommandDisplayName ?? deviceId;
        // The status actually shown is saved so RelocalizeRemoteAccessGuideOverlay can draw the
        // same finding again in a new language.
        status = EffectiveRemoteAccessInvalidation(_remoteAccessShownInvalidation, status);
        _remoteAccessShownInvalidation = status;
        var message = RemoteAccessValidationMessage(status, displayName);
        RemoteAccessGuideTitleText.Text = status is RemoteAccessTunnelValidationStatus.TunnelClosed
            or RemoteAccessTunnelValidationStatus.ListenerUnavailable
            ? Loc.T("Main_RemoteAccessTunnelClosedTitle")
            : Loc.T("Main_RemoteAccessTargetUnavailableTitle");
        RemoteAccessGuideIntroText.Text = message;
        RemoteAccessGuideFootnoteText.Text = string.Empty;
        RemoteAccessGuideFootnoteText.IsVisible = false;
        // Command and viewer text are cleared and every action button disabled, so a stale command
        // or address can no longer be copied or opened.
        RemoteAccessCommandTextBox.Text = string.Empty;
        RemoteAccessCommandPanel.IsVisible = false;
        RemoteDesktopCommandTextBox.Text = string.Empty;
        RemoteDesktopViewerAddressTextBox.Text = string.Empty;
        RemoteDesktopCommandPanel.IsVisible = false;
        RemoteDesktopCopyCommandButton.IsEnabled = false;
        RemoteDesktopCopyViewerAddressButton.IsEnabled = false;
        RemoteDesktopOpenViewerButton.IsEnabled = false;
        RemoteDesktopViewerActionStatusText.IsVisible = false;
        HideManagedRemoteDesktop();
        _remoteDesktopBridgeSession = null;
    }

    // Within one visible validation target, a later closed-tunnel artifact must not erase an
    // already shown target-offline finding.
    internal static RemoteAccessTunnelValidationStatus EffectiveRemoteAccessInvalidation(
        RemoteAccessTunnelValidationStatus? shown,
        RemoteAccessTunnelValidationStatus incoming)
    {
        // Example: shown TargetOffline with incoming TunnelClosed stays TargetOffline; shown
        // TargetOffline with incoming UsernameUnavailable becomes UsernameUnavailable; with
        // nothing shown, the incoming status is used.
        return shown == RemoteAccessTunnelValidationStatus.TargetOffline &&
            incoming == RemoteAccessTunnelValidationStatus.TunnelClosed
            ? RemoteAccessTunnelValidationStatus.TargetOffline
            : incoming;
    }

    private static string RemoteAccessValidationMessage(
        RemoteAccessTunnelValidationStatus status,
        string displayName)
    {
        // TargetOffline, TargetUnverified and any other status not named here share the "device
        // did not respond" text.
        return status switch
        {
            RemoteAccessTunnelValidationStatus.UsernameUnavailable =>
                Loc.TF("Main_RemoteAccessUsernameUnavailableIntro", displayName),
            RemoteAccessTunnelValidationStatus.TunnelClosed or
            RemoteAccessTunnelValidationStatus.ListenerUnavailable =>
                Loc.TF("Main_TunnelClosedUnexpectedly", displayName),
            _ => Loc.TF("Main_DeviceNoResponse", displayName)
        };
    }

    private async Task<RemoteAccessTunnelValidationResult> ValidateRemoteAccessCommandSurfaceAsync()
    {
        // With no device on record, or its tunnel no longer open, this reports TunnelClosed
        // without a network check.
        if (string.IsNullOrWhiteSpace(_remoteAccessCommandDeviceId))
        {
            return RemoteAccessTunnelValidationResult.Failed(RemoteAccessTunnelValidationStatus.TunnelClosed);
        }
        if (!_remoteAccess.IsTunnelOpen(_remoteAccessCommandDeviceId))
        {
            return RemoteAccessTunnelValidationResult.Failed(RemoteAccessTunnelValidationStatus.TunnelClosed);
        }
        // If the remote-access context cannot be resolved, the target cannot be checked, so the
        // result is TargetUnverified rather than a closed tunnel.
        var context = await ResolveRemoteAccessContextAsync();
        if (context is null)
        {
            return RemoteAccessTunnelValidationResult.Failed(RemoteAccessTunnelValidationStatus.TargetUnverified);
        }
        return await _remoteAccess.ValidateTunnelAsync(
            _remoteAccessCommandDeviceId,
            context.Value.Item1,
            context.Value.Item2,
            _deviceCatalog.LocalDeviceId);
    }

    private async Task<RemoteTunnelSnapshot?> GetValidatedRemoteAccessCommandSurfaceAsync()
    {
        try
        {
            // Validates the shown command before it is used. On success it returns the tunnel
            // snapshot; otherwise it returns null after invalidating the overlay and showing a
            // toast.
            var validation = await ValidateRemoteAccessCommandSurfaceAsync();
            // The roster is updated from tunnel state after each validation, whatever the outcome,
            // so device rows match what was just found.
            ApplyTunnelStateToRoster();
            if (validation.Snapshot is not null)
            {
                // A snapshot with a non-default status is still usable, but the user is warned
                // that the SSH username could not be confirmed.
                if (validation.Status != default(RemoteAccessTunnelValidationStatus))
                {
                    ShowToast(Loc.T("Main_ToastTitle_ConnectSsh"), Loc.TF(
                        "Main_RemoteAccessUsernameUnavailableIntro",
                        _remoteAccessCommandDisplayName ?? string.Empty));
                }
                return validation.Snapshot;
            }
            if (!string.IsNullOrWhiteSpace(_remoteAccessCommandDeviceId))
            {
                InvalidateRemoteAccessCommandSurface(_remoteAccessCommandDeviceId, validation.Status);
            }
            ShowToast(
                Loc.T("Main_ToastTitle_ConnectSsh"),
                RemoteAccessValidationMessage(validation.Status, _remoteAccessCommandDisplayName ?? string.Empty));
            return null;
        }
        catch (Exception ex)
        {
            // Any exception is treated as an unverified target: the overlay is invalidated and a
            // copy-failed toast is shown instead of throwing to the caller.
            DiagLog.Warn("REMOTE", $"command surface validation failed: {ex.GetType().Name}: {ex.Message}");
            if (!string.IsNullOrWhiteSpace(_remoteAccessCommandDeviceId))
            {
                InvalidateRemoteAccessCommandSurface(
                    _remoteAccessCommandDeviceId,
                    RemoteAccessTunnelValidationStatus.TargetUnverified);
            }
            ShowToast(Loc.T("Main_ToastTitle_ConnectSsh"), Loc.T("Main_SshCommandCopyFailed"));
            return null;
        }
    }

    private void RefreshRemoteDesktopBridgeFrom(RemoteTunnelSnapshot snapshot)
    {
        // Only updates a bridge session for the device whose command is shown; a bridge for
        // another device is left as it is.
        if (_remoteDesktopBridgeSession is null
            || !string.Equals(_remoteDesktopBridgeSession.DeviceId, _remoteAccessCommandDeviceId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // A changed copy of the session takes the snapshot's SSH port and username, and the bridge
        // command is rebuilt from it.
        _remoteDesktopBridgeSession = _remoteDesktopBridgeSession with
        {
            VellaTorSshPort = snapshot.LocalPort,
            SshUsername = snapshot.SshUsername
        };
        RefreshRemoteDesktopBridge();
    }

    private void RemoteDesktopServiceSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_updatingRemoteDesktopControls || _remoteDesktopBridgeSession is null)
        {
            return;
        }
        var service = GetSelectedRemoteDesktopService();
        // The port is reset to the new service's default unless the new service is CustomVnc and
        // the field already holds a valid port. Example: switching to CustomVnc with "5905" keeps
        // 5905; switching with "abc" puts in the CustomVnc default.
        if (service != RemoteDesktopServiceProfile.CustomVnc
            || !TryGetRemoteDesktopPort(out _))
        {
            // The flag stops RemoteDesktopPortTextChanged from rebuilding the bridge for this
            // change; it is rebuilt once below.
            _updatingRemoteDesktopControls = true;
            RemoteDesktopPortTextBox.Text = RemoteDesktopBridgeCommand
                .GetDefaultRemotePort(service)
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
            _updatingRemoteDesktopControls = false;
        }
        RefreshRemoteDesktopBridge();
    }

    private void RemoteDesktopViewerSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_updatingRemoteDesktopControls)
        {
            RefreshRemoteDesktopBridge();
        }
    }

    private void RemoteDesktopPortTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (!_updatingRemoteDesktopControls)
        {
            RefreshRemoteDesktopBridge();
        }
    }

    private void RefreshRemoteDesktopBridge()
    {
        if (_remoteDesktopBridgeSession is null)
        {
            return;
        }
        // Copy labels go back to their idle text, so a "Copied" label never stays on a command
        // that has just changed.
        RemoteDesktopCopyCommandButton.Content = Loc.T("Main_Copy");
        RemoteDesktopCopyViewerAddressButton.Content = Loc.T("Main_CopyAddress");
        RemoteDesktopViewerActionStatusText.IsVisible = false;
        // An invalid port empties the command and address fields and disables all three actions
        // until the user enters a valid port.
        if (!TryGetRemoteDesktopPort(out var remotePort))
        {
            RemoteDesktopBridgeIntroText.Text = Loc.T("Main_RemoteDesktopInvalidPort");
            RemoteDesktopCommandTextBox.Text = string.Empty;
            RemoteDesktopViewerAddressTextBox.Text = string.Empty;
            RemoteDesktopCopyCommandButton.IsEnabled = false;
            RemoteDesktopCopyViewerAddressButton.IsEnabled = false;
            RemoteDesktopOpenViewerButton.IsEnabled = false;
            return;
        }
        var viewer = GetSelectedRemoteDesktopViewer();
        var instructions = RemoteDesktopBridgeCommand.Build(
            _remoteDesktopBridgeSession.DeviceId,
            _remoteDesktopBridgeSession.VellaTorSshPort,
            _remoteDesktopBridgeSession.SshUsername,
            remotePort,
            viewer,
            _remoteDesktopBridgeSession.LocalDesktopPort);
        // When Build returns no instructions, the method stops here: the text and buttons stay as
        // they were, and no preference is cached.
        if (instructions is null)
        {
            return;
        }
        RemoteDesktopBridgeIntroText.Text = Loc.TF("Main_RemoteDesktopBridgeIntro", remotePort);
        RemoteDesktopCommandTextBox.Text = instructions.Command;
        RemoteDesktopViewerAddressTextBox.Text = instructions.ViewerAddress;
        RemoteDesktopCopyCommandButton.IsEnabled = true;
        RemoteDesktopCopyViewerAddressButton.IsEnabled = true;
        RemoteDesktopOpenViewerButton.IsEnabled = true;
        // Only a combination that built successfully is cached per device.
        // ShowRemoteAccessConnection reads it back to fill the controls the next time that device
        // connects.
        _remoteDesktopPreferences[_remoteDesktopBridgeSession.DeviceId] = new RemoteDesktopPreferenceCacheEntry(
            _remoteDesktopBridgeSession.DeviceId,
            remotePort,
            GetSelectedRemoteDesktopService().ToString(),
            viewer.ToString());
    }

    private RemoteDesktopServiceProfile GetSelectedRemoteDesktopService()
    {
        var selectedIndex = RemoteDesktopServiceSelect.SelectedIndex;
        // Enum.IsDefined catches -1 (nothing selected) and any index with no matching member,
        // falling back to CustomVnc.
        return Enum.IsDefined(typeof(RemoteDesktopServiceProfile), selectedIndex)
            ? (RemoteDesktopServiceProfile)selectedIndex
            : RemoteDesktopServiceProfile.CustomVnc;
    }

    private RemoteDesktopViewerKind GetSelectedRemoteDesktopViewer()
    {
        var selectedIndex = RemoteDesktopViewerSelect.SelectedIndex;
        // Indexes that match no viewer kind, such as -1 when nothing is selected, fall back to
        // TigerVnc.
        return Enum.IsDefined(typeof(RemoteDesktopViewerKind), selectedIndex)
            ? (RemoteDesktopViewerKind)selectedIndex
            : RemoteDesktopViewerKind.TigerVnc;
    }

    private bool TryGetRemoteDesktopPort(out int port)
    {
        // NumberStyles.None accepts plain digits only: "5900" parses, but " 5900", "+5900" and
        // "5,900" do not, and a value too large for int also fails.
        if (int.TryParse(
            RemoteDesktopPortTextBox.Text,
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,
            out port))
        {
            // A value that parses must still be a TCP port: "0" and "70000" return false.
            return port is >= 1 and <= 65535;
        }
        return false;
    }

    private void CloseRemoteAccessGuideClicked(object? sender, RoutedEventArgs e)
    {
        // Settings are saved only when a remote-desktop bridge was shown, which is the case where
        // RefreshRemoteDesktopBridge may have updated cached preferences.
        if (_remoteDesktopBridgeSession is not null)
        {
            SaveSettings();
        }
        RemoteAccessGuideOverlay.IsVisible = false;
        // Clearing the command fields makes later invalidations for this device do nothing, since
        // InvalidateRemoteAccessCommandSurface requires a visible overlay and a matching device.
        _remoteAccessCommandDeviceId = null;
        _remoteAccessCommandDisplayName = null;
        _remoteAccessCommandBridgeSession = null;
        _remoteAccessShownInvalidation = null;
        _remoteAccessCommandCopied = false;
    }

    private void RelocalizeRemoteAccessGuideOverlay()
    {
        // Posted to the UI thread and checked there, so a language change that arrives during
        // shutdown or while the overlay is closed does nothing.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (_isClosing || !RemoteAccessGuideOverlay.IsVisible)
            {
                return;
            }
            // Redraws whichever state is showing, in priority order: a recorded invalidation, then
            // a remote-desktop bridge, then a plain command, then the first guide view.
            if (_remoteAccessShownInvalidation is { } invalidation
                && !string.IsNullOrWhiteSpace(_remoteAccessCommandDeviceId))
            {
                var displayName = _remoteAccessCommandDisplayName ?? _remoteAccessCommandDeviceId;
                RemoteAccessGuideTitleText.Text = invalidation is RemoteAccessTunnelValidationStatus.TunnelClosed
                    or RemoteAccessTunnelValidationStatus.ListenerUnavailable
                    ? Loc.T("Main_RemoteAccessTunnelClosedTitle")
                    : Loc.T("Main_RemoteAccessTargetUnavailableTitle");
                RemoteAccessGuideIntroText.Text = RemoteAccessValidationMessage(invalidation, displayName);
            }
            else if (_remoteDesktopBridgeSession is not null)
            {
                var displayName = _remoteAccessCommandDisplayName ?? _remoteDesktopBridgeSession.DeviceId;
                RemoteAccessGuideTitleText.Text = Loc.T("Main_RemoteAccessConnectionReadyTitle");
                RemoteAccessGuideIntroText.Text = Loc.TF("Main_RemoteAccessConnectionReadyIntro", displayName);
                RemoteAccessCopyCommandButton.Content = Loc.T(_remoteAccessCommandCopied ? "Main_Copied" : "Main_Copy");
                RelocalizeManagedRemoteDesktopPanels();
                RefreshRemoteDesktopBridge();
            }
            else if (!string.IsNullOrWhiteSpace(_remoteAccessCommandDeviceId))
            {
                var displayName = _remoteAccessCommandDisplayName ?? _remoteAccessCommandDeviceId;
                // A device with no visible command panel means the tunnel is still opening, so the
                // opening-tunnel text is shown.
                if (RemoteAccessCommandPanel.IsVisible)
                {
                    RemoteAccessGuideTitleText.Text = Loc.T("Main_RemoteAccessCommandReadyTitle");
                    RemoteAccessGuideIntroText.Text = Loc.TF(_remoteAccessCommandCopied
                        ? "Main_RemoteAccessCommandCopiedIntro"
                        : "Main_RemoteAccessCommandReadyIntro", displayName);
                    RemoteAccessCopyCommandButton.Content = Loc.T(_remoteAccessCommandCopied ? "Main_Copied" : "Main_Copy");
                }
                else
                {
                    RemoteAccessGuideTitleText.Text = Loc.T("Main_OpeningTunnelTitle");
                    RemoteAccessGuideIntroText.Text = Loc.TF("Main_OpeningTunnel", displayName);
                }
            }
            else
            {
                RemoteAccessGuideTitleText.Text = Loc.T("Main_RemoteAccessGuideTitle");
                RemoteAccessGuideIntroText.Text = Loc.T("Main_RemoteAccessGuideIntro");
                RemoteAccessGuideFootnoteText.Text = Loc.T("Main_RemoteAccessGuideNoCommandYet");
                RemoteAccessCopyCommandButton.Content = Loc.T("Main_Copy");
                RelocalizeManagedRemoteDesktopPanels();
            }
        });
    }
}
