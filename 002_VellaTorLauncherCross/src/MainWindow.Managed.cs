/*
 * Drives the managed Remote Desktop panel: it fetches a target's capability from the relay,
 * decides whether the opener is enabled and why not, and turns session status changes into
 * localized text. Account and device teardown use it to capture the outgoing account scope, clear
 * the scoped credential and reset the persisted remote-desktop.json configuration to disabled.
 * Manual-transfer E2E preparation runs on the thread pool under the device operation gate and,
 * when it can be acquired, the publication gate, and rechecks that the captured account context is
 * still current before it resolves a token. The bearer providers built at the end share one
 * captured preparation context and can hand out a prewarmed first bearer.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Threading;
using VellaTor.Core.Localization;
using VellaTor.Core.RemoteAccess;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.RemoteDesktop;
using VellaTor.Launcher.Cross.DeviceIdentity;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// Asks the relay for the target's info with a 15-second timeout. An HTTP failure, a
    /// cancellation or the timeout leaves the capability null, and that null is still published and
    /// rendered like any other result.
    /// </summary>
    private async Task RefreshManagedRemoteDesktopCapabilityAsync(string targetDeviceId)
    {
        // With no session object the managed services are not set up yet, and a blank target has
        // nothing to query, so both cases return without touching UI state.
        if (_managedRemoteDesktopSession == null || string.IsNullOrWhiteSpace(targetDeviceId)) return;
        RemoteDesktopCapability? capability = null;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // A client is built for each call. The server URL, the relay access token for that URL
            // and the device id are all passed as callbacks, so they are read when the request
            // runs rather than when the client is built.
            var client = new RemoteDesktopRelayClient(
                VellaTor.Core.ClientVersionInfo.CreateStrictPooledRelayClient(),
                ReadManagedRemoteDesktopServerUrl,
                serverUrl => _auth.GetAccountAccessTokenForRelay(serverUrl),
                () => _deviceId);
            // A null response and a response without a capability both leave the capability null.
            capability = (await client.GetTargetInfoAsync(targetDeviceId, timeout.Token))?.Capability;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException) { }

        // Publish from the UI thread.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // A late refresh result must not overwrite the state of a different target
            // selected while this request was in flight.
            if (!string.Equals(_managedRemoteDesktopTargetDeviceId, targetDeviceId,
                    StringComparison.Ordinal)) return;
            _managedRemoteDesktopTargetCapability = capability;
            RenderManagedRemoteDesktopAvailability();
        });
    }

    /// <summary>
    /// Clearing the target id here also drops any refresh still in flight. Its ordinal comparison
    /// against the now null id fails, so a late result is never written back onto a hidden panel.
    /// </summary>
    void HideManagedRemoteDesktop()
    {
        ManagedRemoteDesktopPanel.IsVisible = false;
        ManagedRemoteDesktopSetupPanel.IsVisible = false;
        _managedRemoteDesktopTargetDeviceId = null;
        _managedRemoteDesktopTargetCapability = null;
    }

    /// <summary>
    /// Renders the opener's enabled state and, while no session is active, the reason the
    /// target is unavailable.
    /// </summary>
    void RenderManagedRemoteDesktopAvailability()
    {
        // The field is read once, so the enabled check and the unavailable reason both use the
        // same capability even if a refresh replaces it meanwhile.
        var capability = _managedRemoteDesktopTargetCapability;
        var capabilityAvailable = RemoteDesktopSessionService.CanOpen(capability);
        // A session counts as active only when it exists and its status is not terminal. A null
        // session counts as inactive.
        var operationActive = _managedRemoteDesktopSession is { Status.IsTerminal: false };
        // The opener needs both an allowing capability and no session in progress. A capable
        // target is still locked while a session runs.
        ManagedRemoteDesktopOpenButton.IsEnabled = capabilityAvailable && !operationActive;
        ManagedRemoteDesktopDisconnectButton.IsVisible = operationActive;
        // While a session is active, OnManagedRemoteDesktopStatusChanged owns the status text, so
        // the availability reason is not written over it.
        if (operationActive) return;
        // The tunnel state is passed to UnavailableReason on its own and also feeds the online
        // flag. For example, with an open tunnel the target counts as online without any device
        // row or presence lookup.
        var tunnelOpen = HasLiveManagedRemoteDesktopTunnel(_managedRemoteDesktopTargetDeviceId);
        var online = tunnelOpen || IsManagedRemoteDesktopTargetOnline(_managedRemoteDesktopTargetDeviceId);
        ManagedRemoteDesktopStatusText.Text = capabilityAvailable
            ? string.Empty
            : DescribeReason(RemoteDesktopSessionService.UnavailableReason(
                capability, online, tunnelOpen));
    }

    /// <summary>
    /// True while this process holds a live tunnel to the Remote Desktop target — the shared
    /// remote-access tunnel whose bridge session or command targets the same device, or any
    /// tunnel the remote-access service reports open — and no tunnel invalidation has been shown.
    /// </summary>
    bool HasLiveManagedRemoteDesktopTunnel(string? targetDeviceId)
    {
        // A blank target never has a tunnel.
        if (string.IsNullOrWhiteSpace(targetDeviceId)) return false;
        var session = _remoteDesktopBridgeSession;
        // The bridge session's device id is matched case-insensitively, and only while no tunnel
        // invalidation is being shown.
        if (session != null
            && string.Equals(session.DeviceId, targetDeviceId, StringComparison.OrdinalIgnoreCase)
            && _remoteAccessShownInvalidation is null)
            return true;
        // The remote-access command's target is a second way to match, under the same invalidation
        // rule.
        if (!string.IsNullOrWhiteSpace(_remoteAccessCommandDeviceId)
            && string.Equals(_remoteAccessCommandDeviceId, targetDeviceId, StringComparison.OrdinalIgnoreCase)
            && _remoteAccessShownInvalidation is null)
            return true;
        // As a last resort the remote-access service is asked. A null service yields false.
        return _remoteAccess?.IsTunnelOpen(targetDeviceId) == true;
    }

    /// <summary>
    /// Whether the target is reachable through a live tunnel, or reported online by its device
    /// row or its presence.
    /// </summary>
    bool IsManagedRemoteDesktopTargetOnline(string? targetDeviceId)
    {
        // A blank target is offline.
        if (string.IsNullOrWhiteSpace(targetDeviceId)) return false;
        // A live tunnel wins first, then the device row, then presence. Each later check runs only
        // when the earlier ones fail.
        if (HasLiveManagedRemoteDesktopTunnel(targetDeviceId)) return true;
        // Takes the first row whose id matches case-insensitively. When no row matches, presence
        // decides.
        var row = _devices.FirstOrDefault(d => string.Equals(
            d.DeviceId, targetDeviceId, StringComparison.OrdinalIgnoreCase));
        if (row is { IsOnline: true }) return true;
        // Presence is evaluated at the current UTC time.
        return PresenceFor(targetDeviceId, DateTimeOffset.UtcNow).Online;
    }

    /// <summary>
    /// The services are ensured first because the setup object is dereferenced with the
    /// null-forgiving operator just below.
    /// </summary>
    void ShowManagedRemoteDesktopSetup()
    {
        EnsureManagedRemoteDesktopServices();
        ManagedRemoteDesktopSetupPanel.IsVisible = true;
        // The stored backend port is shown formatted with the invariant culture.
        ManagedRemoteDesktopSetupPortBox.Text = _managedRemoteDesktopSetup!.Current.BackendPort
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
        // A missing store and an unprotected store are handled alike. All three setup inputs are
        // disabled and the no-store reason is shown.
        if (_managedRemoteDesktopCredentials?.IsProtected != true)
        {
            ManagedRemoteDesktopSetupButton.IsEnabled = false;
            ManagedRemoteDesktopSetupPasswordBox.IsEnabled = false;
            ManagedRemoteDesktopSetupPortBox.IsEnabled = false;
            // A delegate is stored instead of the text so that
            // RelocalizeManagedRemoteDesktopPanels can produce the message again in a newly chosen
            // language.
            _managedRemoteDesktopSetupStatusSource = () => Loc.T("Main_ManagedRemoteDesktopSetupNoStore");
            ManagedRemoteDesktopSetupStatusText.Text = _managedRemoteDesktopSetupStatusSource();
        }
        else
        {
            // A protected store re-enables all three inputs. The earlier status source is left as
            // it was.
            ManagedRemoteDesktopSetupButton.IsEnabled = true;
            ManagedRemoteDesktopSetupPasswordBox.IsEnabled = true;
            ManagedRemoteDesktopSetupPortBox.IsEnabled = true;
        }
    }

    /// <summary>
    /// Re-renders the visible panels after a language change. The intro uses the target's display
    /// name and falls back to its device id when the name is blank.
    /// </summary>
    void RelocalizeManagedRemoteDesktopPanels()
    {
        if (ManagedRemoteDesktopPanel.IsVisible && !string.IsNullOrWhiteSpace(_managedRemoteDesktopTargetDeviceId))
        {
            ManagedRemoteDesktopIntroText.Text = Loc.TF("Main_ManagedRemoteDesktopIntro",
                string.IsNullOrWhiteSpace(_managedRemoteDesktopTargetDisplayName)
                    ? _managedRemoteDesktopTargetDeviceId
                    : _managedRemoteDesktopTargetDisplayName);
            var session = _managedRemoteDesktopSession;
            // A running session re-runs the status handler so that its state text is translated
            // again. Otherwise the availability reason is rebuilt.
            if (session != null && !session.Status.IsTerminal)
                OnManagedRemoteDesktopStatusChanged(session.Status);
            else
                RenderManagedRemoteDesktopAvailability();
        }
        // The setup status is refreshed only when a source delegate was recorded.
        if (ManagedRemoteDesktopSetupPanel.IsVisible && _managedRemoteDesktopSetupStatusSource != null)
            ManagedRemoteDesktopSetupStatusText.Text = _managedRemoteDesktopSetupStatusSource();
    }

    /// <summary>
    /// On the UI thread it reads the server box directly and caches the trimmed value. Off the UI
    /// thread it cannot touch the control, so it returns the cached value from an earlier read.
    /// </summary>
    string ReadManagedRemoteDesktopServerUrl()
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            var value = (ServerUrlTextBox.Text ?? string.Empty).Trim();
            _managedRemoteDesktopServerUrl = value;
            return value;
        }
        try
        {
            // The cache update is queued without waiting, so it only affects later off-thread
            // calls. Failures both inside and around the queued update are swallowed.
            _ = Dispatcher.UIThread.InvokeAsync(() =>
            {
                try { _managedRemoteDesktopServerUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim(); }
                catch { }
            });
        }
        catch { }
        return _managedRemoteDesktopServerUrl;
    }

    /// <summary>
    /// Does nothing when no session exists.
    /// </summary>
    void ManagedRemoteDesktopDisconnectClicked(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        => _managedRemoteDesktopSession?.Disconnect();

    void OnManagedRemoteDesktopStatusChanged(RemoteDesktopSessionStatus status)
    {
        // Calls from background threads are re-posted to the UI thread without blocking and
        // re-enter this same method there.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OnManagedRemoteDesktopStatusChanged(status));
            return;
        }
        // Only the Failed state shows a reason, mapped through DescribeReason. Any state not
        // listed, including a terminal non-failed one, clears the text.
        ManagedRemoteDesktopStatusText.Text = status.State switch
        {
            RemoteDesktopSessionState.CheckingCapability => Loc.T("Main_ManagedRemoteDesktopStateChecking"),
            RemoteDesktopSessionState.Authorizing => Loc.T("Main_ManagedRemoteDesktopStateAuthorizing"),
            RemoteDesktopSessionState.AuthenticatingBackend => Loc.T("Main_ManagedRemoteDesktopStateAuthenticatingBackend"),
            RemoteDesktopSessionState.WaitingForViewer => Loc.T("Main_ManagedRemoteDesktopStateWaitingForViewer"),
            RemoteDesktopSessionState.AwaitingViewerConfirmation => Loc.T("Main_ManagedRemoteDesktopStateAwaitingViewerConfirmation"),
            RemoteDesktopSessionState.Connected => Loc.T("Main_ManagedRemoteDesktopStateConnected"),
            RemoteDesktopSessionState.Disconnecting => Loc.T("Main_ManagedRemoteDesktopStateDisconnecting"),
            RemoteDesktopSessionState.Failed => DescribeReason(status.ReasonCode),
            _ => string.Empty
        };
        // The disconnect button stays visible for every non-terminal state.
        ManagedRemoteDesktopDisconnectButton.IsVisible = !status.IsTerminal;
        // A terminal session's opener gate must still satisfy the same shared capability gate.
        ManagedRemoteDesktopOpenButton.IsEnabled = status.IsTerminal
            && RemoteDesktopSessionService.CanOpen(_managedRemoteDesktopTargetCapability);
    }

    /// <summary>
    /// Maps relay and session reason codes to localized text using exact, case-sensitive matches.
    /// "ok" gives empty text. Both version-mismatch codes share the update-required message, and
    /// viewer_launch_failed reuses the viewer-missing message. Any unknown code falls back to the
    /// generic reason.
    /// </summary>
    internal static string DescribeReason(string reasonCode) => reasonCode switch
    {
        "ok" => string.Empty,
        "disabled" => Loc.T("Main_ManagedRemoteDesktopReasonDisabled"),
        "setup_required" => Loc.T("Main_ManagedRemoteDesktopReasonSetupRequired"),
        "target_offline" => Loc.T("Main_ManagedRemoteDesktopReasonOffline"),
        "backend_unreachable" => Loc.T("Main_ManagedRemoteDesktopReasonBackendUnreachable"),
        "backend_credential_rejected" => Loc.T("Main_ManagedRemoteDesktopReasonCredentialRejected"),
        "backend_unsupported_auth" => Loc.T("Main_ManagedRemoteDesktopReasonUnsupportedAuth"),
        "protocol_version_mismatch" or "viewer_gateway_version_mismatch" => Loc.T("Main_ManagedRemoteDesktopReasonUpdateRequired"),
        "viewer_missing" => Loc.T("Main_ManagedRemoteDesktopReasonViewerMissing"),
        "viewer_launch_failed" => Loc.T("Main_ManagedRemoteDesktopReasonViewerMissing"),
        "viewer_never_attached" => Loc.T("Main_ManagedRemoteDesktopReasonViewerNeverAttached"),
        "viewer_not_confirmed" => Loc.T("Main_ManagedRemoteDesktopReasonViewerNotConfirmed"),
        "session_in_use" => Loc.T("Main_ManagedRemoteDesktopReasonSessionInUse"),
        "protected_store_unavailable" => Loc.T("Main_ManagedRemoteDesktopSetupNoStore"),
        "target_protected_store_unavailable" => Loc.T("Main_ManagedRemoteDesktopTargetStoreUnavailable"),
        "target_credential_missing" => Loc.T("Main_ManagedRemoteDesktopTargetCredentialMissing"),
        "configuration_write_failed" => Loc.T("Main_ManagedRemoteDesktopConfigurationSaveFailed"),
        _ => Loc.T("Main_ManagedRemoteDesktopReasonGeneric")
    };

    /// <summary>
    /// The account id is the verified user id, not the user id held in settings.
    /// </summary>
    string? CurrentManagedRemoteDesktopAccountId() => _verifiedUserId;

    string? CurrentManagedRemoteDesktopDeviceId() => _deviceId;

    /// <summary>
    /// The credential scope for the current verified account and device, or null when either
    /// is unknown.
    /// </summary>
    RemoteDesktopCredentialScope? BuildManagedRemoteDesktopScope()
    {
        // Whitespace-only values count as unknown, so a scope is built only when both the account
        // and the device are known.
        var userId = CurrentManagedRemoteDesktopAccountId();
        var deviceId = CurrentManagedRemoteDesktopDeviceId();
        return string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(deviceId)
            ? null
            : RemoteDesktopCredentialScope.For(userId, deviceId);
    }

    /// <summary>
    /// Removes this installation's saved Remote Desktop credential for an outgoing account
    /// scope. See <see cref="RemoteDesktopTeardownCredentialClear"/> for the outcome vocabulary.
    /// </summary>
    bool ClearAccountRemoteDesktopCredential(OutgoingAccountScope outgoing)
    {
        // Returns true when the credential was cleared or there was nothing to remove. It returns
        // false when the scope could not be verified, the clear could not be confirmed, or an
        // exception was thrown; each false case writes a user log line.
        try
        {
            // Before the managed services exist, a freshly created store is used so that teardown
            // can still clear.
            var store = _managedRemoteDesktopCredentials ?? RemoteDesktopCredentialStore.Create();
            // The backend id comes from the current setup when there is one. The store's
            // structural-unavailability check is passed in as a predicate.
            switch (RemoteDesktopTeardownCredentialClear.Run(
                store,
                outgoing,
                _managedRemoteDesktopSetup?.Current.BackendId,
                RemoteDesktopCredentialStore.IsStructurallyUnavailable))
            {
                case RemoteDesktopTeardownClearResult.Cleared:
                    return true;
                case RemoteDesktopTeardownClearResult.NoAccountScope:
                    DiagLog.Step("ACCOUNT", "no signed-in account at teardown; no account-scoped Remote Desktop credential to remove");
                    return true;
                case RemoteDesktopTeardownClearResult.NoProtectedStore:
                    DiagLog.Step("ACCOUNT", "no protected Remote Desktop credential store on this device; nothing to remove at teardown");
                    return true;
                // A clear is refused when the account scope cannot be verified, so the result is
                // false, not success.
                case RemoteDesktopTeardownClearResult.AccountScopeUnknown:
                    AppendUserLog("Could not verify the previous account's Remote Desktop credential scope.");
                    VellaTor.Core.Diagnostics.Telemetry.CaptureNotice("account Remote Desktop credential clear refused because the account session could not be read", "account-teardown", "remote-desktop-credential-scope-blank");
                    return false;
                // A blank device scope is likewise refused and reported under the same telemetry
                // tag.
                case RemoteDesktopTeardownClearResult.DeviceScopeBlank:
                    AppendUserLog("Could not verify the previous account's Remote Desktop credential scope.");
                    VellaTor.Core.Diagnostics.Telemetry.CaptureNotice("account Remote Desktop credential clear refused because the device scope was blank", "account-teardown", "remote-desktop-credential-scope-blank");
                    return false;
                default:
                    AppendUserLog("Could not verify removal of the previous account's Remote Desktop credential.");
                    // A store that is not Unavailable always reports. An Unavailable store reports
                    // only on the call that swaps the flag from 0 to 1, and later calls stay
                    // silent. The tag tells the two cases apart.
                    if (store.Protection != RemoteDesktopCredentialProtection.Unavailable
                        || Interlocked.Exchange(ref _rdUnavailableTeardownNoticed, 1) == 0)
                        VellaTor.Core.Diagnostics.Telemetry.CaptureNotice("previous account Remote Desktop credential could not be cleared or verified during teardown", "account-teardown", store.Protection == RemoteDesktopCredentialProtection.Unavailable ? "remote-desktop-credential-store-unavailable-at-teardown" : "remote-desktop-credential-clear-unverified");
                    return false;
            }
        }
        catch (Exception ex)
        {
            // Any exception, not only I/O, is turned into false plus an error capture, so teardown
            // itself keeps going.
            AppendUserLog("Could not clear the previous account's Remote Desktop credential.");
            VellaTor.Core.Diagnostics.Telemetry.CaptureError("account Remote Desktop credential clear failed during teardown", ex);
            return false;
        }
    }

    /// <summary>
    /// Captures the outgoing account scope before account or device teardown runs, while the
    /// account session it names still exists.
    /// </summary>
    internal OutgoingAccountScope CaptureOutgoingAccountScope()
    {
        // The scope is captured before teardown because teardown removes the account session it
        // reads.
        AgentAuthSessionFile? session = null;
        var sessionUnreadable = false;
        // An exception while reading leaves the session null and marks it unreadable, so the scope
        // can later be refused instead of guessed.
        try { (session, sessionUnreadable) = _auth.ReadCustodyBoundAccountContext(); }
        catch (Exception ex)
        {
            sessionUnreadable = true;
            DiagLog.Step("ACCOUNT", "account session unreadable while capturing the teardown scope: " + ex.GetType().Name);
        }
        // Passes the verified user id, the session owner, the device id, the unreadable flag and
        // whether a session was found, so the capture can compare the two owner sources.
        return OutgoingAccountScope.Capture(
            _verifiedUserId,
            session?.OwnerUserId,
            _deviceId,
            sessionUnreadable,
            session != null);
    }

    /// <summary>
    /// The credential is cleared before the configuration is reset. A failed clear (false) is
    /// passed on as credentialStored true, so the persisted configuration records that a credential
    /// may remain.
    /// </summary>
    void ClearAndDisableManagedRemoteDesktopForRetiredDevice(OutgoingAccountScope outgoing, string reasonCode)
    {
        var credentialStored = ClearAccountRemoteDesktopCredential(outgoing);
        ResetManagedRemoteDesktopConfiguration(reasonCode, !credentialStored);
    }

    /// <summary>
    /// Logs and reports failures itself, so callers only need the boolean.
    /// </summary>
    bool ResetManagedRemoteDesktopConfiguration(string reasonCode, bool credentialStored)
    {
        var reset = TryResetPersistedRemoteDesktopConfiguration(reasonCode, credentialStored);
        if (!reset)
        {
            AppendUserLog("Could not verify reset of Remote Desktop configuration.");
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice("Remote Desktop configuration could not be reset during account or device lifecycle change.", "account-teardown", "remote-desktop-configuration-reset-failed");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Disables the persisted backend configuration and records the reason code. Only IOException
    /// and UnauthorizedAccessException are turned into false; other exceptions propagate.
    /// </summary>
    internal static bool TryResetPersistedRemoteDesktopConfiguration(string reasonCode, bool credentialStored = false)
    {
        var path = LauncherRuntimeOptions.GetVellaTorPath("remote-desktop.json");
        try
        {
            // A missing file means there is nothing to reset. A directory at that path is not
            // treated as missing; its read fails instead and ends in the I/O catch as false.
            if (!File.Exists(path) && !Directory.Exists(path)) return true;
            RemoteDesktopBackendConfiguration current;
            try
            {
                // Unparseable JSON, or JSON that deserializes to null, falls back to the default
                // configuration, which is then written over the file.
                current = System.Text.Json.JsonSerializer.Deserialize<RemoteDesktopBackendConfiguration>(File.ReadAllText(path))
                    ?? RemoteDesktopBackendConfiguration.Default;
            }
            catch (System.Text.Json.JsonException) { current = RemoteDesktopBackendConfiguration.Default; }
            // Already disabled with the same stored flag means no write is needed. For example,
            // Enabled false with CredentialStored false and an argument of false returns true
            // without touching the file.
            if (!current.Enabled && current.CredentialStored == credentialStored) return true;
            // The with-expression keeps every other field, such as the backend port and id, and
            // changes only these three.
            RemoteDesktopConfigurationFile.Write(current with
            {
                Enabled = false, CredentialStored = credentialStored, LastReasonCode = reasonCode
            });
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagLog.Warn("RDESK", "remote desktop configuration reset failed: " + ex.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Tears down the session and drops the setup object.
    /// </summary>
    void DisposeManagedRemoteDesktop()
    {
        _managedRemoteDesktopSession?.Dispose();
        _managedRemoteDesktopSession = null;
        _managedRemoteDesktopSetup = null;
        // Close the forward tunnel without blocking the UI thread.
        var target = _managedRemoteDesktopTarget;
        // The field is cleared before disposal starts, so no other code sees a target that is
        // being disposed.
        _managedRemoteDesktopTarget = null;
        // Disposal is not awaited, so the UI thread does not block and a disposal failure stays
        // unobserved.
        _ = target?.DisposeAsync().AsTask();
    }

    /// <summary>
    /// QA seam for the device-publication gate wait; production code leaves it at its default.
    /// </summary>
    internal TimeSpan DevicePublicationGateWaitForQa { get; set; }

    /// <summary>
    /// The short overload allows folder recovery.
    /// </summary>
    Task<VellaTor.Core.Transfers.ManualTransferE2eClient> PrepareManualTransferE2eAsync(string server, CancellationToken ct)
        => PrepareManualTransferE2eAsync(server, ct, true);

    /// <summary>
    /// Captures the account generation, owner, device and (when folder recovery is allowed)
    /// the local folder paths a manual-transfer preparation is admitted under.
    /// </summary>
    MainWindow.ManualTransferPreparationContext CaptureManualTransferPreparationContext(bool allowFolderRecovery)
    {
        // Takes a snapshot that the gated work later compares against, so an account switch during
        // preparation can be detected.
        var generation = _accountGeneration.Capture();
        var owner = _settingsService.Raw?.UserId?.Trim();
        var device = _deviceId;
        // Folder paths are collected only when recovery is allowed. Missing settings or folders
        // give an empty array.
        var folderPaths = allowFolderRecovery
            ? _settingsService.Raw?.Folders?.Select(folder => folder.LocalPath).ToArray() ?? Array.Empty<string>()
            : Array.Empty<string>();
        return new MainWindow.ManualTransferPreparationContext(generation, owner, device, folderPaths, _auth.ActiveFolderPath);
    }

    /// <summary>
    /// The context is captured on the calling thread before Task.Run, so it reflects the state at
    /// request time.
    /// </summary>
    Task<VellaTor.Core.Transfers.ManualTransferE2eClient> PrepareManualTransferE2eAsync(string server, CancellationToken ct, bool allowFolderRecovery)
        => PrepareManualTransferE2eAsync(server, ct, allowFolderRecovery, CaptureManualTransferPreparationContext(allowFolderRecovery));

    Task<VellaTor.Core.Transfers.ManualTransferE2eClient> PrepareManualTransferE2eAsync(
        string server,
        CancellationToken ct,
        bool allowFolderRecovery,
        MainWindow.ManualTransferPreparationContext context)
    {
        // The active folder path in the context is discarded here.
        var (generation, owner, device, folderPaths, _) = context;
        return System.Threading.Tasks.Task.Run(async () =>
        {
            // A missing admission gives an empty schema version.
            var envelopeSchemaVersion = _connectionAdmission?.ReportableEnvelopeSchemaVersion ?? string.Empty;
            // Legacy device state is migrated before the operation gate is taken.
            await DeviceIdentityService.MigrateLegacyStateToProtectedStoreIfPresentAsync();
            // The wait sits outside the try, so a cancelled wait never releases a gate that was
            // not acquired.
            await _deviceOperationGate.WaitAsync(ct);
            var publicationGateHeld = false;
            try
            {
                // The publication gate may not be acquired within its timeout. Preparation still
                // continues, and the flag decides whether the finally block releases it.
                publicationGateHeld = await _devicePublicationGate.TryAcquireAsync(
                    DevicePublicationGate.PrepareAcquisitionTimeout,
                    DevicePublicationGateWaitForQa,
                    ct);
                // After waiting on the gates, the account generation, owner and device must still
                // match the snapshot. Otherwise preparation stops with the queue-authority-lost
                // message.
                if (!context.IsCurrent(
                        _accountGeneration.Capture(),
                        _settingsService.Raw?.UserId?.Trim(),
                        _deviceId))
                    throw new InvalidOperationException(Loc.T("TransferE2e_QueueAuthorityLost"));
                var token = await _auth.ResolveCurrentAccessAsync(server);
                // Unverified owner custody stops preparation. An E2eUnavailable failure shows the
                // token's own message, and every other failure shows the generic custody message.
                if (!token.OwnerCustodyVerified)
                    throw new InvalidOperationException(token.FailureCode == VellaTor.Core.Transfers.ManualTransferPreparationCode.E2eUnavailable
                        ? token.DisplayMessage
                        : Loc.T("TransferE2e_CustodyVerificationUnavailable"));
                if (allowFolderRecovery)
                {
                    // Each non-blank folder is staged by its full path under the captured owner
                    // and device, one at a time.
                    foreach (var folderPath in folderPaths)
                    {
                        if (string.IsNullOrWhiteSpace(folderPath)) continue;
                        await VellaTor.Launcher.Cross.ManualTransfers.ManualTransferLocalBootstrap.StageForFolderAsync(Path.GetFullPath(folderPath), new VellaTor.Core.Transfers.ManualTransferOwner(owner!, device!), ct);
                    }
                }
                // A token that needs attention after a transient refresh failure is still used.
                // The user sees the server message or, when that is blank, the offline text.
                if (token.Status == AuthTokenService.TokenStatus.AttentionRequired)
                {
                    DiagLog.Warn("ACCOUNT", $"proceeding with cached token after transient refresh failure: {token.ServerMessage}");
                    AppendUserLog(string.IsNullOrWhiteSpace(token.ServerMessage) ? Loc.T("Main_CredentialRefreshOffline") : token.ServerMessage);
                }
                // The callback reports whether the admission currently has a receipt reporter. The
                // captured generation goes with the client.
                return await ManualTransferE2eClientFromAccessTokenAsync(
                    token.AccessToken, envelopeSchemaVersion, ct, (_) => _connectionAdmission?.ReportReceipt is not null, generation);
            }
            finally
            {
                // Gates are released in the reverse order of acquisition.
                if (publicationGateHeld) _devicePublicationGate.Release();
                _deviceOperationGate.Release();
            }
        }, ct);
    }

    /// <summary>
    /// Resolves once through the first-bearer provider with all defaults, including folder
    /// recovery.
    /// </summary>
    System.Threading.Tasks.Task<string?> ResolveManualTransferBearerAsync(string server)
        => CreateManualTransferBearerProviders(server).Item1();

    (Func<System.Threading.Tasks.Task<string?>> BearerProvider, Func<CancellationToken, System.Threading.Tasks.Task<string?>> RefreshBearerProvider, Func<string, TimeSpan, System.Net.Http.HttpClient> ClientFactory)
        CreateManualTransferBearerProviders(string server, CancellationToken operationToken = default, bool allowFolderRecovery = true, CancellationToken resolveToken = default,
            bool returnFreshAtRefreshGrant = false, bool warmFreshKeychainBearer = false, bool allowSessionCredentialDuringTeardown = false,
            bool includeMutationBearer = true, CancellationToken transferRoot = default, CancellationToken sessionLifetimeToken = default)
    {
        // Returns three providers: the first bearer, a refresh bearer taking its own token, and a
        // client factory that ignores its URI and timeout.
        var preparationContext = CaptureManualTransferPreparationContext(allowFolderRecovery);
        var owner = preparationContext.Owner;
        var device = preparationContext.Device;
        var generation = preparationContext.Generation;
        // During sign-out teardown the lifecycle token is cancelled; a caller allowed to finish
        // with the session credential resolves without it.
        var lifecycle = allowSessionCredentialDuringTeardown ? CancellationToken.None : CaptureFolderE2eLifecycleToken();
        // Every cancellable one of resolveToken, transferRoot and sessionLifetimeToken stops the
        // first bearer resolve; with none, the operation token does.
        var bounds = new[] { resolveToken, transferRoot, sessionLifetimeToken }.Where(t => t.CanBeCanceled).ToArray();
        // When exactly one bound can be cancelled it is used directly. When two or more can be,
        // they are linked, so any one cancels. For example, with only transferRoot cancellable,
        // transferRoot alone bounds the first resolve.
        var initialToken = bounds.Length switch
        {
            0 => operationToken,
            1 => bounds[0],
            _ => CancellationTokenSource.CreateLinkedTokenSource(bounds).Token,
        };
        // Both captures are shared by every call of the returned providers.
        SyncClient? prepared = null;
        Task<string?>? warmed = null;
        Func<Task<string?>> bearer = async () =>
        {
            // The sync client is created on the first call with the captured owner and device,
            // then reused.
            prepared ??= await SyncClient.CreateClientAsync(ServerUrlBuilder.SyncItemsUrl(server), ownerUserId: owner, deviceId: device);
            var token = await ResolveManualTransferBearerAsync(server, initialToken, lifecycle);
            // A blank or missing token is handed out as null.
            return string.IsNullOrWhiteSpace(token?.Value) ? null : token.Value;
        };
        // A warmed bearer starts resolving now; the first request takes that result.
        if (warmFreshKeychainBearer) warmed = bearer();
        // The returned providers keep using the captured preparation context for as long as they
        // live.
        return (
        () =>
        {
            // The exchange hands the warmed task to exactly one caller. For example, the first
            // call gets the prewarmed resolve and the second starts a new one.
            var first = Interlocked.Exchange(ref warmed, null);
            return first ?? bearer();
        },
        (cancellationToken) =>
        {
            // Without the mutation bearer, no refreshed token is handed out.
            if (!includeMutationBearer) return Task.FromResult<string?>(null);
            // A WebSocket refresh is bound to the connection that requested it. With
            // returnFreshAtRefreshGrant only a token the refresh just granted is returned.
            return ResolveCurrentAccessAsync(server, cancellationToken, lifecycle)
                .ContinueWith(task => (task.Result.Status == AuthTokenService.TokenStatus.RefreshedValid
                        || (!returnFreshAtRefreshGrant && task.Result.Status == AuthTokenService.TokenStatus.Valid))
                    && !string.IsNullOrWhiteSpace(task.Result.AccessToken)
                    ? task.Result.AccessToken
                    : null, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
        },
        (uri, timeout) => VellaTor.Core.ClientVersionInfo.CreateStrictPooledRelayClient());
    }
}
