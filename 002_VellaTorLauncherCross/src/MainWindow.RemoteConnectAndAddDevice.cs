/*
 * Handles three device-row flows on the main window: opening and refreshing SSH tunnels to other
 * devices over a relay, preparing the revoke-device prompt, and filling the add-device overlay
 * with a link, code and QR image. The copy, refresh and connect paths all start from
 * ResolveRemoteAccessContextAsync, which turns the server URL box into an API base URL plus an
 * access token, and they stop quietly when it yields nothing. Connecting captures an account
 * generation and a connect generation first and re-checks them after every await, so a superseded
 * attempt never touches the UI. The add-device path is guarded by a single in-flight flag and, for
 * account links, picks a live server folder, creates an invite with bounded retries, caches it and
 * publishes it.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Data.Sqlite;
using static VellaTor.Core.Localization.Loc;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// Async void handler for a row's copy-SSH request, so every failure must be caught here; the
    /// final catch logs and shows the generic failure toast. The device name is looked up
    /// case-insensitively and falls back to the raw id.
    /// </summary>
    private async void RemoteCopySshCommandRequestedFromDevicesView(object? sender, string deviceId)
    {
        var device = _devices.FirstOrDefault(d => string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
        var displayName = device?.DeviceName ?? deviceId;
        try
        {
            // Without a server URL or a usable token nothing can be copied, so the generic
            // copy-failed toast is shown.
            var context = await ResolveRemoteAccessContextAsync();
            if (context is null)
            {
                ShowToast(T("Main_ToastTitle_ConnectSsh"), T("Main_SshCommandCopyFailed"));
                return;
            }

            // The clipboard writer is passed in as TryCopyRemoteAccessCommandAsync, and no
            // cancellation token is supplied.
            var result = await _remoteAccess.CopySshCommandAsync(
                deviceId,
                context.Value.ServerUrl,
                context.Value.AccessToken,
                _deviceCatalog.LocalDeviceId,
                TryCopyRemoteAccessCommandAsync,
                default);
            // Runs before any result branch, so the roster reflects tunnel state after the copy
            // attempt whatever the outcome.
            ApplyTunnelStateToRoster();
            if (result is RemoteAccessCommandCopyResult.Copied)
            {
                ShowToast(T("Main_ToastTitle_ConnectSsh"), T("Main_SshCommandCopied"));
                return;
            }
            // The command was copied, but the toast reuses the username-unavailable text so the
            // user knows the login name still has to be filled in.
            if (result is RemoteAccessCommandCopyResult.CopiedWithoutUsername)
            {
                ShowToast(
                    T("Main_ToastTitle_ConnectSsh"),
                    Loc.TF("Main_RemoteAccessUsernameUnavailableIntro", displayName));
                return;
            }

            // TargetOffline and TargetUnverified share the no-response text, and TunnelClosed and
            // ListenerUnavailable share the tunnel-closed text; any other result gets the generic
            // failure.
            var message = result switch
            {
                RemoteAccessCommandCopyResult.TargetOffline => Loc.TF("Main_DeviceNoResponse", displayName),
                RemoteAccessCommandCopyResult.UsernameUnavailable => Loc.TF("Main_RemoteAccessUsernameUnavailableIntro", displayName),
                RemoteAccessCommandCopyResult.TargetUnverified => Loc.TF("Main_DeviceNoResponse", displayName),
                RemoteAccessCommandCopyResult.TunnelClosed or RemoteAccessCommandCopyResult.ListenerUnavailable
                    => Loc.TF("Main_TunnelClosedUnexpectedly", displayName),
                _ => T("Main_SshCommandCopyFailed")
            };
            ShowToast(T("Main_ToastTitle_ConnectSsh"), message);
        }
        catch (Exception ex)
        {
            DiagLog.Warn("REMOTE", $"row command copy failed: {ex.GetType().Name}: {ex.Message}");
            ShowToast(T("Main_ToastTitle_ConnectSsh"), T("Main_SshCommandCopyFailed"));
        }
    }

    /// <summary>
    /// Yields null when the server box is blank or no non-blank token can be obtained; callers
    /// treat null as "not signed in".
    /// </summary>
    private async Task<(string ServerUrl, string AccessToken)?> ResolveRemoteAccessContextAsync()
    {
        // A null Text is treated as empty and surrounding whitespace is removed before the blank
        // check.
        var rawServerUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(rawServerUrl))
        {
            return null;
        }

        // Prefer the current folder access token; the bootstrap session token
        // is the fallback.
        var serverUrl = RelayEndpointResolver.ResolveApiBaseUrl(rawServerUrl);
        var accessToken = await _auth.GetCurrentFolderAccessTokenForRelayAsync(serverUrl);
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            // The bootstrap session is requested without requiring an account session, and the
            // null-conditional chain turns a missing session or token into null.
            accessToken = (await EnsureBootstrapSessionAsync(
                rawServerUrl,
                requireAccountSession: false))?.AccessToken?.Trim();
        }
        // A token that is only whitespace also counts as missing, so the tuple is returned only
        // with a real token.
        return string.IsNullOrWhiteSpace(accessToken)
            ? null
            : (serverUrl, accessToken);
    }

    /// <summary>
    /// Re-checks the targets held by already-open tunnels.
    /// </summary>
    private async Task RefreshOpenRemoteTunnelStatesAsync()
    {
        // HasOpenTunnels is checked first, so the flag is never set when there is nothing to
        // refresh. Interlocked.Exchange returns the previous value: if two refreshes overlap, the
        // first swaps 0 to 1 and proceeds, while the second sees 1 and returns.
        if (!_remoteAccess.HasOpenTunnels
            || Interlocked.Exchange(ref _remoteTunnelRefreshActive, 1) != 0)
        {
            return;
        }

        try
        {
            // A missing context ends the refresh silently; the finally block still releases the
            // flag.
            var context = await ResolveRemoteAccessContextAsync();
            if (context is null)
            {
                return;
            }

            await _remoteAccess.RefreshTunnelTargetsAsync(
                context.Value.ServerUrl,
                context.Value.AccessToken,
                _deviceCatalog.LocalDeviceId);
        }
        catch (Exception ex)
        {
            // Refresh failures are only logged, never shown to the user.
            DiagLog.Warn("REMOTE", $"tunnel target refresh skipped: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            // Releasing in finally means an exception or early return can never leave later
            // refreshes permanently blocked.
            Interlocked.Exchange(ref _remoteTunnelRefreshActive, 0);
        }
    }

    /// <summary>
    /// Opens an SSH tunnel to the device's port 22 through the relay, copies the command and shows
    /// the connection panel. Both generations are captured before the first await;
    /// IsCurrentRemoteConnect after each await drops the result if the account changed or a newer
    /// connect began.
    /// </summary>
    private async Task RemoteConnectToDeviceAsync(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            ShowToast(T("Main_ToastTitle_ConnectSsh"), T("Main_DeviceIdMissing"));
            return;
        }
        var accountGeneration = _accountGeneration.Capture();
        var connectGeneration = _remoteAccess.CaptureConnectGeneration();

        var device = _devices.FirstOrDefault(d => string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
        var displayName = device?.DeviceName ?? deviceId;
        // The guide opens at once in an "opening tunnel" state, with its steps and footnote hidden
        // until a result arrives.
        ShowRemoteAccessGuide();
        // Remember what we're connecting to.
        _remoteAccessCommandDeviceId = deviceId;
        _remoteAccessCommandDisplayName = displayName;
        RemoteAccessGuideTitleText.Text = T("Main_OpeningTunnelTitle");
        RemoteAccessGuideIntroText.Text = Loc.TF("Main_OpeningTunnel", displayName);
        RemoteAccessGuideFootnoteText.IsVisible = false;
        RemoteAccessGuideStepsPanel.IsVisible = false;
        try
        {
            var context = await ResolveRemoteAccessContextAsync();
            // The staleness check comes before the null check, so an outdated attempt writes no
            // log, status or toast.
            if (!IsCurrentRemoteConnect(accountGeneration, connectGeneration))
            {
                return;
            }
            if (context is null)
            {
                AppendLog($"Couldn't connect to {displayName}: not signed in (no session token).");
                // Marks the row's command surface as unverified so no earlier command stays on
                // show for this device.
                InvalidateRemoteAccessCommandSurface(deviceId, RemoteAccessTunnelValidationStatus.TargetUnverified);
                ShowToast(T("Main_ToastTitle_ConnectSsh"), T("Main_DeviceIdMissing"));
                return;
            }

            AppendLog($"Connecting (SSH) to {displayName} over the relay…");
            ShowToast(T("Main_ToastTitle_ConnectSsh"), Loc.TF("Main_OpeningTunnel", displayName));
            ProductAnalytics.Capture("remote_browse_used");
            // 22 is the SSH port on the target; AppendLog is passed as the progress log callback.
            var handle = await _remoteAccess.ConnectAsync(
                context.Value.ServerUrl,
                deviceId,
                22,
                context.Value.AccessToken,
                AppendLog,
                _auth.AccountSessionPath,
                _deviceCatalog.LocalDeviceId);
            if (!IsCurrentRemoteConnect(accountGeneration, connectGeneration))
            {
                return;
            }

            // Copy now and report the result. An offline target, an unavailable
            // username or a missing listener closes the tunnel again.
            var copyResult = await _remoteAccess.CopySshCommandAsync(
                deviceId,
                context.Value.ServerUrl,
                context.Value.AccessToken,
                _deviceCatalog.LocalDeviceId,
                static _ => Task.FromResult(false));
            // Staleness is checked again because the copy step awaited the relay.
            if (!IsCurrentRemoteConnect(accountGeneration, connectGeneration))
            {
                return;
            }
            // These three results stop the tunnel and are rethrown as
            // RemoteAccessTargetNotReadyException, handled below. ListenerUnavailable falls to the
            // default arm and becomes Unverified.
            if (copyResult is
                RemoteAccessCommandCopyResult.TargetOffline or
                RemoteAccessCommandCopyResult.UsernameUnavailable or
                RemoteAccessCommandCopyResult.ListenerUnavailable)
            {
                _remoteAccess.StopTunnel(deviceId);
                throw new RemoteAccessTargetNotReadyException(
                    copyResult switch
                    {
                        RemoteAccessCommandCopyResult.TargetOffline => RemoteTargetAvailability.Offline,
                        RemoteAccessCommandCopyResult.UsernameUnavailable => RemoteTargetAvailability.UsernameUnavailable,
                        _ => RemoteTargetAvailability.Unverified
                    });
            }
            // If the tunnel state is gone, the InvalidOperationException reaches the generic catch
            // and shows the couldn't-connect toast with this message.
            var state = _remoteAccess.TunnelState(deviceId)
                ?? throw new InvalidOperationException("Remote Access listener disappeared before its command was shown.");
            var command = state.SshCommand;
            var copied = copyResult is RemoteAccessCommandCopyResult.Copied or
                RemoteAccessCommandCopyResult.CopiedWithoutUsername;
            // True when the command was copied without a username or the tunnel reports
            // UsernameUnavailable or Unverified; it adds the REMOTE_USERNAME hint to the log and
            // picks the username toast.
            var usernameUnavailable = copyResult == RemoteAccessCommandCopyResult.CopiedWithoutUsername ||
                state.Availability == RemoteTargetAvailability.UsernameUnavailable ||
                state.Availability == RemoteTargetAvailability.Unverified;
            // For example, a copied command with a known username logs "SSH tunnel to X is ready
            // on this device; command copied. It stays open until…", with no replacement hint.
            AppendUserLog(
                $"SSH tunnel to {displayName} is ready on this device" +
                (copied ? "; command copied. " : "; use Copy SSH command. ") +
                (usernameUnavailable ? "Replace REMOTE_USERNAME with that device's login name. " : string.Empty) +
                "It stays open until you press Disconnect on the device row or quit the app.");
            AppendLog($"Remote Access command for {displayName}: {command}");
            ApplyTunnelStateToRoster();
            // The remote desktop bridge is optional: a SocketException while allocating a local
            // viewer port is logged and toPair stays null, but the connection panel is still
            // shown. Other exceptions go to the outer catch.
            RemoteDesktopBridgeSession? toPair = null;
            try
            {
                toPair = new RemoteDesktopBridgeSession(
                    deviceId, handle.LocalPort,
                    handle.SshUsername, device?.Platform,
                    RemoteDesktopBridgeCommand.FindAvailableLocalPort());
            }
            catch (SocketException ex)
            {
                AppendLog($"Remote desktop bridge: could not allocate a local viewer port — {ex.Message}");
            }
            ShowRemoteAccessConnection(deviceId, displayName, command, copied, toPair);
            // Toast text precedence: username-unavailable wins over copied, which wins over ready.
            ShowToast(T("Main_ToastTitle_ConnectSsh"), Loc.TF(usernameUnavailable
                ? "Main_RemoteAccessUsernameUnavailableIntro"
                : copied ? "Main_RemoteAccessCommandCopiedIntro" : "Main_RemoteAccessCommandReadyIntro", displayName));
        }
        catch (OperationCanceledException) when (!IsCurrentRemoteConnect(accountGeneration, connectGeneration))
        {
            // Cancellation is swallowed only for a stale connect; a cancellation in the current
            // connect fails the filter and reaches the generic catch.
            return;
        }
        catch (RemoteAccessTargetNotReadyException ex)
        {
            if (!IsCurrentRemoteConnect(accountGeneration, connectGeneration))
            {
                return;
            }

            // Maps the exception's availability back to a validation status, mirroring the mapping
            // used when it was thrown.
            var validationStatus = ex.Availability switch
            {
                RemoteTargetAvailability.Offline => RemoteAccessTunnelValidationStatus.TargetOffline,
                RemoteTargetAvailability.UsernameUnavailable => RemoteAccessTunnelValidationStatus.UsernameUnavailable,
                _ => RemoteAccessTunnelValidationStatus.TargetUnverified
            };
            InvalidateRemoteAccessCommandSurface(deviceId, validationStatus);
            // Only a missing username gets its own text; offline and unverified targets both get
            // the no-response message.
            var message = ex.Availability == RemoteTargetAvailability.UsernameUnavailable
                ? Loc.TF("Main_RemoteAccessUsernameUnavailableIntro", displayName)
                : Loc.TF("Main_DeviceNoResponse", displayName);
            ShowToast(T("Main_ToastTitle_ConnectSsh"), message);
        }
        catch (TimeoutException)
        {
            if (!IsCurrentRemoteConnect(accountGeneration, connectGeneration))
            {
                return;
            }
            // A timeout is treated as an unverified target rather than an offline one.
            InvalidateRemoteAccessCommandSurface(deviceId, RemoteAccessTunnelValidationStatus.TargetUnverified);
            ShowToast(T("Main_ToastTitle_ConnectSsh"), Loc.TF("Main_DeviceNoResponse", displayName));
        }
        catch (Exception ex)
        {
            if (!IsCurrentRemoteConnect(accountGeneration, connectGeneration))
            {
                return;
            }
            // Any other failure shows its exception message inside the couldn't-connect text.
            InvalidateRemoteAccessCommandSurface(deviceId, RemoteAccessTunnelValidationStatus.TargetUnverified);
            ShowToast(T("Main_ToastTitle_ConnectSsh"), Loc.TF("Main_CouldntConnect", displayName, ex.Message));
        }
    }

    /// <summary>
    /// Runs the same revoke flow as a device-row request, with this window as sender.
    /// </summary>
    internal void QaOpenRevokeDevice(string deviceId) => RevokeRequestedFromDevicesView(this, deviceId);

    private void RevokeRequestedFromDevicesView(object? sender, string deviceId)
    {
        // QA fixture devices are ignored before any other check, so they never reach the toast or
        // the overlay.
        if (IsQaFixtureDevice(deviceId))
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            ShowToast(T("Main_ToastTitle_Revoke"), T("Main_DeviceIdMissing"));
            return;
        }

        var selfDeviceId = _deviceCatalog.LocalDeviceId;
        // Both the catalog's local id and _deviceId are compared, so this device cannot be revoked
        // under either identity.
        if (SameDeviceId(deviceId, selfDeviceId) || SameDeviceId(deviceId, _deviceId))
        {
            ShowToast(T("Main_ToastTitle_Revoke"), T("Main_CannotRevokeThisDevice"));
            return;
        }

        // The roster is searched first, then the catalog; if the name is blank or no device
        // matches, the id is shown instead.
        var target = _devices.FirstOrDefault(d => SameDeviceId(d.DeviceId, deviceId))
            ?? _deviceCatalog.Devices.FirstOrDefault(d => SameDeviceId(d.DeviceId, deviceId));
        var displayName = !string.IsNullOrWhiteSpace(target?.DeviceName)
            ? target.DeviceName
            : deviceId;
        // Prefers the matched device's stored id over the caller's spelling, which may differ in
        // case, hyphens or GUID format.
        _pendingRevokeDeviceId = target?.DeviceId ?? deviceId;
        _pendingRevokeDeviceName = displayName;
        RevokeDeviceTitleText.Text = Loc.TF("Main_RevokeDeviceTitleNamed", displayName);
        RevokeDeviceBodyText.Text = T("Main_RevokeDeviceBody");
        // The lost-device checkbox is reset on every open, and focus starts on Cancel.
        RevokeDeviceLostCheckBox.IsChecked = false;
        RevokeDeviceOverlay.IsVisible = true;
        FocusModalInitialControl(RevokeDeviceOverlay, RevokeDeviceCancelButton);
    }

    /// <summary>
    /// Blank or null on either side is never a match, not even two blanks. After trimming, ids are
    /// compared case-insensitively. If both parse as GUIDs, their values are compared, so
    /// "{0f8fad5b-d9cb-469f-a165-70867728950e}" matches "0F8FAD5BD9CB469FA16570867728950E".
    /// Otherwise hyphens are removed and the comparison is repeated, so "ab-12" matches "AB12".
    /// </summary>
    internal static bool SameDeviceId(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }

        var normalizedLeft = left.Trim();
        var normalizedRight = right.Trim();
        if (string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return Guid.TryParse(normalizedLeft, out var leftGuid)
            && Guid.TryParse(normalizedRight, out var rightGuid)
            ? leftGuid == rightGuid
            : string.Equals(
                normalizedLeft.Replace("-", string.Empty, StringComparison.Ordinal),
                normalizedRight.Replace("-", string.Empty, StringComparison.Ordinal),
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Routes the roster's join request straight to the join-folder overlay.
    /// </summary>
    private void JoinRequestedFromDevicesView(object? sender, EventArgs e) => OpenJoinFolderOverlay();

    /// <summary>
    /// Async void bridge from the roster event to the awaitable open.
    /// </summary>
    private async void AddDeviceRequestedFromDevicesView(object? sender, EventArgs e)
    {
        await OpenAddDeviceOverlayAsync();
    }

    private async Task OpenAddDeviceOverlayAsync()
    {
        // Coalesce overlapping opens into one mint; the one already in flight
        // is shown instead of minting again.
        if (_addDeviceMintInFlight)
        {
            // A second open only makes the overlay visible again; it starts no new mint and does
            // not wait for the one in flight.
            DiagLog.Step("AUTH", "add-device mint already in flight — showing it instead of minting again");
            AddDeviceOverlay.IsVisible = true;
            return;
        }
        // Set before the first await so a reentrant open during the mint sees it; finally clears
        // it even if the mint throws.
        _addDeviceMintInFlight = true;
        try { await MintAndShowAddDeviceLinkAsync(); }
        finally { _addDeviceMintInFlight = false; }
    }

    /// <summary>
    /// Resets the overlay to a loading state: the link is cleared, "------" stands in for the code,
    /// copy is disabled and the loading text shows until a QR image is set.
    /// </summary>
    private void ShowAddDevicePlaceholder()
    {
        ResetAddDeviceCopyFeedback();
        _deviceLinkUrl = string.Empty;
        AddDeviceCodeHeaderText.IsVisible = true;
        AddDeviceCodeText.IsVisible = true;
        AddDeviceNoCodeText.IsVisible = false;
        AddDeviceCodeText.Text = "------";
        AddDeviceCodeTtlText.Text = string.Empty;
        AddDeviceCopyLinkButton.IsEnabled = false;
        AddDeviceLinkTextBox.Text = string.Empty;
        AutomationProperties.SetName(AddDeviceLinkTextBox, string.Empty);
        AddDeviceQrImage.Source = null;
        AddDeviceQrLoadingText.IsVisible = true;
        SetAddDeviceStatus(string.Empty, true);
    }

    /// <summary>
    /// Reused only when the cached link parses and the server resolves it with status "ok". A parse
    /// failure, any other failure or another status clears the cache and yields NotReusable.
    /// Offline and transport-unavailable failures keep the cache, show a cannot-reach-server status
    /// and yield HandledFailure.
    /// </summary>
    private async Task<AccountLinkInviteReuseResult> VerifyCachedAccountLinkInviteAsync(string serverUrl, (string ShareUrl, DateTimeOffset ExpiresAtUtc) cached)
    {
        if (!InviteService.TryParseInviteLink(cached.ShareUrl, out var cachedParts) || cachedParts is null)
        {
            _lastAccountLinkInvite = null;
            return AccountLinkInviteReuseResult.NotReusable;
        }

        var apiServerUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
        var service = new InviteService(apiServerUrl, string.Empty, AppendLog);
        var resolveResult = await service.ResolveInviteAsync(
            cachedParts.InviteId,
            cachedParts.InviteSecret);
        if (!resolveResult.IsSuccess || resolveResult.Value is null)
        {
            if (resolveResult.FailureReason is InviteFailureReason.Offline or InviteFailureReason.TransportUnavailable)
            {
                SetAddDeviceStatus(T("Main_CannotReachServer"), true);
                return AccountLinkInviteReuseResult.HandledFailure;
            }

            _lastAccountLinkInvite = null;
            return AccountLinkInviteReuseResult.NotReusable;
        }

        if (!string.Equals(resolveResult.Value.Status, "ok", StringComparison.OrdinalIgnoreCase))
        {
            _lastAccountLinkInvite = null;
            DiagLog.Step("AUTH", $"cached account-link invite is no longer reusable status={resolveResult.Value.Status}");
            return AccountLinkInviteReuseResult.NotReusable;
        }

        return AccountLinkInviteReuseResult.Reused;
    }

    /// <summary>
    /// Shows the code and link for a device-link value. The expiry text is computed from
    /// ExpiresAtUtc minus the current UTC time, so a value expiring in ten minutes shows roughly
    /// ten minutes.
    /// </summary>
    private void PublishAddDeviceMint(DeviceLinkValue value, bool reused)
    {
        AddDeviceCodeHeaderText.IsVisible = true;
        AddDeviceCodeText.IsVisible = true;
        AddDeviceNoCodeText.IsVisible = false;
        _deviceLinkUrl = value.AuthUrl;
        AddDeviceCodeText.Text = value.Code;
        // ShowAddDeviceLink resets the footnote to the normal variant and hides the QR loading
        // text.
        ShowAddDeviceLink(value.AuthUrl);
        AddDeviceCodeTtlText.Text = Loc.TF("Main_LinkAndCodeExpire", LauncherHelpers.FormatDurationWords(value.ExpiresAtUtc - DateTimeOffset.UtcNow));
        SetAddDeviceStatus(string.Empty, false);
        DiagLog.Ok("AUTH", $"device-link {(reused ? "reused" : "created")} authId={value.AuthId}");
    }

    /// <summary>
    /// The account-link variant has no code: it hides the code header and text and shows the
    /// no-code text.
    /// </summary>
    private void PublishAccountLinkInvite(string shareUrl, DateTimeOffset expiresAtUtc, bool reused)
    {
        _deviceLinkUrl = shareUrl;
        AddDeviceCodeHeaderText.IsVisible = false;
        AddDeviceCodeText.IsVisible = false;
        AddDeviceNoCodeText.IsVisible = true;
        ShowAddDeviceLink(shareUrl);
        // Must follow ShowAddDeviceLink, which switches the footnote back to the normal variant;
        // in the other order the link-only footnote would be hidden.
        ShowAddDeviceFootnote(true);
        AddDeviceCodeTtlText.Text = Loc.TF(
            "Main_LinkExpiresAddsAccount",
            LauncherHelpers.FormatDurationWords(expiresAtUtc - DateTimeOffset.UtcNow));
        SetAddDeviceStatus(string.Empty, false);
        // Only the reuse case is logged here; the create path logs its own success.
        if (reused)
        {
            DiagLog.Ok("AUTH", "account-link invite reused — not minting another");
        }
    }

    /// <summary>
    /// Chooses a live, non-pending server folder, creates an account-scope invite, uploads its
    /// envelope, builds the share URL, caches it and publishes it. Failures are reported in the
    /// overlay and returned as HandledFailure.
    /// </summary>
    private async Task<AccountLinkInviteFallbackResult> TryPopulateAccountLinkInviteAsync(string serverUrl, string accessToken)
    {
        var folderId = GetActiveFolderId();
        var apiServerUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
        var serverFolders = await LoadServerFoldersAsync(apiServerUrl, accessToken);
        // Server folders with a null id are carried as empty strings.
        var liveFolderIds = serverFolders.Select(f => f.FolderId ?? string.Empty).ToList();
        var linkableFolderIds = ExcludePendingFolderRemovalIds(liveFolderIds, PendingFolderRemovalIds());
        var linkFolderId = SelectNonPendingFolderForAccountLinkInvite(folderId, linkableFolderIds, PendingFolderRemovalIds());
        if (string.IsNullOrWhiteSpace(linkFolderId))
        {
            FailAddDeviceMint(T("Main_NoLiveFolderYet"));
            return AccountLinkInviteFallbackResult.HandledFailure;
        }

        // When the linkable folder differs from the active one, the first local folder entry is
        // pointed at it, or a fallback entry is added if there is none. Settings are saved and
        // views refreshed so the local active folder matches the linked one.
        if (!string.Equals(linkFolderId, folderId, StringComparison.Ordinal))
        {
            var previousId = folderId;
            folderId = linkFolderId;
            if (_folders.Count == 0)
            {
                var fallbackPath = FallbackLocalPathForAccountFolder(folderId);
                _folders.Add(new FolderEntry(
                    LocalPath: fallbackPath,
                    FolderId: folderId,
                    DisplayName: T("Main_MyFolderDefault"),
                    Summary: "",
                    SyncRequested: false,
                    ClientAuthoritative: false,
                    LastSyncSucceeded: false,
                    HadLocalChanges: false,
                    HasAdvisories: false,
                    ProtectedRemoval: FolderAccessRemovalReason.None,
                    DeviceLimitReached: false));
            }
            else
            {
                // The with expression replaces the first entry with a copy that differs only in
                // FolderId.
                _folders[0] = _folders[0] with { FolderId = folderId };
            }

            SaveSettings();
            RefreshFolderViewModels();
            DiagLog.Warn("AUTH", $"add-device active folder '{previousId}' is not live; using account folder '{folderId}' for link");
        }

        var service = new InviteService(
            apiServerUrl,
            string.Empty,
            AppendLog);
        DiagLog.Step("AUTH", $"account-link fallback create invite folder={folderId} liveFolders={linkableFolderIds.Count}");
        var result = await service.CreateInviteAsync(
            folderId,
            _deviceId,
            EnsureLocalDeviceName(),
            60,
            null,
            "account",
            accessToken);
        // On folder-not-found or access-denied, the active folder is reconciled with the server,
        // and creation is retried once only if that yields a different non-blank id.
        if (!result.IsSuccess &&
            result.FailureReason is InviteFailureReason.FolderNotFound or InviteFailureReason.FolderAccessDenied)
        {
            var reconciled = await TryReconcileActiveFolderAsync(
                apiServerUrl,
                accessToken);
            if (!string.IsNullOrWhiteSpace(reconciled) && !string.Equals(reconciled, folderId, StringComparison.Ordinal))
            {
                folderId = reconciled;
                result = await service.CreateInviteAsync(
                    folderId,
                    _deviceId,
                    EnsureLocalDeviceName(),
                    60,
                    null,
                    "account",
                    accessToken);
            }
        }

        // Retry once on a transient failure.
        if (!result.IsSuccess && InviteRetryPolicy.IsTransient(result.FailureReason))
        {
            // This retry can follow the reconcile retry, so one call makes at most three create
            // requests.
            DiagLog.Warn("AUTH", $"account-link create invite failed transiently (reason={result.FailureReason}); retrying once");
            SetAddDeviceStatus(T("Main_LinkRetrying"), true);
            result = await service.CreateInviteAsync(
                folderId,
                _deviceId,
                EnsureLocalDeviceName(),
                60,
                null,
                "account",
                accessToken);
        }

        // A final failure is logged, sent as a telemetry notice tagged with the reason, and shown
        // in the overlay using a message key chosen from that reason.
        if (!result.IsSuccess || result.Value is null)
        {
            DiagLog.Fail("AUTH", "account-link", $"create invite failed folder={folderId} reason={result.FailureReason}");
            Telemetry.CaptureNotice(
                $"Creating a device-link invite failed (reason={result.FailureReason}); "
                + "the Link a device dialog showed the user a dead end.",
                "launcher-auth",
                new[] { $"launcher-device-link-create-failed-{result.FailureReason}" });
            FailAddDeviceMint(T(AccountLinkCreateFailureKey(result.FailureReason)));
            return AccountLinkInviteFallbackResult.HandledFailure;
        }

        // The uploaded envelope result is folded into the join URL to form the link that is
        // shared.
        var encryptedBundle = await TryUploadInviteEnvelopeAsync(service, folderId, result.Value, accessToken);
        var shareUrl = AppendWrapSecretToJoinUrl(result.Value.JoinUrl, encryptedBundle);

        // Cached so a later open can check it with VerifyCachedAccountLinkInviteAsync instead of
        // creating a new invite.
        _lastAccountLinkInvite = (shareUrl, result.Value.ExpiresAtUtc);
        PublishAccountLinkInvite(shareUrl, result.Value.ExpiresAtUtc, reused: false);
        DiagLog.Ok("AUTH", $"account-link invite created folder={folderId}");
        Funnel.Event("account_link_invite_created", null);
        return AccountLinkInviteFallbackResult.Ready;
    }

    /// <summary>
    /// Exactly one of the two footnote variants is visible after each call.
    /// </summary>
    private void ShowAddDeviceFootnote(bool linkOnly)
    {
        AddDeviceFootnoteText.IsVisible = !linkOnly;
        AddDeviceLinkOnlyFootnoteText.IsVisible = linkOnly;
    }

    /// <summary>
    /// Exactly one of the two subtitle variants is visible; the at-limit one shows only when
    /// atDeviceLimit is true.
    /// </summary>
    private void ShowAddDeviceSubtitle(bool atDeviceLimit)
    {
        AddDeviceSubtitleText.IsVisible = !atDeviceLimit;
        AddDeviceSubtitleAtLimitText.IsVisible = atDeviceLimit;
    }

    /// <summary>
    /// Shows the link row and QR image for a URL, and remembers the URL in _lastAddDeviceLink.
    /// </summary>
    private void ShowAddDeviceLink(string url)
    {
        ResetAddDeviceCopyFeedback();
        AddDeviceCodeSection.IsVisible = true;
        AddDeviceLinkRow.IsVisible = true;
        ShowAddDeviceSubtitle(false);
        ShowAddDeviceFootnote(false);
        _lastAddDeviceLink = url;
        AddDeviceLinkTextBox.Text = url;
        AutomationProperties.SetName(AddDeviceLinkTextBox, url);
        try
        {
            // A QR generation failure is only logged; the link text stays usable and the loading
            // text is still hidden.
            AddDeviceQrImage.Source = QrCodeGenerator.GenerateQrCode(url, 6);
        }
        catch (Exception ex)
        {
            AppendLog($"Pair QR error: {ex.Message}");
        }

        AddDeviceQrLoadingText.IsVisible = false;
        // Copy is enabled only for a non-blank URL.
        AddDeviceCopyLinkButton.IsEnabled = !string.IsNullOrWhiteSpace(url);
    }

    private async void AddDeviceCopyLinkClicked(object? sender, RoutedEventArgs e)
    {
        // The task is stored before it is awaited, so other code can await the same copy instead
        // of starting another.
        PendingAddDeviceCopy = CopyAddDeviceLinkAsync();
        await PendingAddDeviceCopy;
    }
}
