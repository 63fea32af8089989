/*
 * Loads this account's folder list from the server and keeps a set of folder ids known to be live
 * there. It tries the bearer-token endpoint first and falls back to a relay session scoped by user
 * id. A shared counter, _folderListSequence, stamps both locally created folders and each list
 * request. That lets ApplyServerFolderList drop a local "created" marker only once a list
 * requested after the creation has landed. The same partial class also acknowledges folder key
 * envelopes, adopts folders discovered on the server into the local list, and resolves where a
 * joined folder should live on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using Telemetry = VellaTor.Core.Diagnostics.Telemetry;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Sends a one-time acknowledgement that a folder key envelope was received and remembers it in
    /// _ackedFolderKeyEnvelopes. A blank folder id or fingerprint, a cancelled token or a stale
    /// isCurrent result makes it return without posting. Only a 200 OK records the ack; any other
    /// status leaves the key unrecorded, so a later call posts again. Transient network failures
    /// are swallowed, and any other exception reaches the caller.
    /// </summary>
    private async Task TryAckFolderKeyEnvelopeAsync(HttpClient http, string serverUrl, string folderId, int keyVersion, string envelopeFingerprint, DeviceE2ePublicationBinding binding, CancellationToken cancellationToken, Func<bool> isCurrent)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return;
        }
        // keyVersion 0 means the server omitted the field. Treat it as 1 so an
        // already-acked envelope is not re-sent on every poll.
        if (keyVersion <= 0)
        {
            keyVersion = 1;
        }

        // Do not acknowledge an envelope without its fingerprint.
        if (string.IsNullOrWhiteSpace(envelopeFingerprint))
        {
            return;
        }

        // The unit separator keeps the fields apart, so folder "a1" at version 2 and folder "a" at
        // version 12 give different keys instead of both reading "a12". Scoping through the
        // publication binding ties the key to that binding's identity.
        var ackKey = binding.Scope(
            $"envelope:{folderId}\u001F{keyVersion}\u001F{envelopeFingerprint}");
        // A key already in the set means this exact folder, version and fingerprint was
        // acknowledged earlier, so no request is sent.
        if (_ackedFolderKeyEnvelopes.Contains(ackKey))
        {
            return;
        }

        if (cancellationToken.IsCancellationRequested || !isCurrent())
        {
            return;
        }

        try
        {
            // The anonymous object is serialized as JSON with the property names folderId,
            // keyVersion and envelopeFingerprint. keyVersion here is the value after the 0-to-1
            // adjustment.
            var res = await http.PostAsJsonAsync(serverUrl + "/me/folder-key-envelope/ack", new
            {
                folderId,
                keyVersion,
                envelopeFingerprint
            }, cancellationToken);
            if (cancellationToken.IsCancellationRequested || !isCurrent())
            {
                return;
            }
            // Status codes other than 200 fall through without recording the ack.
            if (res.StatusCode == System.Net.HttpStatusCode.OK)
            {
                if (!isCurrent())
                {
                    return;
                }
                _ackedFolderKeyEnvelopes.Add(ackKey);
                if (!isCurrent())
                {
                    return;
                }
            }
        }
        catch (Exception ex)
        when (IsTransientNetworkError(ex))
        {
        }
    }

    // True for the routine transport failures behind background polling (no internet,
    // server restarting, unplugged cable). These ride up as TaskCanceledException or
    // HttpRequestException, not as OperationCanceledException, and must not be logged
    // as errors in the background poll loops.
    private static bool IsTransientNetworkError(Exception ex)
    {
        // Only the exception itself and its direct InnerException are checked; a transport error
        // wrapped two levels deep is not treated as transient.
        return ex is TaskCanceledException or OperationCanceledException or TimeoutException or HttpRequestException
               || ex.InnerException is TaskCanceledException or OperationCanceledException or TimeoutException or HttpRequestException;
    }

    /// <summary>
    /// Records a folder this device just created, so the next server lists do not treat it as gone
    /// before the server reports it.
    /// </summary>
    private void MarkCreatedFolderLive(string folderId)
    {
        var trimmed = folderId.Trim();
        // Stamps the folder with a fresh sequence number. ApplyServerFolderList compares this
        // number with a list request's issuedAt to decide whether that list could already include
        // the folder.
        _createdLiveFolderIds[trimmed] = ++_folderListSequence;
        _knownLiveServerFolderIds.Add(trimmed);
    }

    /// <summary>
    /// Rebuilds the known-live set from locally created folders alone. Server-reported ids are then
    /// added back by ApplyServerFolderList.
    /// </summary>
    private void ResetKnownLiveServerFolderIds()
    {
        _knownLiveServerFolderIds.Clear();
        // Created folders survive every reset until ApplyServerFolderList removes them from
        // _createdLiveFolderIds.
        _knownLiveServerFolderIds.UnionWith(_createdLiveFolderIds.Keys);
    }

    // A folder created locally stays known-live until a server list issued
    // after its creation has been applied.
    private void ApplyServerFolderList(IEnumerable<FolderListItem> folders, long issuedAt)
    {
        // Example: a folder created at sequence 5 is dropped by a list issued at 6 (5 < 6), since
        // that request started after the creation. A list issued at 4 keeps it, because 5 < 4 is
        // false. The ToList copy allows removal while iterating.
        foreach (var staleId in _createdLiveFolderIds
                     .Where(pair => pair.Value < issuedAt)
                     .Select(pair => pair.Key)
                     .ToList())
        {
            _createdLiveFolderIds.Remove(staleId);
        }

        // After the reset, the set holds still-pending created folders plus every non-blank,
        // trimmed id from this list.
        ResetKnownLiveServerFolderIds();
        foreach (var folder in folders)
        {
            if (!string.IsNullOrWhiteSpace(folder.FolderId))
            {
                _knownLiveServerFolderIds.Add(folder.FolderId.Trim());
            }
        }
    }

    /// <summary>
    /// Returns the trimmed, non-blank ids from the bearer list as an ordinal set, or null when that
    /// list could not be loaded. Unlike TryLoadServerFoldersAsync, it never falls back to the relay
    /// session.
    /// </summary>
    private async Task<IReadOnlySet<string>?> LoadAuthoritativeBearerFolderIdsAsync(string serverUrl, string accessToken)
    {
        // Clears ids carried over from earlier lists before loading, so a failed load leaves only
        // locally created folders known as live.
        ResetKnownLiveServerFolderIds();
        var listed = await TryLoadBearerServerFoldersAsync(serverUrl, accessToken, null);
        if (listed is null)
        {
            return null;
        }

        return listed
            .Where(folder => !string.IsNullOrWhiteSpace(folder.FolderId))
            .Select(folder => folder.FolderId.Trim())
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Maps a failed or abandoned load to an empty list, so callers cannot tell a failure from an
    /// account with no folders.
    /// </summary>
    private async Task<List<FolderListItem>> LoadServerFoldersAsync(string serverUrl, string accessToken, Func<bool>? isCurrent = null)
    {
        return await TryLoadServerFoldersAsync(serverUrl, accessToken, isCurrent) ?? [];
    }

    /// <summary>
    /// Returns the bearer list when it loads. Otherwise it tries the stored relay session. It
    /// returns null when isCurrent reports false at any checkpoint, when neither source is usable,
    /// or on failure.
    /// </summary>
    private async Task<List<FolderListItem>?> TryLoadServerFoldersAsync(string serverUrl, string accessToken, Func<bool>? isCurrent = null)
    {
        if (isCurrent?.Invoke() == false)
        {
            return null;
        }

        // Clears ids carried over from earlier lists first, so the set reflects only this attempt
        // plus locally created folders.
        ResetKnownLiveServerFolderIds();
        var bearerFolders = await TryLoadBearerServerFoldersAsync(serverUrl, accessToken, isCurrent);
        if (isCurrent?.Invoke() == false)
        {
            return null;
        }
        // A non-null bearer result, even an empty list, is final and the relay fallback is
        // skipped.
        if (bearerFolders is not null)
        {
            return bearerFolders;
        }

        // Fall back to the stored relay session when the bearer list is unavailable.
        var relayToken = _auth.StoredSessionAllowsRelay(serverUrl) ? _auth.ApiToken : string.Empty;
        // The relay endpoint needs both a token allowed for this server and a non-blank user id;
        // if either is missing, it returns null.
        var userId = GetConfiguredUserId().Trim();
        if (string.IsNullOrWhiteSpace(relayToken) || string.IsNullOrWhiteSpace(userId))
        {
            return null;
        }

        // This client uses a fixed 8-second timeout and is disposed when the method returns.
        using var bootstrap = _auth.BuildBootstrapApiClient(TimeSpan.FromSeconds(8), serverUrl);
        try
        {
            // The sequence number is taken before the request is sent. Folders created while the
            // request is in flight get a higher number and stay known-live when this list is
            // applied.
            var issuedAt = ++_folderListSequence;
            // The user id is URL-escaped, so characters such as '&' or spaces cannot break the
            // query string.
            var response = await bootstrap.GetAsync(serverUrl + "/folders?userId=" + Uri.EscapeDataString(userId));
            if (isCurrent?.Invoke() == false || !response.IsSuccessStatusCode)
            {
                return null;
            }

            // Property names are matched case-insensitively. A JSON null body becomes an empty
            // list.
            var folders = await response.Content.ReadFromJsonAsync<List<FolderListItem>>(
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
            if (isCurrent?.Invoke() == false)
            {
                return null;
            }

            // The list is applied only after the final isCurrent check, so a load that has been
            // overtaken does not change the known-live set.
            ApplyServerFolderList(folders, issuedAt);
            return folders;
        }
        catch (Exception ex)
        {
            // Transient failures log a short retry notice; anything else logs the exception
            // message. Both cases return null.
            AppendLog(IsTransientNetworkError(ex)
                ? "Bootstrap folder list timed out; retrying on the next poll."
                : "Bootstrap folder list failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Loads the folder list with the bearer token and returns null on a stale isCurrent, a
    /// non-success status or any exception. After a success it also hands the account's folder keys
    /// to RestoreUnattributedFolderKeysForAccount.
    /// </summary>
    private async Task<List<FolderListItem>?> TryLoadBearerServerFoldersAsync(string serverUrl, string accessToken, Func<bool>? isCurrent = null)
    {
        if (isCurrent?.Invoke() == false)
        {
            return null;
        }

        try
        {
            // The client is created per call and disposed on every exit path of the try block.
            using var http = CreateRelayClient(accessToken, RelayRequestTimeout);
            var session = _auth.ReadAccountSession();
            // Captures the account principal before the request, so the keys restored afterwards
            // are tied to the account the list was requested for.
            var requestedFor = _accountGeneration.Capture(
                AccountLocalStoreCustody.FolderListPrincipal(session?.AccessToken, session?.OwnerUserId, accessToken));
            // As in the relay path, issuedAt is fixed before the request so that creations made
            // during the request outlive this list.
            var issuedAt = ++_folderListSequence;
            var response = await http.GetAsync(serverUrl + "/folders");
            if (isCurrent?.Invoke() == false || !response.IsSuccessStatusCode)
            {
                return null;
            }

            var folders = await response.Content.ReadFromJsonAsync<List<FolderListItem>>(
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
            if (isCurrent?.Invoke() == false)
            {
                return null;
            }

            // The known-live set is updated first, because the key restore below reads it.
            ApplyServerFolderList(folders, issuedAt);
            // It passes every known-live id, including locally created ones, and separately the
            // listed ids whose owner UserId equals the captured principal id, compared ordinally.
            RestoreUnattributedFolderKeysForAccount(
                _knownLiveServerFolderIds.ToList(),
                requestedFor,
                folders
                    .Where(folder => string.Equals(folder.UserId, requestedFor.PrincipalId, StringComparison.Ordinal))
                    .Select(folder => folder.FolderId)
                    .ToList());
            return folders;
        }
        catch (Exception ex)
        {
            AppendLog(IsTransientNetworkError(ex)
                ? "Bearer folder list timed out; retrying on the next poll."
                : "Bearer folder list failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Asks the subscription service whether this device is subscribed to the folder and enabled,
    /// using an 8-second timeout that cannot be cancelled.
    /// </summary>
    private async Task<bool> IsServerFolderEnabledForThisDeviceAsync(string serverUrl, string accessToken, string folderId)
    {
        var (outcome, subscriptions) = await new FolderSubscriptionClient(serverUrl)
            .GetSubscriptionsAsync(accessToken, folderId, TimeSpan.FromSeconds(8), CancellationToken.None);
        // Any outcome other than Ok, or a missing result, counts as not enabled instead of raising
        // an error.
        if (outcome != SubscriptionOutcome.Ok || subscriptions is null)
        {
            return false;
        }

        // True only when an entry has exactly this device's id and has Enabled set. A matching but
        // disabled entry gives false.
        return subscriptions.Devices.Any(device =>
            string.Equals(device.DeviceId, _deviceId, StringComparison.Ordinal) && device.Enabled);
    }

    // Add a folder discovered on the server (visible from another device) to the
    // local list, honoring this device's removal and opt-out memory.
    private bool TryAddAutoDiscoveredFolder(string localPath, string folderId, string displayName)
    {
        // Checks run in this order: internal path, folder already listed, pending removal, user
        // opt-out, add in progress. Each of them returns false without changing _folders.
        if (IsInternalVellatorPath(localPath))
        {
            return false;
        }
        // Folder ids are compared ordinally, so an id differing only in case counts as a different
        // folder.
        if (_folders.Any(f => string.Equals(f.FolderId, folderId, StringComparison.Ordinal)))
        {
            return false;
        }

        // A removal can remain pending after the server no longer lists the folder.
        if (IsFolderRemovalPending(folderId))
        {
            return false;
        }

        if (_deviceFolderOptOuts.Contains(folderId))
        {
            // The user removed this folder from this device; report the refusal once.
            if (_optOutRefusalsReported.Add(folderId))
            {
                var detail = $"Auto-discovery refused folder '{displayName}' ({folderId}): removed from this device by the user. " +
                             "The account still reports it as enabled here, so the local record is what is holding it off.";
                DiagLog.Step("DISCOVER", detail);
                Telemetry.CaptureNotice(detail, "folder-discovery", ["folder-discovery-device-opt-out"]);
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.TF("Main_FolderHeldOffThisDevice", displayName));
            }
            return false;
        }

        // Skips a folder another flow is already adding, so it is not added twice.
        if (_foldersBeingAdded.Contains(folderId))
        {
            return false;
        }

        // Prefer reactivating this folder's exact path when the device kept it
        // (paused rather than deleted).
        var stopped = _stoppedFolderBindings.LastOrDefault(binding =>
            binding.UserId == GetConfiguredUserId() &&
            binding.ServerUrl == RelayEndpointResolver.ResolveApiBaseUrl(_auth.ServerUrl.TrimEnd('/')) &&
            binding.Folder.FolderId == folderId);
        // A stopped binding matches only when user id, resolved API base URL and folder id are all
        // equal to the current values. When several match, the last one is used.
        if (stopped is not null)
        {
            // Another folder may now occupy the retained path; leave the binding
            // for a later retry.
            if (SyncRootOverlapPolicy.FindConflict(
                    stopped.Folder.LocalPath,
                    ActiveRootPaths(folderId)) is not null)
            {
                return false;
            }

            // Adds a copy of the stopped entry with the server's display name and Paused cleared.
            // The binding is then removed so it cannot be reused.
            _folders.Add(stopped.Folder with
            {
                DisplayName = displayName,
                Paused = false
            });
            _stoppedFolderBindings.Remove(stopped);
            return true;
        }

        // For a new folder, the incoming path is first adjusted for collisions, then checked
        // against the roots of every other active folder.
        var conflictFreePath = ResolveIncomingFolderPathCollision(localPath, folderId);
        if (SyncRootOverlapPolicy.FindConflict(conflictFreePath, ActiveRootPaths(folderId)) is { } conflict)
        {
            var detail = $"Auto-discovered folder '{displayName}' ({folderId}) not materialized at '{conflictFreePath}': " +
                         SyncRootOverlapPolicy.Describe(conflict);
            DiagLog.Step("DISCOVER", detail);
            Telemetry.CaptureNotice(detail, "folder-discovery", ["folder-discovery-root-overlap"]);
            return false;
        }
        // The directory is created before the service binding is prepared, because Prepare works
        // on an existing path.
        Directory.CreateDirectory(conflictFreePath);
        // Prepare the path's service binding now; the service itself is started later.
        var preparation = FolderServiceBinding.Prepare(
            conflictFreePath,
            folderId,
            adoptFolderRoot: true,
            ParkedFolderIds());
        // A Refused result stops the adoption. The directory created above is left where it is.
        if (preparation == FolderServiceBindingResult.Refused)
        {
            DiagLog.Fail(
                "DISCOVER",
                "service-binding",
                $"could not prepare retained path '{conflictFreePath}' for folder {folderId}",
                null);
            Telemetry.CaptureNotice(
                "Auto-discovered folder was not started because its retained internal sync state could not be safely rebound.",
                "folder-discovery",
                ["folder-discovery-service-binding-refused"]);
            return false;
        }

        // Reset still counts as success; it is only logged before the folder is added.
        if (preparation == FolderServiceBindingResult.Reset)
        {
            DiagLog.Ok(
                "DISCOVER",
                $"reset stale internal sync state before binding retained path to folder {folderId}");
        }

        // Only this last step adds a newly materialized folder. All earlier exits leave _folders
        // unchanged.
        _folders.Add(LauncherHelpers.CreateMaterializedAutoDiscoveredFolderEntry(
            conflictFreePath,
            folderId,
            displayName));
        return true;
    }

    /// <summary>
    /// Records an opt-out when the device has no server identity or the subscription call did not
    /// return Ok. Example: identity present and outcome Ok gives false; identity present and any
    /// other outcome gives true.
    /// </summary>
    internal static bool ShouldRecordDeviceFolderOptOut(
        bool hasServerIdentity,
        SubscriptionOutcome outcome) =>
        !hasServerIdentity || outcome != SubscriptionOutcome.Ok;

    private bool IsFolderRemovalPending(string folderId)
    {
        // Folder ids are compared ordinally and without trimming.
        return PendingFolderRemovalIds().Contains(folderId, StringComparer.Ordinal);
    }

    /// <summary>
    /// Trims both lists, drops blank ids, removes pending ids and de-duplicates ordinally in
    /// first-seen order. Example: ids [" a", "a", "b", ""] with pending ["b "] give ["a"].
    /// </summary>
    internal static List<string> ExcludePendingFolderRemovalIds(
        IEnumerable<string> folderIds,
        IReadOnlyCollection<string> pendingFolderIds)
    {
        var pending = pendingFolderIds
            .Select(folderId => (folderId ?? string.Empty).Trim())
            .Where(folderId => folderId.Length > 0)
            .ToHashSet(StringComparer.Ordinal);

        return folderIds
            .Select(folderId => (folderId ?? string.Empty).Trim())
            .Where(folderId => folderId.Length > 0 && !pending.Contains(folderId))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Picks a folder for an account-link invite from the live ids that are not pending removal,
    /// and keeps the current selection only when it is not pending.
    /// </summary>
    internal static string? SelectNonPendingFolderForAccountLinkInvite(
        string? currentFolderId,
        IEnumerable<string> liveFolderIds,
        IReadOnlyCollection<string> pendingFolderIds)
    {
        // Do not reuse a folder whose removal is pending, even when it is the
        // current selection.
        var pending = pendingFolderIds
            .Select(folderId => (folderId ?? string.Empty).Trim())
            .ToHashSet(StringComparer.Ordinal);
        // A null current id becomes an empty string here. If the pending set also contains an
        // empty entry, the empty current id is replaced by null.
        var identityScopedCurrent = (currentFolderId ?? string.Empty).Trim();
        // The final choice between the kept current id and the filtered live list is made by
        // DeviceListHomePresenter.
        return Controls.DeviceListHomePresenter.SelectFolderForAccountLinkInvite(
            pending.Contains(identityScopedCurrent) ? null : identityScopedCurrent,
            ExcludePendingFolderRemovalIds(liveFolderIds, pendingFolderIds));
    }

    /// <summary>
    /// Builds the default local path for an auto-discovered folder from a sanitized display name.
    /// </summary>
    private static string GetAutoDiscoveredFolderPath(string displayName, string folderId)
    {
        var safeName = LauncherHelpers.GetSafeIncomingFolderName(displayName);
        if (string.IsNullOrWhiteSpace(safeName))
        {
            // Uses at most the first 8 characters of the id. Example: id "abc" gives "Folder-abc",
            // and a 32-character id gives "Folder-" plus its first 8 characters.
            safeName = "Folder-" + folderId[..Math.Min(folderId.Length, 8)];
        }

        return LauncherHelpers.GetDefaultIncomingFolder(safeName);
    }

    /// <summary>
    /// True when a folder's name is a placeholder rather than a human label —
    /// the "default-folder" token, the folder id itself, or a bare hex run.
    /// </summary>
    private static bool IsLegacyPlaceholderFolderName(string displayName, string folderId)
    {
        var trimmed = displayName.Trim();
        if (string.Equals(trimmed, "default-folder", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(trimmed, folderId.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A run of 16 or more hex digits, in either case, counts as a placeholder. Example: a
        // 15-digit hex name gives false unless it equals the folder id.
        return trimmed.Length >= 16 && trimmed.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// True for an auto-discovered folder that still carries a placeholder name.
    /// </summary>
    private static bool IsLegacyAutoDiscoveredPlaceholder(FolderEntry folder)
    {
        // Folders the user added by hand are never treated as placeholders, whatever their name.
        return folder.AutoDiscovered &&
               IsLegacyPlaceholderFolderName(folder.DisplayName, folder.FolderId);
    }

    /// <summary>
    /// Lists the root paths claimed by configured folders, optionally without one folder id, so
    /// that folder's own path does not count as a conflict.
    /// </summary>
    private IReadOnlyList<string> ActiveRootPaths(
        string? excludeFolderId = null) =>
        FolderRunnerService.ClaimedRootPaths(_folders, excludeFolderId);

    /// <summary>
    /// A join destination needs a collision check unless it is an account-link
    /// attempt, is empty, or is already the configured path of the same folder id.
    /// </summary>
    internal static bool JoinDestinationNeedsCollisionCheck(
        bool isAccountLinkAttempt,
        string? destination,
        string? folderId,
        IEnumerable<FolderEntry>? configuredFolders)
    {
        // Account-link attempts and blank destinations skip the check entirely.
        if (isAccountLinkAttempt || string.IsNullOrWhiteSpace(destination))
        {
            return false;
        }

        var path = destination.Trim();
        var id = (folderId ?? string.Empty).Trim();
        // Ids are compared ordinally and paths case-insensitively, both after trimming. Example:
        // destination "C:\Sync" for id "x" needs no check when folder "x" is configured at
        // "c:\sync ", but does need one when no folder id was given.
        return id.Length == 0
            || configuredFolders is null
            || !configuredFolders.Any(folder =>
                string.Equals((folder.FolderId ?? string.Empty).Trim(), id, StringComparison.Ordinal)
                && string.Equals(folder.LocalPath?.Trim(), path, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Resolve a known join destination; preserve proposals otherwise.</summary>
    internal static string ResolveJoinDestination(
        string? proposedPath,
        string? resolvedFolderId,
        IEnumerable<FolderEntry>? configuredFolders)
    {
        // Uses the path of the first configured folder with the same id and a non-blank path.
        // Otherwise it returns the trimmed proposal, which may be empty.
        var destination = (proposedPath ?? string.Empty).Trim();
        var folderId = (resolvedFolderId ?? string.Empty).Trim();
        if (folderId.Length == 0 || configuredFolders is null)
        {
            return destination;
        }

        // Folder ids are trimmed on both sides and compared ordinally.
        var existing = configuredFolders.FirstOrDefault(folder =>
            string.Equals((folder.FolderId ?? string.Empty).Trim(), folderId, StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(folder.LocalPath));
        return existing?.LocalPath.Trim() ?? destination;
    }

    /// <summary>
    /// Resolves an account-link join destination in one background task from
    /// snapshots of the folder list, signed-out bindings and parked folder ids,
    /// then logs how the destination was chosen on the calling thread.
    /// </summary>
    private async Task<string> ResolveAccountLinkJoinDestinationOffUiAsync(
        string? proposedPath,
        string? folderId,
        string? approvedUserId)
    {
        // The snapshots are taken before Task.Run, so the background work reads stable copies and
        // never the live collections.
        var foldersSnapshot = _folders.ToArray();
        var bindingsSnapshot = _signedOutFolderBindings.ToArray();
        var parkedIdsSnapshot = ParkedFolderIds();
        // The work returns a tuple of the chosen path plus optional log facts: the resumed
        // signed-out path, the held-folder move source and target, and the original path of a
        // conflicting folder. These are logged after the await.
        var before = await Task.Run(() =>
        {
            // The live loaded entry this user already has: same folder id.
            var loaded = foldersSnapshot.FirstOrDefault(folder =>
                string.Equals(folder.FolderId, folderId?.Trim(), StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(folder.LocalPath));
            if (loaded is not null)
            {
                return (Path: loaded.LocalPath.Trim(), ResumedSignedOut: (string?)null,
                    HoldingMoveFrom: (string?)null, HoldingMoveTo: (string?)null,
                    CoexistingOriginal: (string?)null);
            }

            // If this account's own signed-out binding is found below, currentPath switches to
            // that binding's path before the collision checks.
            var currentPath = proposedPath;
            string? resumedPath = null;
            // This account's own signed-out folder, still bound to its id on disk:
            // reopen it at its original path. Only the last matching binding is used.
            var signedOutSameFolder = AccountFolderBindingStore
                .Normalize(bindingsSnapshot)
                .LastOrDefault(binding =>
                    string.Equals(binding.UserId, approvedUserId?.Trim(), StringComparison.Ordinal)
                    && string.Equals(binding.Folder.FolderId, folderId?.Trim(), StringComparison.Ordinal)
                    && string.Equals(
                        StarterFolderPlacement.ReadBinding(binding.Folder.LocalPath),
                        binding.Folder.FolderId,
                        StringComparison.Ordinal));
            if (signedOutSameFolder is not null)
            {
                resumedPath = signedOutSameFolder.Folder.LocalPath;
                currentPath = resumedPath;
            }

            // Finds the folder already at the target path. The held-folder case applies only when
            // no configured folder sits at that path.
            var conflicting = foldersSnapshot.FirstOrDefault(folder =>
                StarterFolderPlacement.SamePath(folder.LocalPath, currentPath));
            // A previous account's folder held at this path: join at a fresh path beside it.
            if (conflicting is null
                && StarterFolderPlacement.HoldsPreviousAccountsFolder(
                    currentPath,
                    parkedIdsSnapshot,
                    out var retained,
                    folderId))
            {
                // A candidate is rejected when a directory or file exists there or any snapshot
                // folder uses that path, compared case-insensitively.
                var moved = LauncherHelpers.GetUniqueFolderPath(currentPath, path =>
                    Directory.Exists(path)
                    || File.Exists(path)
                    || foldersSnapshot.Any(f => string.Equals(f.LocalPath, path, StringComparison.OrdinalIgnoreCase)));
                return (moved, resumedPath, retained, moved, null);
            }

            // No occupant, or an occupant with the same folder id, means the target path can be
            // used as it is.
            if (conflicting is null
                || string.Equals(conflicting.FolderId, folderId, StringComparison.Ordinal))
            {
                return (currentPath, resumedPath, null, null, null);
            }

            // A different folder already sits at the proposed path: create this
            // one separately at a unique path.
            return (LauncherHelpers.GetUniqueFolderPath(currentPath, candidate =>
                    Directory.Exists(candidate)
                    || File.Exists(candidate)
                    || foldersSnapshot.Any(f =>
                        !string.Equals(f.FolderId, folderId, StringComparison.Ordinal)
                        && string.Equals(f.LocalPath, candidate, StringComparison.OrdinalIgnoreCase))),
                resumedPath, null, null, currentPath);
        });

        // The logging runs after the await, back on the caller's context, from the facts the
        // background task returned.
        if (before.ResumedSignedOut is not null)
        {
            DiagLog.Step("JOIN", $"resuming this account's parked folder {folderId} at its original path {before.ResumedSignedOut}");
        }

        if (before.HoldingMoveFrom is not null && before.HoldingMoveTo is not null)
        {
            ReportPreviousAccountFolderLeftUnsynced("JOIN", proposedPath, before.HoldingMoveFrom, before.HoldingMoveTo);
        }

        if (before.CoexistingOriginal is not null)
        {
            DiagLog.Step("JOIN",
                "duplicate join: this profile already has a different folder at " +
                $"'{before.CoexistingOriginal}', so folder {folderId} is being created separately at " +
                $"'{before.Path}'. The two do not share content; if this was meant to be the same " +
                "folder, remove the duplicate and re-join.");
        }

        // The log lines do not change the result; only the Path element is returned.
        return before.Path;
    }

    /// <summary>
    /// Resolves an account-link join destination: the loaded folder's path, else
    /// this account's signed-out copy, with path collisions resolved.
    /// </summary>
    internal string ResolveAccountLinkJoinDestination(
        string? proposedPath,
        string? folderId,
        string? approvedUserId)
    {
        // Synchronous variant reading the live collections: a loaded folder with the same id and a
        // non-blank path wins, returned trimmed without a collision check.
        var local = _folders.FirstOrDefault(f =>
            string.Equals(f.FolderId, folderId?.Trim(), StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(f.LocalPath));
        if (local is not null)
        {
            return local.LocalPath.Trim();
        }

        // Otherwise it uses the last signed-out binding that belongs to this user and folder id
        // and whose on-disk binding still reads that folder id.
        var signedOutSameFolder = AccountFolderBindingStore
            .Normalize(_signedOutFolderBindings)
            .LastOrDefault(binding =>
                string.Equals(binding.UserId, approvedUserId?.Trim(), StringComparison.Ordinal)
                && string.Equals(binding.Folder.FolderId, folderId?.Trim(), StringComparison.Ordinal)
                && string.Equals(
                    StarterFolderPlacement.ReadBinding(binding.Folder.LocalPath),
                    binding.Folder.FolderId,
                    StringComparison.Ordinal));
        if (signedOutSameFolder is not null)
        {
            DiagLog.Step("JOIN",
                $"resuming this account's parked folder {folderId} at its original path {signedOutSameFolder.Folder.LocalPath}");
            proposedPath = signedOutSameFolder.Folder.LocalPath;
        }

        // Both the resumed path and the original proposal go through the collision resolution
        // before being returned.
        return ResolveIncomingFolderPathCollision(proposedPath, folderId);
    }
}
