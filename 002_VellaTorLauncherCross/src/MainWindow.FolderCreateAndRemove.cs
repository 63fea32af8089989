/*
 * Manages a folder's lifecycle on the server and on this device. It enables a folder's end-to-end
 * encryption after reading the server policy, creates a server folder and publishes its owner
 * role, counts a folder's live server files, deletes an empty stray folder only after a
 * deletion-impact check, pauses and resumes syncing, and removes a folder from this device. It
 * also drives the remove-folder overlay. The methods share window state: _folders,
 * _folderViewModels, _stoppedFolderBindings, _deviceFolderOptOuts and _folderE2eKnownEnabled.
 * After each await, the async paths check again that their operation is still current, using a
 * cancellation token, an isCurrent predicate, the account generation or the captured transfer
 * context, so a result that arrives after an account switch changes nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Launcher.Cross.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Web;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using VellaTor.Core;
using VellaTor.Core.Crypto;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using QRCoder;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using System.Net.WebSockets;
using System.Net.NetworkInformation;
using VellaTor.Core.Contacts;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Paths;
using SysConsole = System.Console;
using SysEnvironment = System.Environment;
using SystemUri = System.Uri;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    // Per-folder gate before POST /folders/{id}/e2e, evaluated against the caller's
    // own access token.
    private async Task TryEnableFolderE2eAsync(
        string serverUrl,
        string accessToken,
        string folderId,
        bool isOwner,
        bool hasFolderKey,
        CancellationToken cancellationToken = default,
        Func<bool>? isCurrent = null,
        string? stateKey = null)
    {
        // The state key comes from the caller or from the device publication binding captured
        // here. It is taken once, before any request, and the same key is added to
        // _folderE2eKnownEnabled in both recording branches below.
        var capturedKey = stateKey ?? (await CaptureDeviceE2ePublicationBindingAsync()).EnabledStateKey(folderId);
        // Stops when the token is cancelled or the caller's isCurrent predicate returns false. The
        // check is repeated after every await so a late response records nothing for an operation
        // that is no longer current.
        if (!IsOperationIdentityCurrent())
        {
            return;
        }

        try
        {
            // Each call builds its own guarded client with a 15-second timeout. The bearer header
            // carries the caller's token, so both the policy read and the enable POST are
            // evaluated for that token.
            using var http = ClientVersionInfo.CreateGuardedClient();
            http.Timeout = TimeSpan.FromSeconds(15);
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            // The policy is read first because the decision below needs the server's e2eEnabled
            // and allDevicesSupportE2e flags.
            using var policyResp = await http.GetAsync(
                $"{serverUrl}/folders/{Uri.EscapeDataString(folderId)}/e2e-policy",
                cancellationToken);
            if (!IsOperationIdentityCurrent())
            {
                return;
            }
            // A failed policy read is only logged. No telemetry is sent and no state is recorded.
            if (!policyResp.IsSuccessStatusCode)
            {
                AppendLog($"[folder-e2e] Could not read e2e-policy for '{folderId}': HTTP {(int)policyResp.StatusCode}");
                return;
            }

            // Case-insensitive binding accepts camelCase JSON names. A body that deserializes to
            // null ends the attempt without a log line.
            var policy = await policyResp.Content.ReadFromJsonAsync<FolderE2ePolicyDto>(
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                cancellationToken);
            if (!IsOperationIdentityCurrent())
            {
                return;
            }
            if (policy == null)
            {
                return;
            }

            // Combines local ownership and key possession with the two server flags.
            // TreatAsEnabled records the key without a POST, AttemptEnable sends the POST, and any
            // other decision is logged by name and skipped.
            var enableDecision = FolderE2eEnablement.DecideEnableAttempt(
                isOwner,
                policy.E2eEnabled,
                policy.AllDevicesSupportE2e,
                hasFolderKey);

            if (enableDecision == FolderE2eEnablement.EnableDecision.TreatAsEnabled)
            {
                // Already enabled.
                if (!IsOperationIdentityCurrent())
                {
                    return;
                }
                // Marks the folder as already enabled under the captured key. No request is sent.
                _folderE2eKnownEnabled.Add(capturedKey);
                IsOperationIdentityCurrent();
                return;
            }

            if (enableDecision != FolderE2eEnablement.EnableDecision.AttemptEnable)
            {
                AppendLog($"[folder-e2e] Not enabling '{folderId}' yet: {enableDecision}.");
                return;
            }

            // Sent only when the decision is AttemptEnable, with the body {"enabled": true}.
            var resp = await http.PostAsJsonAsync(
                $"{serverUrl}/folders/{Uri.EscapeDataString(folderId)}/e2e",
                new { enabled = true },
                cancellationToken);
            if (!IsOperationIdentityCurrent())
            {
                return;
            }

            // Both 409 (server deferred, devices not ready) and 403 (caller is not the owner) are
            // logged without telemetry. The key is not added to the known-enabled set, so a later
            // call will evaluate the folder again.
            if (resp.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                AppendLog($"[folder-e2e] Server deferred enabling '{folderId}' (devices not ready).");
                return;
            }
            if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                AppendLog($"[folder-e2e] Not the owner of '{folderId}'; leaving enable to the owner.");
                return;
            }
            // Any other failure is logged and reported with a notice tag that carries the status
            // code. For example, HTTP 500 gives "folder-e2e-enable-http-500".
            if (!resp.IsSuccessStatusCode)
            {
                AppendLog($"[folder-e2e] Enable failed for '{folderId}': HTTP {(int)resp.StatusCode}.");
                Telemetry.CaptureNotice(
                    $"[folder-e2e] Failed to enable folder E2E (HTTP {(int)resp.StatusCode}); folder stays server-readable.",
                    "folder-e2e-enable",
                    $"folder-e2e-enable-http-{(int)resp.StatusCode}");
                return;
            }

            if (!IsOperationIdentityCurrent())
            {
                return;
            }
            // Recorded only after a success status and a fresh currency check.
            _folderE2eKnownEnabled.Add(capturedKey);
            if (!IsOperationIdentityCurrent())
            {
                return;
            }
            AppendLog($"[folder-e2e] Enabled end-to-end encryption for folder '{folderId}'.");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Identity or transfer context changed; nothing to record for the old operation.
        }
        catch (Exception ex)
        {
            // Reached by any exception other than a cancellation of this token, including an
            // HttpClient timeout. The notice tag is built from the exception type name.
            AppendLog($"[folder-e2e] Enable errored for '{folderId}': {ex.Message}");
            Telemetry.CaptureNotice(
                $"[folder-e2e] Exception enabling folder E2E ({ex.GetType().Name}); folder stays server-readable.",
                "folder-e2e-enable",
                "folder-e2e-enable-ex-" + ex.GetType().Name);
        }

        // Shared by every check above. When isCurrent is null, only the token's cancellation
        // matters.
        bool IsOperationIdentityCurrent() =>
            !cancellationToken.IsCancellationRequested && (isCurrent == null || isCurrent());
    }

    /// <summary>
    /// Normalizes the raw URL into the API base URL. It then asks the auth service for a fresh
    /// account session, passing every local folder path as a candidate, and returns null when none
    /// resolves.
    /// </summary>
    private async Task<AgentAuthSessionFile?> GetOrRefreshAnyFolderAuthSessionAsync(string? rawServerUrl)
    {
        var serverUrl = RelayEndpointResolver.ResolveApiBaseUrl(rawServerUrl);
        var session = await _auth.ResolveFreshAccountSessionAsync(
            serverUrl,
            _folders.Select(folder => folder.LocalPath));
        if (session != null)
        {
            return session;
        }

        return null;
    }

    /// <summary>
    /// Creates a fresh folder on the server through the guarded fresh-folder creation
    /// flow and publishes its owner role before local activation.
    /// Returns null on expected failures (missing recipient binding, incomplete
    /// operation, transport failure).
    /// </summary>
    private async Task<FolderListItem?> CreateServerFolderAsync(
        string serverUrl,
        string accessToken,
        string displayName,
        string requestId,
        CancellationToken cancellationToken = default)
    {
        try
        {
        // Reads the key binding from raw settings for the verified user and device, substituting
        // an empty string for either id when it is unknown.
        var binding = VellaTor.Launcher.Cross.Services.MacOwnKeyBinding.FromSettings(_settingsService.Raw, _verifiedUserId ?? "", _deviceId ?? "");
        // Captures the account generation so the currency delegate below can detect an account
        // switch during creation.
        var generation = _accountGeneration.Capture();

        // The key store is created lazily on first use and kept in the field for later calls.
        _folderKeyStore ??= VellaTor.Launcher.Cross.Services.FolderKeyStore.Create();
        // A store with a verified recipient lane needs a binding whose allowed request origin
        // covers this server. Without one, the method returns null before any network call.
        if (_folderKeyStore.HasVerifiedRecipientLane &&
            (binding is null || !binding.AllowsRequestOrigin(serverUrl)))
        {
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn("FOLDER-CREATE", "stage=binding reason=verified-recipient-binding-unavailable");
            return null;
        }

        // Prefer the account id recorded with the key binding; fall back to the
        // verified user id when no binding is recorded.
        string owner = binding?.AccountId ?? _verifiedUserId ?? "";

        // Guarded client with a 15-second timeout and the caller's bearer token, used for every
        // request the creation flow makes.
        using var http = ClientVersionInfo.CreateGuardedClient();
        http.Timeout = TimeSpan.FromSeconds(15);
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        // The flow receives two delegates. The first builds the fresh-folder operation inside
        // RunOwnKeyOperation labelled "folder-create". The second stays true only while the token
        // is not cancelled, the account generation is unchanged and, when a binding was captured,
        // the binding re-read from settings still equals it. The status callback logs each relay
        // HTTP status.
        var result = await VellaTor.Launcher.Cross.Services.FreshFolderCreation.CreateAsync(
            http,
            _folderKeyStore,
            owner,
            serverUrl,
            requestId,
            displayName,
            () => RunOwnKeyOperation("folder-create", () =>
                _folderKeyStore.CreateFreshFolderOperation(owner, serverUrl, requestId)),
            () => !cancellationToken.IsCancellationRequested &&
                  _accountGeneration.IsCurrent(generation) &&
                  (binding is null || VellaTor.Launcher.Cross.Services.MacOwnKeyBinding.FromSettings(
                      _settingsService.Raw, _verifiedUserId ?? "", _deviceId ?? "") == binding),
            AppendLog,
            cancellationToken,
            status => { VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn("FOLDER-CREATE", $"stage=relay-response http-status={status}"); });

        // A null result means the creation did not complete. Only a diagnostic warning is written.
        if (result == null)
        {
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn("FOLDER-CREATE", "stage=create reason=operation-incomplete");
            return null;
        }

        // Publish the owner role handoff before local activation; without it the
        // folder's agent stays fail-closed.
        if (!FolderRunnerService.TryPublishCreatedFolderOwnerRole(
                FolderRunnerService.GetFolderRoleHandoffPath(result.FolderId),
                result.FolderId,
                result.UserId))
        {
            // A failed handoff does not fail the creation. The folder is still returned, with a
            // warning and a telemetry notice recorded.
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn(
                "FOLDER-ADD",
                $"created folder {result.FolderId}, but its owner role handoff is not ready; sync stays fail-closed");
            Telemetry.CaptureNotice(
                "A newly created folder could not publish its owner role before local activation, so its agent will stay fail-closed.",
                "folder-add",
                "folder-create-owner-role-handoff-failed");
        }

        return result;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation of the caller's token returns null quietly. Any other exception is
            // logged by type and message, and null is returned.
            return null;
        }
        catch (Exception ex)
        {
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn("FOLDER-CREATE", $"stage=create reason=exception type={ex.GetType().Name}");
            AppendLog("Create folder failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Counts the live, syncable file rows the server holds for a folder.
    /// Returns -1 when the probe can't determine the count (auth/server error),
    /// so callers don't block on a miss.
    /// </summary>
    private async Task<int> GetFolderLiveFileCountAsync(string serverUrl, string accessToken, string folderId)
    {
        try
        {
            // Uses a 12-second timeout. The folder id is sent both in the query string and in the
            // X-Folder-Id header, and no cancellation token is passed to the request.
            using var http = ClientVersionInfo.CreateGuardedClient();
            http.Timeout = TimeSpan.FromSeconds(12);
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var req = new HttpRequestMessage(HttpMethod.Get, serverUrl + "/files/latest?folderId=" + Uri.EscapeDataString(folderId));
            req.Headers.TryAddWithoutValidation("X-Folder-Id", folderId);
            using var resp = await http.SendAsync(req);
            if (!resp.IsSuccessStatusCode)
            {
                return -1;
            }

            var records = await resp.Content.ReadFromJsonAsync<List<ServerFileRecordLite>>(new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            // A null body gives -1, which is distinct from 0 for an empty list.
            if (records == null)
            {
                return -1;
            }

            // Only live file rows count. Deleted rows, rename sources, blank paths,
            // ".vellator.dir" or ".pelverel.dir" markers and service paths are excluded. For
            // example, 5 rows with 1 deleted and 1 "a/x.vellator.dir" give 3.
            return records.Count(r =>
                !r.IsDeleted
                && string.IsNullOrEmpty(r.RenamedToRelativePath)
                && !string.IsNullOrWhiteSpace(r.RelativePath)
                && !r.RelativePath.EndsWith(".vellator.dir", StringComparison.OrdinalIgnoreCase)
                && !r.RelativePath.EndsWith(".pelverel.dir", StringComparison.OrdinalIgnoreCase)
                && !SyncPathSafety.IsServiceRelativePath(r.RelativePath));
        }
        catch (Exception ex)
        {
            // Exceptions, including timeouts and bad JSON, are logged under the folder-add tag and
            // mapped to -1 rather than thrown.
            AppendLog("[folder-add] file-count probe failed for " + folderId + ": " + ex.Message);
            return -1;
        }
    }

    /// <summary>
    /// Deletes a server folder only through the empty-stray path. It returns true when the server
    /// reports Ok or AlreadyGone and false for every refusal or failure.
    /// </summary>
    private async Task<bool> DeleteServerFolderAsync(
        string serverUrl,
        string accessToken,
        string folderId,
        FolderDeletionImpact? confirmedImpact = null,
        CancellationToken cancellationToken = default)
    {
        // A cancelled token returns false before any client is created.
        if (cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        var client = new FolderSubscriptionClient(serverUrl);
        if (confirmedImpact == null)
        {
            // With no caller-supplied impact, the impact is fetched with a 15-second timeout. Any
            // outcome other than Ok returns false after a notice.
            var (outcome, impact) = await client.GetDeletionImpactAsync(
                accessToken, folderId, TimeSpan.FromSeconds(15), cancellationToken);
            if (outcome != SubscriptionOutcome.Ok)
            {
                Telemetry.CaptureNotice(
                    "Fresh-folder rollback could not obtain its deletion impact; its registration was retained.",
                    "folder-add", "folder-empty-stray-impact-unavailable");
                return false;
            }

            confirmedImpact = impact;
        }

        // This gate also applies to an impact the caller supplied. A null impact, one that does
        // not allow empty-stray removal, or one whose FolderId differs ordinally from folderId is
        // refused.
        if (cancellationToken.IsCancellationRequested
            || confirmedImpact?.CanRemoveEmptyStray != true
            || !string.Equals(confirmedImpact.FolderId, folderId, StringComparison.Ordinal))
        {
            Telemetry.CaptureNotice(
                "Empty-folder rollback/cleanup was refused because current guarded deletion is unavailable.",
                "folder-add", "folder-empty-stray-impact-unavailable");
            return false;
        }

        // The confirmed impact itself is sent with the delete, using a 20-second timeout.
        var result = await client.DeleteEmptyStrayAsync(
            accessToken, confirmedImpact, TimeSpan.FromSeconds(20), cancellationToken);
        // AlreadyGone counts as success, so running the cleanup again for a folder that is already
        // removed returns true.
        if (result is SubscriptionOutcome.Ok or SubscriptionOutcome.AlreadyGone)
        {
            return true;
        }

        // Any other outcome is named in the notice, and false is returned.
        Telemetry.CaptureNotice(
            $"Empty-folder cleanup did not complete ({result}); the folder registration remains for explicit review.",
            "folder-add",
            "folder-empty-stray-delete-refused");
        return false;
    }

    private void SetFolderPaused(string folderId, bool paused)
    {
        // The busy-operation refusal is checked before the blank-id check.
        if (RefuseWhileFolderOperationBusy(folderId)) return;
        if (string.IsNullOrWhiteSpace(folderId)) return;
        // Matches the id ordinally. An unknown id shows a "not synced here" toast and saves
        // nothing.
        var idx = _folders.FindIndex(f => string.Equals(f.FolderId, folderId, StringComparison.Ordinal));
        if (idx < 0)
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Dash_State_NotSyncedHere"));
            return;
        }

        // The log name falls back to the local path when the display name is blank.
        var name = string.IsNullOrWhiteSpace(_folders[idx].DisplayName)
            ? _folders[idx].LocalPath
            : _folders[idx].DisplayName;

        // Replaces the list entry with a copy carrying the new Paused value, then tells the runner
        // before updating the view model.
        _folders[idx] = _folders[idx] with { Paused = paused };
        _folderRunner.SetPaused(folderId, paused);

        var vm = _folderViewModels.FirstOrDefault(f => f.FolderId == folderId);
        if (vm != null)
            vm.IsPaused = paused;

        if (paused)
        {
            // Pausing also stops the folder's running process and shows the paused state and
            // summary.
            _folderRunner.StopProcessForFolder(folderId);
            if (vm != null)
            {
                ApplyFolderState(vm, FolderSyncState.Paused);
                vm.DeviceSummary = Loc.T("Dash_DeviceSummary_PausedHere");
            }
            AppendUserLog($"Paused syncing {name}.");
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Ok("PAUSE", $"folder={folderId} paused=True");
        }
        else
        {
            AppendUserLog($"Resumed syncing {name}.");
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Ok("PAUSE", $"folder={folderId} paused=False");
            // Resume this folder via the account-authorized agent when available; fall back to the
            // folder-key session path (ResumeFolderWithFolderTokenAsync) only when no account session exists.
            var accountToken = _auth.ReadAccountSession()?.AccessToken ?? string.Empty;
            // With an account token, agents are started for discovered folders; the call is given
            // the token and null, not this folder's id.
            if (!string.IsNullOrWhiteSpace(accountToken))
            {
                StartAgentsForDiscoveredFolders(accountToken, null);
            }
            else
            {
                // Without an account session, the folder-token resume is started with the current
                // account generation and not awaited, so this method returns before it finishes.
                ResumeFolderWithFolderTokenAsync(folderId, _accountGeneration.Capture());
            }
            if (vm != null)
            {
                // The view model shows Idle with an empty summary as soon as the resume has been
                // started.
                ApplyFolderState(vm, FolderSyncState.Idle);
                vm.DeviceSummary = string.Empty;
            }
        }

        // Settings are saved in both the pause and the resume branch.
        SaveSettings();
    }

    private async Task RemoveFolderByIdAsync(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return;
        }

        // The transfer context is captured once and passed to the core, so every await there can
        // detect an account switch.
        var transferContext = CaptureTransferContext();
        // Takes a folder-operation lease for this one id under the "FolderOperation_Stopping"
        // label. A null lease means the operation was refused, and the method returns.
        using var stopLease = BeginFolderOperation(
            transferContext,
            [folderId],
            "FolderOperation_Stopping");
        if (stopLease == null)
        {
            return;
        }

        try
        {
            await RemoveFolderByIdCoreAsync(folderId, transferContext);
        }
        catch (OperationCanceledException)
            when (!IsCurrentTransferContext(transferContext))
        {
            // The new account is already active; an old-account stop may not emit UX.
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged. A cancellation while the context is still
            // current also lands here. The toast appears only for the current context.
            AppendLog($"[folder-operation] stop failed: {ex.GetType().Name}");
            if (IsCurrentTransferContext(transferContext))
            {
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("FolderOperation_Failed"));
            }
        }
        finally
        {
            // The lease is released before operation states are reapplied, and those states are
            // reapplied only while the captured context is still current.
            stopLease.Dispose();
            if (IsCurrentTransferContext(transferContext))
            {
                ApplyFolderOperationStates();
            }
        }
    }

    private async Task RemoveFolderByIdCoreAsync(
        string folderId,
        TransferOperationContext transferContext)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return;
        }

        // An id not in _folders returns without any message.
        var removed = _folders.FirstOrDefault(f => string.Equals(f.FolderId, folderId, StringComparison.Ordinal));
        if (removed is null)
        {
            return;
        }

        // Some folders are removed without a server unsubscribe.
        var skipUnsubscribe = LauncherHelpers.FolderRemovalSkipsServerUnsubscribe(removed);

        // The server URL is read from the text box, trimmed of whitespace and trailing slashes,
        // then resolved to the API base URL.
        var serverUrl = RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
        // Only the server-bound path resolves a credential.
        var rawFolderToken = skipUnsubscribe
            ? string.Empty
            : await GetAccessTokenForFolder(folderId, serverUrl) ?? string.Empty;
        if (!IsCurrentTransferContext(transferContext))
        {
            return;
        }
        // The helper chooses between the folder's token and the account's relay token. Both are
        // skipped when no server unsubscribe is needed.
        var folderToken = skipUnsubscribe
            ? string.Empty
            : LauncherHelpers.ResolveFolderRemovalAccessToken(rawFolderToken, _auth.GetAccountAccessTokenForRelay(serverUrl));
        // The server identity needs a non-blank absolute URL and a known device id. Without it, no
        // unsubscribe is attempted and removal proceeds locally.
        var hasServerIdentity = !string.IsNullOrWhiteSpace(serverUrl)
            && Uri.TryCreate(serverUrl, UriKind.Absolute, out _)
            && !string.IsNullOrWhiteSpace(_deviceId);
        var requiresServerUnsubscribe = hasServerIdentity && !skipUnsubscribe;
        // A fresh account token is resolved only when the server call is needed, no token was
        // found and a live account session exists.
        if (requiresServerUnsubscribe && string.IsNullOrWhiteSpace(folderToken) && _auth.HasLiveAccountSession())
        {
            // Resolve a fresh account access token for the unsubscribe.
            folderToken = await _auth.ResolveFreshAccountAccessTokenAsync(
                serverUrl,
                BuildSessionCandidateFolders()) ?? string.Empty;
            if (!IsCurrentTransferContext(transferContext))
            {
                return;
            }
        }
        // Still no token: the removal is blocked before any state changes, with a session-expired
        // toast.
        if (requiresServerUnsubscribe && string.IsNullOrWhiteSpace(folderToken))
        {
            AppendUserLog($"Remove folder '{folderId}' blocked: no live account session for server unsubscribe.");
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_SessionExpiredRemoveFolder"));
            return;
        }
        // Track the server's reaction to the unsubscribe; it decides below whether
        // the local per-device opt-out is recorded.
        var unsubscribeOutcome = SubscriptionOutcome.Ok;

        if (requiresServerUnsubscribe)
        {
            // Disables this device's subscription. CancellationToken.None keeps the call running,
            // and staleness is checked afterwards through the transfer context.
            var unsubscribe = await new FolderSubscriptionClient(serverUrl).SetDeviceEnabledAsync(
                folderToken, folderId, _deviceId, enabled: false, TimeSpan.FromSeconds(15), CancellationToken.None);
            if (!IsCurrentTransferContext(transferContext))
            {
                return;
            }
            unsubscribeOutcome = unsubscribe;
            // True for an arrived folder that still has an entry in _folderGoneParkedUntilUtc.
            // Together with the outcome, it decides whether local removal may go ahead.
            var wasWaitingGone =
                LauncherHelpers.IsArrivedFolder(removed)
                && _folderGoneParkedUntilUtc.ContainsKey(folderId);
            if (!LauncherHelpers.UnsubscribeAllowsLocalFolderRemoval(unsubscribe, wasWaitingGone))
            {
                AppendUserLog($"Remove folder '{folderId}' blocked: server unsubscribe failed ({unsubscribe}).");
                // Unauthorized shows the session-expired message. Any other refusal shows the
                // switch-off failure.
                ShowToast(Loc.T("Main_ToastTitle_Folders"),
                    unsubscribe == SubscriptionOutcome.Unauthorized
                        ? Loc.T("Main_SessionExpiredRemoveFolder")
                        : Loc.T("Main_CouldntSwitchFolderOff"));
                return;
            }

            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Ok("SCOPE", $"folder={folderId} device={_deviceId} enabled=False (folder removed)");
            // The removal continues even when the outcome is allowed but not Ok, and a notice
            // records that the server did not confirm.
            if (unsubscribe != SubscriptionOutcome.Ok)
            {
                Telemetry.CaptureNotice(
                    $"Removing folder {folderId} from this device: the server did not confirm the unsubscribe ({unsubscribe}); " +
                    "relying on the local opt-out record to keep it off this device.",
                    "folder-removal",
                    "folder-removal-unsubscribe-unconfirmed");
            }
        }

        var removedName = string.IsNullOrWhiteSpace(removed?.DisplayName) ? folderId : removed!.DisplayName;
        var removedPath = removed?.LocalPath;
        // Snapshot of the stopped bindings, restored if saving the new binding fails.
        var previousStoppedBindings = _stoppedFolderBindings.ToList();
        var ownerUserId = transferContext.OwnerAccountId;
        // For a server-bound removal with a known owner, any binding for the same user, server and
        // folder is replaced with one holding the removed folder record. Exactly one binding for
        // that triple remains, and it is saved with verification.
        if (!skipUnsubscribe && !string.IsNullOrWhiteSpace(ownerUserId))
        {
            _stoppedFolderBindings.RemoveAll(binding => binding.UserId == ownerUserId &&
                binding.ServerUrl == serverUrl && binding.Folder.FolderId == folderId);
            _stoppedFolderBindings.Add(new StoppedFolderBinding(ownerUserId, serverUrl, removed!));
            var bindingSaved = await SaveSettingsVerifiedForContextAsync(transferContext);
            if (!IsCurrentTransferContext(transferContext))
            {
                return;
            }
            if (!bindingSaved)
            {
                // Restores the snapshot. The folder stays in the list and the user sees the
                // switch-off failure.
                _stoppedFolderBindings = previousStoppedBindings;
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_CouldntSwitchFolderOff"));
                return;
            }
        }
        if (!RemoveFolderAndQueuePersistence(folderId))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_CouldntSwitchFolderOff"));
            return;
        }
        if (!string.IsNullOrWhiteSpace(removedPath))
        {
            // Auth sessions tied to the local path are deleted only after the folder has left the
            // list.
            _auth.DeleteFolderAuthSessions(removedPath);
        }
        PersistFolderRestingStateIfChanged(folderId, FolderSyncState.Idle);
        // The refusal has been answered; forget it so a future legitimate
        // reinstatement of the same folder is covered by a fresh notice.
        _optOutRefusalsReported.Remove(folderId);

        // The opt-out is always recorded when the unsubscribe was skipped. Otherwise
        // ShouldRecordDeviceFolderOptOut decides from the server identity and the unsubscribe
        // outcome.
        var recordOptOut =
            skipUnsubscribe
            || ShouldRecordDeviceFolderOptOut(hasServerIdentity, unsubscribeOutcome);
        if (recordOptOut)
        {
            // A failure to persist only warns. The folder stays removed, and the user is told the
            // removal was not recorded.
            if (!_deviceFolderOptOuts.Record(folderId))
            {
                // Record() returns false when the choice was not durably persisted.
                Telemetry.CaptureNotice(
                    "Folder '" + removedName + "' was removed from this device but the removal could " +
                    "not be recorded locally, so a later discovery pass may bring it back.",
                    "folder-removal",
                    "folder-removal-optout-not-persisted");
                ShowToast(Loc.T("Main_ToastTitle_Folders"),
                    Loc.TF("Main_FolderRemovedNotRecorded", removedName));
            }
        }

        // Pending removals are persisted. The final toast is shown only if the context is still
        // current.
        await PersistPendingFolderRemovalsAsync();
        if (!IsCurrentTransferContext(transferContext))
        {
            return;
        }

        ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.TF("Main_FolderRemovedToast", removedName));
    }

    private void OpenRemoveFolderOverlay(string folderId)
    {
        // The busy refusal is checked before the blank-id check.
        if (RefuseWhileFolderOperationBusy(folderId))
            return;

        if (string.IsNullOrWhiteSpace(folderId))
            return;

        // An invitation request in flight blocks opening this overlay. Otherwise the invite
        // scenario generation is bumped before the invite overlay is hidden.
        if (InviteEmailOverlay.IsVisible)
        {
            // Keep the row-specific invitation request and folder scope from changing
            // under its final server response.
            if (_inviteCreateInFlight)
                return;
            _inviteScenarioGeneration++;
            InviteEmailOverlay.IsVisible = false;
        }

        // Returns the account generation that the focus step later receives.
        var accountGeneration = PrepareRemoveFolderKeyboardFocus();

        // Stores the trimmed id, clears any pending folder-wide confirmation and empties the name
        // box before the overlay is shown.
        _pendingRemoveFolderId = folderId.Trim();
        _pendingFolderWideConfirmation = null;
        RemoveFolderDeleteNameTextBox.Text = string.Empty;
        var folder = _folders.FirstOrDefault(f => string.Equals(f.FolderId, _pendingRemoveFolderId, StringComparison.Ordinal));
        // A label is resolved even when the folder is not in _folders; the display name is then
        // null.
        var label = ResolveFolderDisplayLabel(_pendingRemoveFolderId, folder?.DisplayName);
        RemoveFolderTitleText.Text = Loc.TF("Main_RemoveFolderTitle", label);
        // Controls are set synchronously from the current policy. The ownership refresh starts
        // without an await after the overlay is visible and focused.
        UpdateRemoveFolderOwnershipControls(_pendingRemoveFolderId);
        RemoveFolderOverlay.IsVisible = true;
        FocusRemoveFolderInitialControl(accountGeneration);
        RefreshRemoveFolderOwnershipAsync(_pendingRemoveFolderId);
    }

    private void UpdateRemoveFolderOwnershipControls(string folderId)
    {
        var policy = ResolveCurrentFolderActionPolicy(folderId, true);
        var availability = policy.ManagementAvailability;
        // The stop-here button is shown when either stopping here or local cleanup is allowed.
        var canStopHere = policy.CanStopHere || policy.CanCleanUpLocally;

        RemoveFolderStopHereButton.IsVisible = canStopHere;
        RemoveFolderLeaveButton.IsVisible = policy.CanLeave;
        RemoveFolderResetEveryoneButton.IsVisible = policy.CanResetEveryone;
        RemoveFolderDeleteEveryoneButton.IsVisible = policy.CanDeleteEveryone;
        // Status text is shown only while ownership is Checking or Unavailable. The Unavailable
        // wording depends on whether a local option exists.
        RemoveFolderOwnershipStatusText.IsVisible =
            availability is FolderManagementAvailability.Checking or FolderManagementAvailability.Unavailable;
        RemoveFolderOwnershipStatusText.Text = availability switch
        {
            FolderManagementAvailability.Checking => Loc.T("Main_RemoveFolder_CheckingOwnership"),
            FolderManagementAvailability.Unavailable => Loc.T(canStopHere
                ? "Main_RemoveFolder_OwnershipUnavailable"
                : "Main_RemoveFolder_OwnershipUnavailableNoLocal"),
            _ => string.Empty
        };

        var projectedFolder = ResolveProjectedFolder(folderId);
        var ownerName = (projectedFolder?.OwnerDisplayName ?? string.Empty).Trim();
        // Do not show a peer-owner line for a folder the projection marks as the account's own.
        var suppressProjectedOwnerForOwnerFolder =
            availability == FolderManagementAvailability.NonOwner && projectedFolder?.IsOwner == true;
        // The owner line is shown only for Owner or NonOwner, and is hidden when suppressed.
        RemoveFolderOwnerText.IsVisible =
            !suppressProjectedOwnerForOwnerFolder &&
            availability is FolderManagementAvailability.Owner or FolderManagementAvailability.NonOwner;
        // For NonOwner, a non-blank projected owner name gives the "owner is other" text with that
        // name, and a blank name gives the generic "someone else" text.
        RemoveFolderOwnerText.Text = availability switch
        {
            FolderManagementAvailability.Owner => Loc.T("Main_RemoveFolder_OwnerIsYou"),
            FolderManagementAvailability.NonOwner
                when suppressProjectedOwnerForOwnerFolder => string.Empty,
            FolderManagementAvailability.NonOwner when ownerName.Length > 0 =>
                Loc.TF("Main_RemoveFolder_OwnerIsOther", ownerName),
            FolderManagementAvailability.NonOwner => Loc.T("Main_RemoveFolder_OwnerIsSomeoneElse"),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Trims the id and returns the first folder in the current contact-store projection with an
    /// ordinally equal id. A blank id or no match gives null.
    /// </summary>
    private FolderAccessItem? ResolveProjectedFolder(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId)) return null;
        var normalizedFolderId = folderId.Trim();
        return _contactStore.Current.Folders.FirstOrDefault(folder =>
            string.Equals(folder.FolderId, normalizedFolderId, StringComparison.Ordinal));
    }
}
