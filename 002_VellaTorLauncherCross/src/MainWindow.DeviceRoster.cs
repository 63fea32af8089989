using VellaTor.Core.Devices;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross;

/// <summary>The Devices page roster read.</summary>
public partial class MainWindow
{
    /// <summary>
    /// Reads the account's devices and shows them. <paramref name="reachedTerminalState"/> runs once
    /// the page shows a final state (devices, empty, signed out or error). A result for an account
    /// that changed, or a refresh that was cancelled, changes nothing.
    /// </summary>
    private async Task RefreshDevicesCoreAsync(long generation, CancellationToken cancellationToken, Action reachedTerminalState)
    {
        bool Current() => !_isClosing && _accountGeneration.IsCurrent(generation) && !cancellationToken.IsCancellationRequested;
        void Show(DevicesScreenState state)
        {
            _devicesView.SetScreenState(state);
            reachedTerminalState();
        }

        if (_devices.Count == 0)
            _devicesView.SetScreenState(DevicesScreenState.Loading);
        var server = RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
        var paths = _folders.Select(folder => folder.LocalPath).Where(path => !string.IsNullOrWhiteSpace(path)).ToArray();
        var token = await _auth.ResolveFreshAccountAccessTokenAsync(server, paths);
        if (!Current())
            return;
        if (string.IsNullOrWhiteSpace(token))
        {
            // Another read (the agents' start, the presence clock) may have learnt first that the
            // relay ended the session.
            if (_auth.AccountSessionEndedByRelay())
                OnSessionExpired();
            Show(DevicesScreenState.NotSignedIn);
            return;
        }
        // The poll is recorded for the account it ran for, as the folder cards' relay evidence.
        var pollContext = CaptureDevicePresentationContext();
        // The account roster reconcile also applies the roster to clipboard sharing, and hands it to Send's targets.
        InviteFailureReason? failure = null;
        var roster = await ReconcileMyDevicesAsync(server, token, cancellationToken, generation, reason => failure = reason, ReconcileManualTransferTargets);
        if (!Current())
            return;
        // A roster the relay refuses to this session: the token is remembered as refused (a relay
        // may drop it before its stated expiry), and renewing the session tells whether this device
        // was removed from the account, which ends its session and stops its agents, or that the
        // session was ended (its refresh refused, as for an account deleted on another device),
        // which shows the session-expired banner. Otherwise the
        // roster is read again with the renewed token; twice at most, as a folder session taken
        // over from its agent may be refused in turn and is then refreshed.
        for (var renewals = 0; roster is null && failure == InviteFailureReason.AuthRejected && renewals < 2; renewals++)
        {
            DiagLog.Warn("DEVICES", $"device-list read failed: {failure}");
            AuthTokenService.NoteSessionRefusedByRelay(token);
            await MaybeRefreshSessionProactivelyAsync(force: true);
            if (!Current())
                return;
            if (_auth.AccountRefreshRefusedAsDeviceRevoked())
            {
                SetSessionExpiredBannerVisible(true);
                Show(DevicesScreenState.Revoked);
                return;
            }
            if (_auth.AccountSessionEndedByRelay())
            {
                OnSessionExpired();
                Show(DevicesScreenState.NotSignedIn);
                return;
            }
            var renewed = await _auth.ResolveFreshAccountAccessTokenAsync(server, paths);
            if (!Current())
                return;
            if (string.IsNullOrWhiteSpace(renewed) || renewed == token)
                break;
            token = renewed;
            roster = await ReconcileMyDevicesAsync(server, token, cancellationToken, generation, reason => failure = reason, ReconcileManualTransferTargets);
            if (!Current())
                return;
        }
        // A renewal that another refresh had in flight learns of the ended session only now.
        if (roster is null && failure == InviteFailureReason.AuthRejected && _auth.AccountSessionEndedByRelay())
        {
            OnSessionExpired();
            Show(DevicesScreenState.NotSignedIn);
            return;
        }
        _deviceReachability.Record(pollContext,
            roster is not null ? DeviceCatalogRefreshResult.Ok : DeviceCatalogRefreshResult.Unreachable,
            DateTimeOffset.UtcNow);
        if (roster is null)
        {
            DiagLog.Warn("DEVICES", $"device-list read failed: {failure}");
            // Devices already shown stay; the page reports the failure only when it has none.
            Show(_devices.Count > 0 ? DevicesScreenState.Populated : DevicesScreenState.Error);
            return;
        }
        var now = DateTimeOffset.UtcNow;
        // This device's own roster entry gives its presence on its card; the list holds the others.
        _thisDeviceOnline = roster.Any(d => d.IsThisDevice && !d.IsRevoked && DevicePresencePolicy.IsOnline(d.LastSeenAtUtc, now));
        var devices = ManualTransferTargetPolicy.ForDevicesPage(roster, _deviceCatalog.LocalDeviceId, now);
        _devices.Clear();
        foreach (var device in devices)
            _devices.Add(device);
        RefreshDevicesView();
        Show(devices.Count > 0 ? DevicesScreenState.Populated : DevicesScreenState.Empty);
    }
}
