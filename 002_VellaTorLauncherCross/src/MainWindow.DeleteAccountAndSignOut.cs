/*
 * Handles the account-facing actions of the main window: renaming a folder on the relay, revoking
 * a linked device and describing what happened to contact keys, the two-step email-code account
 * deletion, the sign-out confirmation, and moving or parking the per-account local stores when the
 * signed-in account changes. Most async handlers capture an account generation before their first
 * await and check it after each await, so a result that arrives after a sign-out or account switch
 * changes nothing on screen. Folder and device work first pauses the folder Agents, bridges and
 * foreground sync, then calls the relay, and restarts only what it stopped. The store switch keeps
 * a custody hold on the folder runner until the new session is verified through the scope it
 * returns.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.IO.Pipes;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using WsWebSocket = System.Net.WebSockets.WebSocket;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;
using CoreSync = VellaTor.Core.Sync;
using VellaTor.Core.Contacts;
using VellaTor.Core.Paths;
using VellaTor.Core.Folders;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Sentry;
using AppTelemetry = VellaTor.Core.Diagnostics.Telemetry;
using DiagLog = VellaTor.Launcher.Cross.Diagnostics.DiagLog;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;
using System.Text.Json.Nodes;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Controls.Folder;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

#nullable enable
namespace VellaTor.Launcher.Cross
{
    /// <summary>
    /// Single-window UI — the only way to change folders, identity, and
    /// device pairings.
    /// </summary>
    public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
    {
        /// <summary>
        /// Renames one folder on the relay with a PATCH to /folders/{id}. On success it stores the
        /// returned display name in the local folder list, saves settings and refreshes the folder
        /// view models. A folder-operation lease and a rename operation keep other work off the
        /// folder while the request runs, and the finally block releases both on every exit path.
        /// </summary>
        private async void RenameFolderSaveClicked(object? sender, RoutedEventArgs e)
        {
            // The name is read before any await, so later edits to the text box cannot change the
            // request body.
            var newName = (RenameFolderTextBox.Text ?? string.Empty).Trim();
            if (!ValidateRenameFolderInput())
                return;

            // Capture here: everything after the first await must only touch
            // this folder, whatever was selected since.
            var folderId = _pendingRenameFolderId;
            if (string.IsNullOrWhiteSpace(folderId))
                return;
            // A trailing '/' is removed so that appending "/folders/" below produces exactly one
            // slash between base and path.
            var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
            // Only absolute http or https URLs pass. Anything else shows a toast and returns
            // before any lease is taken, so nothing has to be released.
            if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var serverUri)
                || (serverUri.Scheme != Uri.UriSchemeHttps && serverUri.Scheme != Uri.UriSchemeHttp))
            {
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_ServerUrlInvalid"));
                return;
            }

            var context = CaptureTransferContext();
            // A null lease means the folder operation could not be started; the handler returns
            // without further work.
            var renameLease = BeginFolderOperation(
                context, [folderId], "FolderOperation_Saving");
            if (renameLease is null)
                return;

            var accountGeneration = _accountGeneration.Capture();
            // If TryBegin returns null, the lease just taken is released and folder states are
            // reapplied, but only when the transfer context is still the one captured above.
            var operation = _folderRenameOperations.TryBegin(
                accountGeneration, serverUrl);
            if (operation is null)
            {
                renameLease.Dispose();
                if (IsCurrentTransferContext(context))
                    ApplyFolderOperationStates();
                return;
            }
            // Cleared again in the finally block. ValidateRenameFolderInput runs once more right
            // after the flag is set, and a third time in finally after it clears.
            _renameInFlight = true;
            // From here on the id comes from the rename operation, not from the value captured
            // before the lease.
            folderId = operation.FolderId;
            // This token cancels the PATCH and the body read. It is also checked after each await,
            // so a lifecycle that has moved on returns quietly with no toast.
            var lifecycleToken = CaptureFolderE2eLifecycleToken();
            ValidateRenameFolderInput();
            try
            {
                // The HTTP client is built for the transfer context's relay base URL, with the
                // configured folder paths as the account fallback. The PATCH itself goes to the
                // URL typed in the server field.
                using var http = await _auth.BuildFolderScopedClientAsync(
                    context.RelayBaseUrl, accountFallbackFolders: ConfiguredFolderPaths());
                // A client with neither an X-Api-Token header nor an Authorization header never
                // sends the request. The user gets a 401-style failure toast, but only while the
                // same account is still signed in.
                if (!http.DefaultRequestHeaders.Contains("X-Api-Token")
                    && http.DefaultRequestHeaders.Authorization is null)
                {
                    if (IsCurrentAccount())
                    {
                        AppendUserLog("Cannot rename folder: no API token or device access token is configured.");
                        ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.TF("Main_FolderRenameFailed", 401));
                    }
                    return;
                }
                // The id is percent-escaped so characters such as '/' or '?' in it cannot change
                // the path.
                var url = serverUrl + "/folders/" + Uri.EscapeDataString(folderId);
                using var content = JsonContent.Create(new FolderRenameRequest(newName));
                if (!IsCurrentFolderE2eLifecycle(lifecycleToken))
                    return;
                using var resp = await http.PatchAsync(url, content, lifecycleToken);
                if (!IsCurrentFolderE2eLifecycle(lifecycleToken))
                    return;
                // A non-success status is reported with its numeric code, for example "HTTP 409",
                // and the dialog stays open for another try.
                if (!resp.IsSuccessStatusCode)
                {
                    if (IsCurrentAccount())
                    {
                        AppendUserLog(string.Concat(
                            "Could not rename folder '", folderId, "': HTTP ", (int)resp.StatusCode));
                        ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.TF("Main_FolderRenameFailed", (int)resp.StatusCode));
                    }
                    return;
                }
                // The relay must answer with this folder's id and a valid
                // display name; a success without a usable result is refused.
                var result = await resp.Content.ReadFromJsonAsync<FolderRenameResponse>(lifecycleToken);
                if (!IsCurrentFolderE2eLifecycle(lifecycleToken))
                    return;
                // This throws instead of returning, so the generic catch below reports it through
                // the same failure toast and log line as any other exception.
                if (result is null
                    || !string.Equals(result.FolderId, folderId, StringComparison.Ordinal)
                    || string.IsNullOrWhiteSpace(result.DisplayName)
                    || !FolderDisplayNameLimits.IsValid(result.DisplayName))
                    throw new InvalidDataException(
                        "The relay returned an invalid folder rename result.");
                // If the folder has left the local list in the meantime, the relay rename still
                // counts: settings are not saved, but the dialog is still closed and the success
                // toast shown.
                var index = _folders.FindIndex(folder => string.Equals(
                    folder.FolderId, folderId, StringComparison.Ordinal));
                if (index >= 0)
                {
                    // The record is replaced through a `with` copy, so only DisplayName changes
                    // and every other field keeps its value.
                    _folders[index] = _folders[index] with { DisplayName = result.DisplayName };
                    SaveSettings();
                    RefreshFolderViewModels();
                }
                // Only the account that renamed gets the dialog closed and
                // the success toast.
                if (!IsCurrentAccount())
                    return;
                RenameFolderOverlay.IsVisible = false;
                _pendingRenameFolderId = null;
                _folderRenameOperations.Close();
                AppendUserLog(string.Concat(
                    "Renamed folder '", folderId, "' to '", result.DisplayName, "'."));
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.TF("Main_FolderRenamed", result.DisplayName));
            }
            catch (OperationCanceledException) when (!IsCurrentE2ePageScope(lifecycleToken))
            {
                return;
            }
            catch (Exception ex)
            {
                if (IsCurrentAccount())
                {
                    AppendUserLog("Could not rename folder '" + folderId + "': " + ex.Message);
                    ShowToast(
                        Loc.T("Main_ToastTitle_Folders"),
                        Loc.TF("Main_FolderRenameFailed", ex.Message));
                }
                return;
            }
            finally
            {
                // This runs on every path, including the early returns inside try. The rename
                // operation is completed, the flag cleared and the lease released, in that order,
                // before the UI states are recomputed.
                _folderRenameOperations.Complete(operation);
                _renameInFlight = false;
                renameLease.Dispose();
                if (IsCurrentTransferContext(context))
                    ApplyFolderOperationStates();
                // Revalidation is skipped while the window is closing.
                if (!_isClosing)
                    ValidateRenameFolderInput();
            }

            // Still the account session that started this rename.
            bool IsCurrentAccount() => _accountGeneration.IsCurrent(accountGeneration);
        }

        /// <summary>
        /// Reason wording for the Devices "Mark lost" path.
        /// </summary>
        internal static string RevokeReasonFor(bool lostOrStolen)
        {
            // Returns one of two fixed reason strings, and that string is sent unchanged in the
            // revoke request.
            return lostOrStolen ? "lost_device" : "revoked from launcher";
        }

        /// <summary>
        /// Wording for the Devices "key status" row once a revoke succeeds.
        /// Localizes known relay refusal codes; an unrecognized code falls
        /// back to the generic line.
        /// </summary>
        internal static string AfterRevokeKeyStatusText(
            bool lostOrStolenRequested, RevokeDeviceResponse? response)
        {
            // A rotation the relay reports takes priority over everything else. A plain revoke,
            // without the lost/stolen flag, always gets the "check keys" wording. Only a
            // lost/stolen revoke that did not rotate looks at the refusal code; a null response or
            // null code reaches the generic "not rotated" line.
            if (response?.ContactKeysRotated == true)
                return Loc.T("Main_KeysRotatingAfterLostDevice");
            if (!lostOrStolenRequested)
                return Loc.T("Main_KeysCheckAfterRevoke");
            switch (response?.ContactKeysRotationRefused)
            {
                case "quarantined":
                    // A "quarantined" refusal without an end time breaks out of the switch to the
                    // generic line. With an end time, that time is shown in local time using the
                    // current culture's short "g" format.
                    if (response.QuarantineEndsAtUtc is { } endsAt)
                    {
                        return Loc.TF(
                            "Main_KeysNotRotatedQuarantined",
                            endsAt.ToLocalTime()
                                .ToString("g", CultureInfo.CurrentCulture));
                    }
                    break;
                case "not_holder":
                    return Loc.T("Main_KeysNotRotatedNotHolder");
                case "keys_already_rekeying":
                    return Loc.T("Main_KeysNotRotatedRekeying");
                case "key_proof_pending":
                    return Loc.T("Main_KeysNotRotatedKeyProofPending");
                case "removed_device_had_no_keys":
                    return Loc.T("Main_KeysNotRotatedNoKeys");
            }
            return Loc.T("Main_KeysNotRotated");
        }

        /// <summary>
        /// Visual severity for the Devices key-status line, matching
        /// AfterRevokeKeyStatusText: a successful rotation is informational,
        /// a lost/stolen revoke without rotation needs attention, and the
        /// other revokes stay informational.
        /// </summary>
        internal static DevicesView.KeyStatusKind AfterRevokeKeyStatusKind(
            bool lostOrStolenRequested, RevokeDeviceResponse? response)
        {
            // Only the lost/stolen-without-rotation case returns Attention. For example, (true,
            // null) gives Attention and (false, null) gives Info.
            if (response?.ContactKeysRotated == true)
                return DevicesView.KeyStatusKind.Info;
            return lostOrStolenRequested
                ? DevicesView.KeyStatusKind.Attention
                : DevicesView.KeyStatusKind.Info;
        }

        /// <summary>Backdrop/✕/Cancel all abandon the confirmation.</summary>
        private void CloseRevokeDeviceOverlayClicked(object? sender, RoutedEventArgs e)
        {
            RevokeDeviceOverlay.IsVisible = false;
            _pendingRevokeDeviceId = null;
            _pendingRevokeDeviceName = null;
            // The confirm button is re-enabled so that the next time the overlay opens it is not
            // stuck in the disabled state a request in flight left behind.
            RevokeDeviceConfirmButton.IsEnabled = true;
        }

        /// <summary>
        /// Revokes the pending device. The handler first stops the mobile bridge, tray bridges,
        /// cached folder keys and foreground sync, then posts to /v1/devices/revoke. Afterwards it
        /// updates the Devices key-status line and refreshes the list, and the finally block
        /// restarts sync when it had been running.
        /// </summary>
        private async void RevokeDeviceConfirmClicked(object? sender, RoutedEventArgs e)
        {
            // Capture at click time: a sign-out while the request is in
            // flight must not be answered with this account's overlay or
            // device list.
            long accountGeneration = _accountGeneration.Capture();
            // Both pending values are copied now, so closing or reopening the overlay during the
            // awaits cannot switch the request to another device.
            var deviceId = _pendingRevokeDeviceId;
            var deviceName = _pendingRevokeDeviceName;
            if (string.IsNullOrWhiteSpace(deviceId))
                return;

            var lostOrStolenRequested = RevokeDeviceLostCheckBox.IsChecked == true;
            var reason = RevokeReasonFor(lostOrStolenRequested);

            var bridgeDaemon = RelayPortForwardService.Instance;
            // Whether sync must be restarted is decided before the stop steps below, because those
            // steps change the running state this reads.
            var syncRestartRequired = bridgeDaemon.IsRunning || _mobileSyncBridge is not null;
            bool syncRestartSucceeded;
            try
            {
                // If any stop step throws, the handler returns here without sending the revoke
                // request. This return comes before the try/finally further down, so that block's
                // restart does not run for it.
                await ApplyMobileBridgeStateAsync(
                    verifyLocalRoute: false,
                    probeExternalAccess: true,
                    resumePairing: false,
                    clearKeysWhenDisabled: true);
                await StopTrayBridgesForFolderKeyMaterialChangeAsync();
                _folderKeyStore?.ClearCachedKeys();
                // Its bool is combined with syncRestartRequired in the finally block. Sync
                // restarts only when it was running before and this stop reported success.
                syncRestartSucceeded = await StopForegroundSyncForTransferReadinessChangeAsync();
            }
            catch (Exception ex)
            {
                AppendUserLog("The linked device was removed, but Mac transfer could not be stopped safely: "
                    + ex.GetType().Name);
                ShowToast(Loc.T("Main_ToastTitle_Devices"), RevokeMacSyncStopFailed, ToastKind.Warning);
                return;
            }

            string url;
            HttpClient http;
            string baseUrl;
            try
            {
                // A failure to resolve the base URL or build the client also returns before any
                // request is sent and before the button is disabled.
                baseUrl = ResolveApiBaseUrl();
                (http, _) = BuildAuthenticatedApiClient(baseUrl);
                url = baseUrl + "/v1/devices/revoke";
            }
            catch (Exception ex)
            {
                AppendUserLog("Could not start the request to remove '" + deviceName + "': " + ex.Message);
                ShowToast(Loc.T("Main_ToastTitle_Devices"), Loc.TF("Main_RevokeFailed", ex.Message));
                return;
            }

            // Taking ownership with `using` means the client is disposed on every exit path from
            // here on, including the early returns.
            using var ownedHttp = http;
            // The button is re-enabled in the finally block, but only while the same account is
            // current.
            RevokeDeviceConfirmButton.IsEnabled = false;
            try
            {
                // The token from this account-scoped work scope is passed to both the send and the
                // body read.
                using var clientWork = BeginAccountScopedClientWork(accountGeneration);
                var token = clientWork.Token;
                // Ownership is read before the request. If it changes from not-owner to owner
                // during the revoke, pushRequiredAndFailed is set below and the success path is
                // cut short.
                var wasOwner = IsKeyLifecycleOwner;
                bool pushRequiredAndFailed;
                string body;
                try
                {
                    using var response = await SendJsonAsync(
                        http,
                        HttpMethod.Post,
                        url,
                        new RevokeDeviceRequest(deviceId, reason),
                        token);
                    if (!IsCurrentAccount(accountGeneration))
                        return;
                    body = await response.Content.ReadAsStringAsync(token);
                    if (!IsCurrentAccount(accountGeneration))
                        return;
                    // A 401 returns before the overlay is hidden, so the user can retry the same
                    // confirmation.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // Stale access token: leave the overlay open so the
                        // user can simply retry.
                        AppendUserLog($"Relay no longer accepts the access token while revoking '{deviceName}' (HTTP 401).");
                        ShowToast(Loc.T("Main_ToastTitle_Devices"), Loc.T("Main_RevokeAuthExpired"), ToastKind.Warning);
                        return;
                    }

                    if (!response.IsSuccessStatusCode)
                    {
                        AppendUserLog($"Revoke {deviceId} failed: HTTP {(int)response.StatusCode} {body}");
                        ShowToast(Loc.T("Main_ToastTitle_Devices"), Loc.TF("Main_RevokeFailed", (int)response.StatusCode));
                        return;
                    }
                    pushRequiredAndFailed = IsKeyLifecycleOwner && !wasOwner;
                }
                catch (OperationCanceledException) when (_isClosing || !IsCurrentAccount(accountGeneration))
                {
                    return;
                }

                if (!IsCurrentAccount(accountGeneration))
                    return;

                RevokeDeviceResponse? revokeResult = null;
                // With an empty body, revokeResult stays null. The count then falls back to 1 and
                // the key-status text and kind are worked out from a null response.
                if (!string.IsNullOrWhiteSpace(body))
                {
                    try
                    {
                        revokeResult = JsonSerializer.Deserialize<RevokeDeviceResponse>(body);
                    }
                    catch (JsonException)
                    {
                        // 200 with an empty/unexpected body is still a
                        // successful revoke; only server-reported counts and
                        // the lost/stolen rotation result are ignored then.
                    }
                }

                // The revoke already succeeded on the relay, but the overlay stays open and the
                // device list is not refreshed. Only the warning toast is shown.
                if (pushRequiredAndFailed)
                {
                    AppendUserLog($"Revoked {deviceId}, but replacement key delivery failed; cancelling the queued Mac restart.");
                    ShowToast(
                        Loc.T("Main_ToastTitle_Devices"),
                        Loc.T("Main_RevokeKeyDeliveryFailed"),
                        ToastKind.Warning);
                    return;
                }

                RevokeDeviceOverlay.IsVisible = false;
                _pendingRevokeDeviceId = null;
                _pendingRevokeDeviceName = null;
                AppendUserLog($"Revoked device {deviceId}.");
                // With no parsed result the count is 1, and "Main_RevokedCount" is formatted with
                // "1" in the current culture.
                var revokedCount = revokeResult?.Revoked ?? 1;
                var detail = Loc.TF("Main_RevokedCount", revokedCount.ToString(CultureInfo.CurrentCulture));
                // The relay's answer decides the Devices "key status" wording,
                // so keys are never reported as rotated when they were not.
                _devicesView?.ApplyLastRevokeOutcome(
                    AfterRevokeKeyStatusKind(lostOrStolenRequested, revokeResult),
                    AfterRevokeKeyStatusText(lostOrStolenRequested, revokeResult));
                ShowToast(Loc.T("Main_ToastTitle_Devices"), detail);
                if (IsCurrentAccount(accountGeneration))
                    await RefreshDevicesAsync();
            }
            catch (Exception ex)
            {
                AppendUserLog("Could not remove '" + deviceName + "': " + ex.Message);
                ShowToast(Loc.T("Main_ToastTitle_Devices"), Loc.TF("Main_RevokeFailed", ex.Message));
            }
            finally
            {
                // The restart flag is true only when sync was running before the revoke and the
                // stop succeeded. If neither the bridge nor the mobile bridge was running, false
                // is passed.
                if (IsCurrentAccount(accountGeneration))
                    await RestartForegroundSyncForTransferReadinessChangeAsync(syncRestartRequired && syncRestartSucceeded);
                if (IsCurrentAccount(accountGeneration))
                    RevokeDeviceConfirmButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Opens the account-deletion explainer. The email-code step is shown
        /// only once a recovery email is bound; otherwise the prerequisite
        /// block routes the user to bind one first.
        /// </summary>
        private void OnDeleteAccountRequested(object? sender, EventArgs e)
        {
            // All inputs and both status lines are cleared on each open, so nothing from an
            // earlier attempt shows up.
            DeleteAccountEmailTextBox.Text = string.Empty;
            DeleteAccountCodeTextBox.Text = string.Empty;
            DeleteAccountStep1Status.Text = string.Empty;
            DeleteAccountStep1Status.IsVisible = false;
            DeleteAccountStep2Status.Text = string.Empty;
            DeleteAccountStep2Status.IsVisible = false;
            // Exactly one of the prerequisite block and step 1 is visible, because both come from
            // IsEmailBound. Step 2 starts hidden and appears only after a code has been sent.
            var showBindPrereq = MustBindEmailBeforeAccountDeletion(IsEmailBound);
            DeleteAccountEmailPrerequisite.IsVisible = showBindPrereq;
            DeleteAccountStep1.IsVisible = IsEmailBound;
            DeleteAccountStep2.IsVisible = false;
            DeleteAccountSendCodeButton.IsEnabled = true;
            DeleteAccountConfirmButton.IsEnabled = true;
            DeleteAccountOverlay.IsVisible = true;
            // Focus goes to the Cancel button of whichever block is visible, never to a
            // destructive control.
            FocusModalInitialControl(
                DeleteAccountOverlay,
                DeleteAccountStep1.IsVisible ? DeleteAccountStep1CancelButton : DeleteAccountPrerequisiteCancelButton);
        }

        /// <summary>Closes and clears any typed confirmation token.</summary>
        private void CloseDeleteAccountOverlayClicked(object? sender, RoutedEventArgs e)
        {
            DeleteAccountOverlay.IsVisible = false;
            DeleteAccountEmailTextBox.Text = string.Empty;
            DeleteAccountCodeTextBox.Text = string.Empty;
        }

        /// <summary>
        /// From the prerequisite block: close this overlay and open the
        /// sign-in dialog so an email can be bound.
        /// </summary>
        private void DeleteAccountAddEmailClicked(object? sender, RoutedEventArgs e)
        {
            // The overlay is closed through its own close handler, so the typed email and code are
            // cleared before the sign-in dialog opens.
            CloseDeleteAccountOverlayClicked(sender, e);
            OpenSignInDialog(false);
        }

        /// <summary>
        /// Whether deleting right now needs a bound recovery email first:
        /// true for an unbound account.
        /// </summary>
        internal static bool MustBindEmailBeforeAccountDeletion(bool isEmailBound)
        {
            // Simply the negation, kept as a separate method so the overlay's visibility rule has
            // its own name.
            return !isEmailBound;
        }

        /// <summary>
        /// Step 1 of account deletion: checks the email's shape, makes sure a confirmation session
        /// exists, and asks the relay to send a code. Any outcome not listed below, including
        /// success, moves the overlay to step 2 with a "code sent" note in green.
        /// </summary>
        private async void DeleteAccountSendCodeClicked(object? sender, RoutedEventArgs e)
        {
            var email = (DeleteAccountEmailTextBox.Text ?? string.Empty).Trim();
            if (!LooksLikeAccountRecoveryEmail(email))
            {
                ShowInlineStatus(
                    DeleteAccountStep1Status,
                    Loc.T("Main_DeleteAccountEmailRequired"),
                    error: true);
                return;
            }

            // The button's content is saved before the button is disabled and put back in finally,
            // whatever path the request took.
            var originalSendCodeContent = DeleteAccountSendCodeButton.Content;
            DeleteAccountSendCodeButton.IsEnabled = false;
            try
            {
                // If no session could be set up, no request is sent and step 1 shows the
                // send-failed status.
                if (!await EnsureDeleteAccountConfirmSessionAsync())
                {
                    ShowInlineStatus(
                        DeleteAccountStep1Status,
                        Loc.T("Main_DeleteAccountSendCodeFailed"),
                        error: true);
                    return;
                }

                // POST /v1/account/delete/request-confirm.
                var result = await PostAccountDeleteAsync(
                    email, PostAccountDeleteAction.RequestConfirm, null);

                switch (result.Outcome)
                {
                    case PostAccountDeleteOutcome.NoSession:
                        ShowInlineStatus(
                            DeleteAccountStep1Status,
                            Loc.T("Main_DeleteAccountSendCodeFailed"),
                            error: true);
                        return;
                    // Unauthorized and Unverified both show the verification-blocked state. Only
                    // Unauthorized also writes a log line.
                    case PostAccountDeleteOutcome.Unauthorized:
                        AppendUserLog("Sign-in expired while requesting account deletion confirmation.");
                        ShowAccountDeleteVerificationBlocked();
                        return;
                    case PostAccountDeleteOutcome.Unverified:
                        ShowAccountDeleteVerificationBlocked();
                        return;
                    case PostAccountDeleteOutcome.AccountNotFound:
                        ShowInlineStatus(
                            DeleteAccountStep1Status,
                            Loc.T("Main_DeleteAccountNotFound"),
                            error: true);
                        return;
                    case PostAccountDeleteOutcome.RateLimited:
                        ShowInlineStatus(
                            DeleteAccountStep1Status,
                            Loc.T("Main_AccountDeleteRateLimited"),
                            error: true);
                        return;
                    case PostAccountDeleteOutcome.TransportError:
                        AppendUserLog($"Account delete confirmation could not be requested: {result.ErrorText}");
                        ShowInlineStatus(
                            DeleteAccountStep1Status,
                            Loc.T("Main_DeleteAccountSendCodeFailed"),
                            error: true);
                        return;
                    case PostAccountDeleteOutcome.ServerError:
                        AppendUserLog($"Account delete confirmation could not be requested: {result.ErrorText}");
                        ShowInlineStatus(
                            DeleteAccountStep1Status,
                            Loc.T("Main_DeleteAccountSendCodeFailed"),
                            error: true);
                        return;
                    default:
                        DeleteAccountStep2Status.Text = Loc.TF("Main_DeleteAccountCodeSent", email);
                        DeleteAccountStep2Status.Foreground = ResolveBrush("Detail.Foreground", Brushes.LightGreen);
                        DeleteAccountStep2Status.IsVisible = true;
                        DeleteAccountStep1.IsVisible = false;
                        DeleteAccountStep2.IsVisible = true;
                        FocusInitialControl(DeleteAccountCodeTextBox);
                        return;
                }
            }
            catch (Exception ex)
            {
                AppendUserLog("Could not request account delete confirmation: " + ex.Message);
                ShowInlineStatus(
                    DeleteAccountStep1Status,
                    Loc.T("Main_DeleteAccountSendCodeFailed"),
                    error: true);
                return;
            }
            finally
            {
                DeleteAccountSendCodeButton.IsEnabled = true;
                DeleteAccountSendCodeButton.Content = originalSendCodeContent;
                // Runs after every attempt, successful or not, so the verification entitlement is
                // reapplied after the button is re-enabled.
                ApplyAccountDeleteVerificationEntitlement();
            }
        }

        /// <summary>
        /// Confirms account deletion with the relay.
        /// </summary>
        [SuppressMessage(
            "Async",
            "AsyncAvoidAsyncVoid",
            Justification = "Avalonia click handler. Exceptions are caught at the top of the method and reported through a toast.")]
        private async void DeleteAccountConfirmClicked(object? sender, RoutedEventArgs e)
        {
            // Step 2: confirms deletion with the email and code, and signs out locally only when
            // the relay reports the account deleted or not found.
            var email = (DeleteAccountEmailTextBox.Text ?? string.Empty).Trim();
            var code = (DeleteAccountCodeTextBox.Text ?? string.Empty).Trim();
            // The code must be exactly six ASCII digits after trimming. "123456" passes, while
            // "12345", "12 345" and full-width digits fail.
            if (!LooksLikeAccountRecoveryEmail(email) || code.Length != 6 || !code.All(char.IsAsciiDigit))
            {
                ShowInlineStatus(
                    DeleteAccountStep2Status,
                    Loc.T("Main_DeleteAccountCodeRequired"),
                    error: true);
                return;
            }

            // Both buttons are disabled for the whole attempt. There is no finally block, so each
            // retryable outcome and the catch re-enable them one by one.
            DeleteAccountConfirmButton.IsEnabled = false;
            DeleteAccountSendCodeButton.IsEnabled = false;
            try
            {
                // Stop forwarding before the server destroys this account.
                var bridgeDaemon = RelayPortForwardService.Instance;
                // Port forwarding, tray bridges, cached folder keys and foreground sync are all
                // stopped before the confirm request. The sync stop's result is discarded, and
                // nothing in this handler restarts sync.
                bridgeDaemon.Stop();
                await StopTrayBridgesForFolderKeyMaterialChangeAsync();
                _folderKeyStore?.ClearCachedKeys();
                _ = await StopForegroundSyncForTransferReadinessChangeAsync();
                AppendUserLog("Port forwarding stopped before account deletion.");

                // POST /v1/account/delete/confirm (email + code). A server
                // error must never be read as "account already gone".
                var result = await PostAccountDeleteAsync(
                    email, PostAccountDeleteAction.Confirm, code);

                switch (result.Outcome)
                {
                    case PostAccountDeleteOutcome.NoSession:
                        ShowInlineStatus(
                            DeleteAccountStep2Status,
                            Loc.T("Main_DeleteAccountFailed"),
                            error: true);
                        return;
                    case PostAccountDeleteOutcome.Unauthorized:
                        AppendUserLog("Sign-in expired while confirming account deletion.");
                        ShowAccountDeleteVerificationBlocked();
                        return;
                    case PostAccountDeleteOutcome.Unverified:
                        ShowAccountDeleteVerificationBlocked();
                        return;
                    // These two cases share one body and break out of the switch, so their path
                    // continues after the try block into the local sign-out cleanup.
                    case PostAccountDeleteOutcome.Deleted:
                    // Only Deleted (any success) and AccountNotFound leave the switch and reach
                    // the local cleanup after it. Every other outcome returns with the account
                    // still signed in locally.
                    case PostAccountDeleteOutcome.AccountNotFound:
                        DeleteAccountOverlay.IsVisible = false;
                        _definitiveAccountDeletionWipe = true;
                        // Fall through to the shared local-cleanup tail below.
                        break;
                    case PostAccountDeleteOutcome.InvalidCode:
                        DeleteAccountConfirmButton.IsEnabled = true;
                        DeleteAccountSendCodeButton.IsEnabled = true;
                        ShowInlineStatus(
                            DeleteAccountStep2Status,
                            Loc.T("Main_DeleteAccountCodeInvalid"),
                            error: true);
                        return;
                    // An expired code or a rate limit clears the code, returns the overlay to step
                    // 1 and shows the reason there, so a new code has to be requested.
                    case PostAccountDeleteOutcome.ExpiredCode:
                        DeleteAccountConfirmButton.IsEnabled = true;
                        DeleteAccountSendCodeButton.IsEnabled = true;
                        DeleteAccountCodeTextBox.Text = string.Empty;
                        DeleteAccountStep2.IsVisible = false;
                        DeleteAccountStep1.IsVisible = true;
                        DeleteAccountStep1Status.Text = Loc.T("Main_DeleteAccountCodeExpired");
                        DeleteAccountStep1Status.IsVisible = true;
                        return;
                    case PostAccountDeleteOutcome.RateLimited:
                        DeleteAccountConfirmButton.IsEnabled = true;
                        DeleteAccountSendCodeButton.IsEnabled = true;
                        DeleteAccountCodeTextBox.Text = string.Empty;
                        DeleteAccountStep2.IsVisible = false;
                        DeleteAccountStep1.IsVisible = true;
                        DeleteAccountStep1Status.Text = Loc.T("Main_AccountDeleteRateLimited");
                        DeleteAccountStep1Status.IsVisible = true;
                        return;
                    case PostAccountDeleteOutcome.TransportError:
                        // When the outcome has no status code, the log shows an empty code and the
                        // message is formatted with 0.
                        AppendUserLog($"Account delete confirm failed (HTTP {(int?)result.StatusCode}): {result.ErrorText}");
                        DeleteAccountConfirmButton.IsEnabled = true;
                        DeleteAccountSendCodeButton.IsEnabled = true;
                        ShowInlineStatus(
                            DeleteAccountStep2Status,
                            Loc.TF("Main_DeleteAccountFailed", (int?)result.StatusCode ?? 0),
                            error: true);
                        return;
                    default:
                        AppendUserLog($"Account delete confirm failed (HTTP {(int?)result.StatusCode}): {result.ErrorText}");
                        DeleteAccountConfirmButton.IsEnabled = true;
                        DeleteAccountSendCodeButton.IsEnabled = true;
                        ShowInlineStatus(
                            DeleteAccountStep2Status,
                            Loc.TF("Main_DeleteAccountFailed", (int?)result.StatusCode ?? 0),
                            error: true);
                        return;
                }
            }
            catch (Exception ex)
            {
                AppendUserLog("Could not delete account: " + ex.Message);
                DeleteAccountConfirmButton.IsEnabled = true;
                DeleteAccountSendCodeButton.IsEnabled = true;
                ShowInlineStatus(
                    DeleteAccountStep2Status,
                    Loc.TF("Main_DeleteAccountFailed", 0),
                    error: true);
                return;
            }

            // Watch for the relay shutdown report before the signed-in
            // state is read below.
            ExpectRelayShutdownReport();

            // The folder runner is stopped, then the loop waits until no start is still queued.
            // Each wait has an infinite timeout, so this step waits as long as an exit takes.
            // After that come waiting for folder operations to unblock, releasing the Agent mutex
            // and resetting telemetry.
            if (IsSignedIn)
            {
                _syncStoppedByUser = true;
                try
                {
                    await _folderRunner.StopAsync();
                    while (_folderRunner.HasPendingStart)
                    {
                        await _folderRunner.WaitForExitAsync(Timeout.InfiniteTimeSpan);
                    }
                    await WaitForAllFolderOperationsUnblockedAsync();
                    TryReleaseAgentMutex();
                    _telemetry.Reset();
                }
                catch
                {
                    // The mutex stays held rather than racing a second Agent.
                }
            }
            ApplyControlStates();
            ApplyResetTransferUi();

            // The generation is advanced before SetSignedOut. Handlers still in flight that
            // captured the old generation then fail their IsCurrent checks and leave the
            // signed-out UI alone.
            AdvanceAccountGeneration();
            SetSignedOut();
            CleanupAfterSignOut();

            DeleteAccountOverlay.IsVisible = false;
            // The Account page reads the freshly cleared sign-in state.
            RefreshAccountStatus();
            FinishSignedOutShutdownSummary();
        }

        /// <summary>
        /// Opens the start-over explainer from Account settings: clears the
        /// confirmation field and keeps the destructive button disabled.
        /// </summary>
        private void OnStartOverRequested(object? sender, EventArgs e)
        {
            // The destructive button starts disabled, and nothing in this handler enables it.
            StartOverConfirmTextBox.Text = string.Empty;
            StartOverStatus.Text = string.Empty;
            StartOverStatus.IsVisible = false;
            StartOverConfirmButton.IsEnabled = false;
            StartOverOverlay.IsVisible = true;
            FocusModalInitialControl(StartOverOverlay, StartOverCancelButton);
        }

        /// <summary>
        /// Sign-out request: signs out at once when no session is active,
        /// otherwise asks for confirmation first.
        /// </summary>
        private async void OnSignOutRequested(object? sender, EventArgs e)
        {
            // Without an active session there is nothing to warn about. The start-fresh mint is
            // forgotten and sign-out runs at once, without a dialog.
            if (!IsSignedIn)
            {
                ForgetStartFreshMint();
                await PerformSignOutAsync();
                return;
            }
            ShowSignOutConfirm(ShouldWarnBeforeSignOut(IsSignedIn, IsEmailBound));
        }

        /// <summary>
        /// Shows the sign-out confirmation, with the unrecoverable-account
        /// warning when requested.
        /// </summary>
        private void ShowSignOutConfirm(bool anonymousWarning)
        {
            // The overlay holds two sets of text and buttons. Exactly one set is visible: the
            // unrecoverable-account warning or the plain confirmation.
            SignOutWarnTitleText.IsVisible = anonymousWarning;
            SignOutWarnSubtitleText.IsVisible = anonymousWarning;
            SignOutWarnWarningText.IsVisible = anonymousWarning;
            SignOutWarnAddEmailButton.IsVisible = anonymousWarning;
            SignOutWarnConfirmButton.IsVisible = anonymousWarning;
            SignOutConfirmTitleText.IsVisible = !anonymousWarning;
            SignOutConfirmSubtitleText.IsVisible = !anonymousWarning;
            SignOutConfirmBodyText.IsVisible = !anonymousWarning;
            SignOutConfirmButton.IsVisible = !anonymousWarning;
            SignOutWarnOverlay.IsVisible = true;
            // The cancel button is this modal's initial control; the
            // destructive confirm button is never the autofocus subject.
            FocusModalInitialControl(SignOutWarnOverlay, SignOutWarnCancelButton);
        }

        /// <summary>Closes the sign-out warning dialog without proceeding.</summary>
        private void CloseSignOutWarnOverlayClicked(object? sender, RoutedEventArgs e)
        {
            SignOutWarnOverlay.IsVisible = false;
        }

        /// <summary>
        /// "Add email" inside the warning modal: closes the warning and opens
        /// the sign-in dialog so an email can be bound before signing out.
        /// </summary>
        private void SignOutWarnAddEmailClicked(object? sender, RoutedEventArgs e)
        {
            SignOutWarnOverlay.IsVisible = false;
            OpenSignInDialog(false);
        }

        /// <summary>
        /// User-confirmed sign-out.
        /// </summary>
        private async void SignOutWarnConfirmClicked(object? sender, RoutedEventArgs e)
        {
            SignOutWarnOverlay.IsVisible = false;
            // The start-fresh mint is forgotten before sign-out runs, the same order as the direct
            // path in OnSignOutRequested.
            ForgetStartFreshMint();
            await PerformSignOutAsync();
        }

        /// <summary>
        /// Returns true when switching may go ahead. That is the case when the stored session has
        /// no owner, when the incoming user is the same owner after trimming (" u1 " and "u1"
        /// match), or when the key store pins legacy keys to the owner. A pin that fails or throws
        /// logs a message, records a notice and returns false.
        /// </summary>
        private bool PinLegacyClipboardKeysToOutgoingOwner(string? incomingUserId = null)
        {
            var protector = _auth.ReadAccountSession()?.OwnerUserId?.Trim();
            if (string.IsNullOrWhiteSpace(protector)) return true;
            if (!string.IsNullOrWhiteSpace(incomingUserId)
                && string.Equals(protector, incomingUserId.Trim(), StringComparison.Ordinal))
                return true;
            try
            {
                // The key store is created lazily the first time it is needed here.
                _folderKeyStore ??= FolderKeyStore.Create();
                if (_folderKeyStore.PinLegacyAccountKeysTo(protector)) return true;
            }
            catch (Exception ex)
            {
                AppTelemetry.CaptureError("legacy clipboard key pin failed while protecting the outgoing account", ex);
            }
            AppendUserLog("Could not verify the protected clipboard key store; account switching is paused to protect the previous account.");
            AppTelemetry.CaptureNotice(
                "legacy clipboard key pin failed; outgoing account identity was preserved",
                "account-teardown", new[] { "legacy-account-key-pin-unverified" });
            return false;
        }

        /// <summary>
        /// Moves the per-account local stores to the incoming user. It returns a scope whose first
        /// delegate completes the switch once the new session is verified, and whose second
        /// delegate clears the in-flight flag. A null result means the switch did not happen; every
        /// such path clears the flag itself, and the exception path also logs it.
        /// </summary>
        private async Task<AccountStoreSwitchScope?> SwitchAccountLocalStoresAsync(
            string outgoingUserId, string incomingUserId, string? linkedFromUserId = null)
        {
            // Only one switch runs at a time, and none runs during a custody park, a window close
            // or a sign-out.
            if (_accountStoreSwitchInFlight || _custodyParkInFlight
                || _isClosing || _signOutInProgress)
                return null;
            _accountStoreSwitchInFlight = true;
            var generation = _accountGeneration.Capture();
            var holdTaken = false;
            try
            {
                // The owed-partition inquiry runs off the UI thread so a
                // slow relay does not freeze it.
                await ResolveOwedMacPartitionForReturningAccountOffUiAsync(
                    incomingUserId, _deviceId);
                // After the off-UI await the session may have moved on. In that case the switch is
                // dropped and the flag cleared before anything on disk moves.
                if (_isClosing || _signOutInProgress || !_accountGeneration.IsCurrent(generation))
                {
                    _accountStoreSwitchInFlight = false;
                    DiagLog.Warn("AUTH", "account store switch dropped after the owed-partition resolve: the session moved on");
                    return null;
                }
                var root = LauncherRuntimeOptions.GetVellaTorPath();
                // The pause callback passes alwaysHold true, so a custody hold is always taken
                // even when no Agent is running. The predicate lets the custody code stop if
                // closing, sign-out or an account change happens while it waits.
                var moved = await AccountLocalStoreCustody.SwitchAfterExitAsync(
                    root,
                    incomingUserId,
                    () => PauseAgentsForCustodyParkAsync(() => holdTaken = true, true),
                    () => !_isClosing && !_signOutInProgress && _accountGeneration.IsCurrent(generation),
                    LinkedFromOutgoing(outgoingUserId, linkedFromUserId));
                // At most one hold is kept outstanding. An older hold from an earlier unfinished
                // switch is released before the new one is recorded, and holdTaken is reset so the
                // catch block does not record it twice.
                if (holdTaken)
                {
                    if (_accountStoreSwitchHold)
                        _folderRunner.ReleaseCustodyParkHold();
                    _accountStoreSwitchHold = true;
                    holdTaken = false;
                }
                // A null result means the Agents' exit was not confirmed. It becomes an exception,
                // so the catch block handles the hold and the flag.
                if (moved is null)
                    throw new IOException("Folder Agent exit could not be confirmed for this account session.");
                foreach (var (name, report) in moved)
                    ReportAccountLocalStoreMove(name, report, incomingUserId);
                // Caches are invalidated whenever anything moved, even when some moves were
                // incomplete, so no stale paths remain after a partial move.
                if (moved.Count > 0)
                    InvalidateAccountLocalStoreCaches();
                if (moved.Any(step => !step.Item2.Complete))
                    throw new IOException("Some account stores could not be moved.");
                // The switch is completed and the hold released only once
                // the new session is verified.
                return new AccountStoreSwitchScope(
                    () =>
                    {
                        // Completion is refused unless the verified user and the stored session
                        // owner both equal the incoming user, compared ordinally, and no close or
                        // sign-out is under way. On refusal the hold stays in place.
                        if (_isClosing || _signOutInProgress
                            || !string.Equals(_verifiedUserId, incomingUserId, StringComparison.Ordinal)
                            || !string.Equals(
                                _auth.ReadAccountSession()?.OwnerUserId,
                                incomingUserId,
                                StringComparison.Ordinal))
                        {
                            AppendUserLog("Account switching is paused because the new session could not be saved. Retry sign-in.");
                            return false;
                        }
                        try
                        {
                            // Only IO and access errors are caught here. Any other exception
                            // leaves this delegate uncaught.
                            AccountLocalStoreCustody.CompleteSwitch(root, incomingUserId);
                            _folderRunner.ReleaseCustodyParkHold();
                            _accountStoreSwitchHold = false;
                            ScheduleOwedLinkedMerges();
                            return true;
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                        {
                            AppendUserLog("Account switching is paused because local recovery could not finish. Retry sign-in.");
                            AppTelemetry.CaptureError("account store switch could not be completed", ex);
                            return false;
                        }
                    },
                    () => _accountStoreSwitchInFlight = false);
            }
            catch (Exception ex)
            {
                // The same one-hold bookkeeping as above runs for a hold taken before the failure.
                // The hold stays recorded so agents do not restart on the half-moved stores.
                if (holdTaken)
                {
                    if (_accountStoreSwitchHold)
                        _folderRunner.ReleaseCustodyParkHold();
                    _accountStoreSwitchHold = true;
                }
                _accountStoreSwitchInFlight = false;
                AppendUserLog("Account switching is paused to protect local history and keys. Retry sign-in after the local store is available.");
                AppTelemetry.CaptureError("account local stores could not be switched", ex);
                return null;
            }
        }

        /// <summary>
        /// Maps a bootstrap failure to the user text for a skipped email setup. AdoptFailed and
        /// ReadbackFailed share one message, and any other value yields null.
        /// </summary>
        internal static string? SkipEmailSetupFailedText(BootstrapSessionFailure failure) => failure switch
        {
            BootstrapSessionFailure.MintFailed =>
                "Skipped email, but couldn't reach the server to set up this device — retry from Start once you're online.",
            BootstrapSessionFailure.IdentityUnconfirmed =>
                "Skipped email. The server set up this device, but its device identity could not be confirmed — retry from Start.",
            BootstrapSessionFailure.AdoptFailed or BootstrapSessionFailure.ReadbackFailed =>
                "Skipped email. The server set up this device, but the new account could not be saved locally — retry from Start after the local store is available.",
            _ => null
        };

        /// <summary>
        /// Returns the trimmed linked-from id only when it equals the trimmed outgoing id, compared
        /// ordinally. For example, outgoing "a" with linked " a " gives "a"; linked "b" gives null;
        /// a null or blank linked id gives null.
        /// </summary>
        internal static string? LinkedFromOutgoing(string? outgoingUserId, string? linkedFromUserId)
        {
            return !string.IsNullOrWhiteSpace(linkedFromUserId)
                && string.Equals(outgoingUserId?.Trim(), linkedFromUserId.Trim(), StringComparison.Ordinal)
                    ? linkedFromUserId.Trim()
                    : null;
        }

        /// <summary>
        /// True only when sync ought to be running but is not: not stopped by the user, not closing
        /// or signing out, no Agent running or starting, at least one folder, not blocked on
        /// purpose and the account unchanged. A folder count of 0 alone makes it false.
        /// </summary>
        internal static bool CustodyParkResumeLeftSyncStopped(
            bool stoppedByUser, bool closing, bool signingOut,
            bool agentsRunningOrStarting, int folderCount,
            bool agentsBlockedOnPurpose, bool accountChanged)
            => !stoppedByUser && !closing && !signingOut
               && !agentsRunningOrStarting && folderCount > 0
               && !agentsBlockedOnPurpose && !accountChanged;

        /// <summary>
        /// True while a folder Agent is running or starting, including a
        /// queued start and an unfinished startup folder preparation.
        /// </summary>
        private bool CustodyResumeAgentsRunningOrStarting()
        {
            // A queued start counts as starting. Otherwise an unfinished startup preparation task
            // does; a null task makes this false.
            if (_folderRunner.IsRunning || _folderRunner.HasPendingStart) return true;
            var preflight = _startupFolderPreparation;
            return preflight is { IsCompleted: false };
        }

        /// <summary>
        /// When superseded, resuming depends only on whether this park paused the Agents and no
        /// close or sign-out is under way. Otherwise the Agents resume only if they were running,
        /// so (false, true, false, false, false) gives false.
        /// </summary>
        internal static bool CustodyParkResumesAfterward(
            bool agentsWereRunning, bool pausedForPark, bool superseded,
            bool closing, bool signingOut)
            => superseded
                ? pausedForPark && !closing && !signingOut
                : agentsWereRunning;

        /// <summary>
        /// Pauses the folder Agents before the account's local stores move.
        /// Returns whether the Agents stopped within the exit budget.
        /// </summary>
        private async Task<bool> PauseAgentsForCustodyParkAsync(Action holdTaken, bool alwaysHold = false)
        {
            // Without alwaysHold, and with no Agent running, queued or surviving, this returns
            // true at once and never invokes holdTaken.
            if (!alwaysHold && !_folderRunner.IsRunning && !_folderRunner.HasPendingStart
                && !_folderRunner.HasCustodySurvivor)
                return true;
            DiagLog.Step("AGENT", "custody park: pausing folder Agents before the account's local stores move");
            ClearSyncCheckProofs();
            _syncStopping = true;
            _agentUiRuns.StopAll(DateTimeOffset.UtcNow);
            // Folders in Error or PermissionRequired keep that state, so the user still sees why
            // they need attention. All others show AgentNotRunning during the park.
            foreach (var viewModel in _folderViewModels)
            {
                var state = viewModel.SyncState;
                if (state is FolderSyncState.Error or FolderSyncState.PermissionRequired)
                    continue;
                ApplyFolderState(viewModel, FolderSyncState.AgentNotRunning);
            }
            // Taken before the stop, so the hold is in place when the
            // Agents exit.
            holdTaken();
            var stopped = await _folderRunner.PauseForCustodyParkAsync(CustodyParkAgentExitBudget);
            // _syncStopping stays set when the user stopped sync, and is cleared only for a
            // park-initiated stop.
            if (!_syncStoppedByUser) _syncStopping = false;
            _telemetry.Reset();
            ApplyResetTransferUi();
            return stopped;
        }

        /// <summary>
        /// Parks the stores at sign-out and reports the move with no user id. If parking throws,
        /// the cache invalidation is skipped and the error only goes to telemetry.
        /// </summary>
        private void ParkAccountLocalStores()
        {
            try
            {
                ReportAccountLocalStoreMove(
                    "park",
                    AccountLocalStoreCustody.ParkAtSignOut(LauncherRuntimeOptions.GetVellaTorPath()),
                    null);
                InvalidateAccountLocalStoreCaches();
            }
            catch (Exception ex)
            {
                AppTelemetry.CaptureError("account local stores could not be parked at sign-out", ex);
            }
        }

        private void DropCustodyParkSurvivorWait()
        {
            _custodyParkAwaitsSurvivor = false;
            // The retry tuple is reset to default, so a later retry cannot reuse an old owner or
            // generation.
            _custodyParkRetry = default;
        }

        /// <summary>
        /// Waits for surviving Agents to exit (the wait checks _isClosing), then retries the
        /// deferred park on the UI thread. It gives up when the window is closing, a sign-out is
        /// running or the generation captured with the retry is no longer current.
        /// </summary>
        private async Task RetryCustodyParkAfterSurvivorExitAsync()
        {
            try
            {
                await _folderRunner.WaitForCustodySurvivorsExitAsync(() => _isClosing);
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    _custodyParkAwaitsSurvivor = false;
                    _custodyParkRetryTask = null;
                    // The tuple is read and cleared before the checks, so one deferred park is
                    // retried at most once.
                    var (owner, sessionBefore, generation) = _custodyParkRetry;
                    _custodyParkRetry = default;
                    if (_isClosing || _signOutInProgress || !_accountGeneration.IsCurrent(generation))
                        return;
                    DiagLog.Step("AUTH", "stuck folder Agent exited; retrying the deferred account local stores park");
                    // A null previous session owner is passed as an empty string.
                    await AdoptAuthoritativeAccountLocalStoreOwnerAsync(owner, sessionBefore ?? string.Empty);
                });
            }
            catch (Exception ex)
            {
                // On failure both flags are cleared, so a later identity check can schedule a new
                // retry.
                _custodyParkAwaitsSurvivor = false;
                _custodyParkRetryTask = null;
                AppTelemetry.CaptureError("the deferred account local stores park could not be retried", ex);
            }
        }

        /// <summary>
        /// Returns a diagnostic line and a user line that differ only in the reason and the retry
        /// trigger: waiting on one surviving Agent, or Agents that could not be stopped.
        /// </summary>
        internal static (string Diagnostic, string UserText) CustodyParkDeferredText(bool awaitsSurvivor) =>
            awaitsSurvivor
                ? ("account local stores not parked: a folder Agent has not exited; retried once it exits",
                   "Account local stores of an unproven owner were not parked because a folder Agent has not exited; the park runs once that Agent exits")
                : ("account local stores not parked: the folder Agents could not be stopped; retried at the next identity check",
                   "Account local stores of an unproven owner were not parked because the folder Agents could not be stopped; the park is retried at the next identity check");

        private void AdoptAuthoritativeAccountLocalStoreOwner(string userId, string sessionOwnerBefore)
        {
            // Fire-and-forget: the task is discarded, so its exceptions are not observed here.
            _ = AdoptAuthoritativeAccountLocalStoreOwnerAsync(userId, sessionOwnerBefore);
        }
    }
}
