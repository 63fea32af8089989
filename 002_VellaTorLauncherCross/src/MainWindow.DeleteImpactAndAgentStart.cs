/*
 * Handles three account-scoped async flows for the main window: fetching the server's impact
 * report before confirming a delete-for-everyone of a folder, assembling the session and key
 * context for this device and for share links, and restarting sync agents with the committed
 * settings. The async methods snapshot state such as the account generation, start-request epoch
 * or settings revision before awaiting. After the await they check it again and quietly stop if
 * the account, window or request changed in the meantime. Failures show up as localized toasts or
 * diagnostic log entries instead of exceptions.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using VellaTor.Core.Crypto;
using VellaTor.Core.Localization;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Being async void, callers cannot await this, so overlapping runs are blocked by the loading
    /// flag and not by the caller. It works on the folder id held in _pendingRemoveFolderId.
    /// </summary>
    private async void LoadFolderDeleteImpact()
    {
        // A second trigger while the impact request is in flight is dropped, not queued.
        if (_folderDeleteImpactLoading)
        {
            return;
        }
        var folderId = _pendingRemoveFolderId;
        // With no pending folder there is nothing to confirm, so the overlay is hidden and its
        // keyboard focus released.
        if (string.IsNullOrWhiteSpace(folderId))
        {
            RemoveFolderOverlay.IsVisible = false;
            AbandonRemoveFolderKeyboardFocus();
            return;
        }
        // The local ownership policy is checked before any network call. For a non-owner the
        // pending id is also cleared.
        if (!ResolveCurrentFolderActionPolicy(folderId, true).CanDeleteEveryone)
        {
            RemoveFolderOverlay.IsVisible = false;
            AbandonRemoveFolderKeyboardFocus();
            _pendingRemoveFolderId = null;
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_FolderDeleteNotOwner"));
            return;
        }
        _folders.FirstOrDefault(f => f.FolderId == folderId);
        var folderName = ResolveFolderUserFacingName(folderId);
        // Fixture mode builds the impact from the locally cached access list without contacting
        // the server. Each granted person counts as one device, an empty display name falls back
        // to the user id, and own devices count at least 1. First() throws if the folder is absent
        // from the contact store.
        if (_qaVisualFixtureActive)
        {
            var accessItem = _contactStore.Current.Folders.First(item => item.FolderId == folderId);
            var people = accessItem.GrantedPeople
                .Select(person => new FolderDeletionPerson(
                    person.ContactUserId,
                    string.IsNullOrWhiteSpace(person.DisplayName) ? person.ContactUserId : person.DisplayName,
                    person.Role.ToString(),
                    1))
                .ToList();
            ShowFolderDeleteConfirmation(
                folderId,
                folderName,
                new FolderDeletionImpact(
                    folderId,
                    folderName,
                    "qa-impact-revision",
                    Math.Max(1, accessItem.EnabledOwnDeviceCount),
                    people.Count,
                    people.Count,
                    0,
                    0,
                    0,
                    people,
                    people.Count > 0,
                    true,
                    false,
                    false,
                    null));
            return;
        }
        var apiBaseUrl = RelayEndpointResolver.ResolveApiBaseUrl(
            (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
        if (string.IsNullOrWhiteSpace(apiBaseUrl) || !Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out _))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_ServerUrlInvalid"));
            return;
        }
        // Both the flag and the button are reset in finally, so early returns and exceptions still
        // re-enable the button.
        _folderDeleteImpactLoading = true;
        RemoveFolderDeleteEveryoneButton.IsEnabled = false;
        try
        {
            var accessToken = await ResolveFolderManagementAccessTokenAsync(apiBaseUrl, folderId);
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_FolderActionSessionExpired"));
                return;
            }
            var client = new FolderSubscriptionClient(apiBaseUrl);
            var (outcome, impact) = await client.GetDeletionImpactAsync(
                accessToken, folderId, TimeSpan.FromSeconds(30), CancellationToken.None);
            // Denied and Unauthorized get their own messages. Any other non-success outcome, or
            // success without an impact body, is reported as a generic load failure.
            if (outcome == SubscriptionOutcome.Denied)
            {
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_FolderDeleteNotOwner"));
                return;
            }
            if (outcome == SubscriptionOutcome.Unauthorized)
            {
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_FolderActionSessionExpired"));
                return;
            }
            if (outcome != SubscriptionOutcome.Success || impact is null)
            {
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_RemoveFolder_ImpactLoadFailed"));
                return;
            }
            // The user may close the overlay or switch folders during the request, which can take
            // up to 30 seconds. A stale result is dropped so it is never shown for the wrong
            // folder.
            if (!RemoveFolderOverlay.IsVisible ||
                !string.Equals(_pendingRemoveFolderId, folderId, StringComparison.Ordinal))
            {
                return;
            }
            ShowFolderDeleteConfirmation(folderId, folderName, impact);
        }
        finally
        {
            _folderDeleteImpactLoading = false;
            RemoveFolderDeleteEveryoneButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns null whenever any input is missing or key custody, closing or account generation
    /// changed. Those checks run again after the participant lookup because each await can outlive
    /// the account.
    /// </summary>
    private async Task<OwnDeviceKeyContext?> ResolveOwnDeviceKeyContextAsync()
    {
        // Captured before any await so that a sign-out or account switch during the bearer or
        // participant lookup can be detected.
        var accountGeneration = _accountGeneration.Capture();
        var deviceId = _deviceId;
        var apiBaseUrl = RelayEndpointResolver.ResolveApiBaseUrl(_auth.ServerUrl.TrimEnd('/'));
        var ownerUserId = (_verifiedUserId ?? _auth.ReadAccountSession()?.OwnerUserId)?.Trim();
        var publicKey = TryGetOwnE2ePublicKey();
        var fingerprint = PairingFingerprint.TryFromPublicKeyBase64(publicKey);
        var securityRoot = LauncherRuntimeOptions.TryGetContactSecurityRoot();
        var bearer = await ResolveAccountBearerAsync(apiBaseUrl);
        if (!MacOwnKeyCustody.IsCurrentProcessCustody() ||
            _isClosing ||
            !_accountGeneration.IsCurrent(accountGeneration) ||
            string.IsNullOrWhiteSpace(ownerUserId) ||
            string.IsNullOrWhiteSpace(bearer) ||
            string.IsNullOrWhiteSpace(publicKey) ||
            fingerprint is null ||
            securityRoot is null)
        {
            return null;
        }
        var participantId = await ResolveOwnParticipantAsync(apiBaseUrl, bearer, ownerUserId, CancellationToken.None);
        if (!MacOwnKeyCustody.IsCurrentProcessCustody() ||
            _isClosing ||
            !_accountGeneration.IsCurrent(accountGeneration))
        {
            return null;
        }
        // The account bearer serves only to validate and resolve the participant. The returned
        // context carries the value read for that participant instead.
        bearer = ReadPreparedParticipantBearer(apiBaseUrl, ownerUserId, deviceId, accountGeneration, participantId);
        return new OwnDeviceKeyContext(
            accountGeneration,
            apiBaseUrl,
            ownerUserId,
            deviceId,
            participantId,
            bearer,
            publicKey,
            fingerprint,
            securityRoot);
    }

    /// <summary>
    /// Returns a session only when both the owner id and the access token are non-blank and the
    /// account generation is unchanged.
    /// </summary>
    private async Task<ShareLinkAccountSession?> ResolveShareLinkAccountSessionAsync(string apiServerUrl)
    {
        var accountGeneration = _accountGeneration.Capture();
        var expectedUserId = (_verifiedUserId ?? _auth.ReadAccountSession()?.OwnerUserId)?.Trim();
        var session = await _auth.ResolveFreshAccountSessionAsync(apiServerUrl, BuildSessionCandidateFolders());
        if (!_accountGeneration.IsCurrent(accountGeneration))
        {
            return null;
        }
        var ownerUserId = session?.OwnerUserId?.Trim();
        var accessToken = session?.AccessToken?.Trim();
        if (string.IsNullOrWhiteSpace(ownerUserId) || string.IsNullOrWhiteSpace(accessToken))
        {
            return null;
        }
        // If the user known locally differs from the session owner, nothing is returned; for
        // example, expected "u1" and session "u2" gives null. With no expected user, any complete
        // session is accepted.
        if (!string.IsNullOrWhiteSpace(expectedUserId) &&
            !string.Equals(ownerUserId, expectedUserId, StringComparison.Ordinal))
        {
            return null;
        }
        return new ShareLinkAccountSession(ownerUserId, accessToken);
    }

    /// <summary>
    /// Does nothing if the user stopped sync, if no folders exist, or if agents are neither
    /// running, pending a start nor preparing one. Otherwise it replaces the running agents with
    /// ones using the committed settings.
    /// </summary>
    private async Task StartAgentsFromCurrentSettings(string reason, string? unavailableNotice = null, string? phase = null)
    {
        if (
            _syncStoppedByUser ||
            (!_folderRunner.IsRunning && !_folderRunner.HasPendingStart
             && !HasPreparingAgentStart)
            || _folders.Count == 0
        ) {
            return;
        }
        var url = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }
        var apiBase = RelayEndpointResolver.ResolveApiBaseUrl(url);
        var token = _auth.GetAccountAccessTokenForRelay(apiBase);
        // With no token, the agents are left running and are not stopped.
        if (string.IsNullOrWhiteSpace(token))
        {
            // A settings change restarts the agents in-place, so when that restart
            // cannot happen (no active session token) say so — the agents keep the
            // settings they were started with until sync restarts.
            var msg =
                $"Settings changed ({reason}) but the running sync agents could not be restarted: " +
                "no active token. They keep the settings they were started with until sync restarts.";
            DiagLog.Warn("AGENT", msg);
            Telemetry.CaptureNotice(msg, "settings", "settings-agent-restart-no-token");
            if (!string.IsNullOrWhiteSpace(unavailableNotice))
            {
                ShowToast(Loc.T("Main_ToastTitle_Settings"), unavailableNotice);
            }
            return;
        }
        // A non-numeric or non-positive committed value falls back to 3 seconds; "0", "-5" and
        // "abc" all give 3.
        if (!int.TryParse(_settingsView.CommittedPollSeconds.Trim(), out var poll) || poll <= 0)
        {
            poll = 3;
        }
        var exc = _settingsView.CommittedExcludePatterns.Trim();
        var accountGeneration = _accountGeneration.Capture();
        // The epoch, revision and generation are snapshotted before stopping processes so a newer
        // request made during seeding can be detected. The epoch is read with volatile semantics.
        var agentStartRequestEpoch = Volatile.Read(ref _agentStartRequestEpoch);
        var settingsSaveRevision = _settingsSaveRevision;
        // Existing processes are stopped before seeding, so the agents stay down until the new
        // start takes effect.
        _folderRunner.StopProcesses();
        var outcome = await SeedFoldersThenStartAgents(
            url, token, poll, exc, null, false, null, phase);
        // A newer start request, another settings save, an account change, closing, sign-out or
        // teardown during seeding leaves the UI to that newer flow.
        if (!_accountGeneration.IsCurrent(accountGeneration) ||
            agentStartRequestEpoch != Volatile.Read(ref _agentStartRequestEpoch) ||
            settingsSaveRevision != _settingsSaveRevision ||
            _isClosing ||
            _signOutInProgress ||
            _accountTeardownInProgress)
        {
            return;
        }
        // On acceptance the UI switches to the running state whatever the counts are. The started
        // and deferred counts only affect logging.
        if (outcome.Accepted)
        {
            StopButton.IsEnabled = true;
            SetRunningVisual(true);
            UpdateSyncStatus("pending", "starting");
            if (outcome.Started > 0)
            {
                DiagLog.Ok("AGENT", $"restarted {outcome.Started} agent process(es) after {reason}");
            }
            if (outcome.Deferred > 0)
            {
                DiagLog.Step("AGENT", $"settings restart accepted; {outcome.Deferred} folder lock probe(s) pending");
            }
        }
        else
        {
            // The same optional notice used for the missing-token case is shown when no agent
            // process was spawned.
            DiagLog.Fail("AGENT", phase, "no agent process spawned");
            if (!string.IsNullOrWhiteSpace(unavailableNotice))
            {
                ShowToast(Loc.T("Main_ToastTitle_Settings"), unavailableNotice);
            }
        }
    }
}
