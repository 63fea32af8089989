using System.Net.Http;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using Avalonia.Threading;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// Both people views sit in one panel. ShowAccountWideContacts decides which one is visible.
    /// </summary>
    private Control BuildContactSurfaces()
    {
        _contactBookView = new ContactBookView();
        _contactBookView.ShareWithContactRequested += ContactBookShareWithContactRequested;
        _contactBookView.SendFileToContactRequested += (_, contactUserId) =>
        {
            _manualSendView?.PrepareContactNavigation(contactUserId);
            Shell.NavigateTo(SendRoute);
        };
        _contactBookView.SecurityReviewRequested += async (_, contactUserId) =>
            await RefreshContactClipboardSecurityAsync(
                contactUserId,
                true,
                ContactSecurityReviewOrigin.Clipboard,
                fromPeople: true);
        _contactBookView.RemoveContactRequested += ContactBookRemoveContactRequested;
        _contactBookView.BlockContactRequested += async (_, card) =>
            await SetContactBlockedAsync(card, blocked: true);
        _contactBookView.UnblockContactRequested += async (_, card) =>
            await SetContactBlockedAsync(card, blocked: false);
        _contactBookView.FolderAccessRequested += ContactBookFolderAccessRequested;
        _contactBookView.SentInvitationAccessRequested += async (_, folderId) =>
        {
            Shell.NavigateTo(FolderUpdatesRoute);
            await OpenFolderAccessDrawerAsync(folderId, null, null, true);
        };
        _contactBookView.ParticipantHolderAccessRequested += ContactBookParticipantHolderAccessRequested;
        _contactBookView.AcceptFolderInvitationRequested += ContactBookAcceptInvitationRequested;
        _contactBookView.DeclineFolderInvitationRequested += ContactBookDeclineInvitationRequested;
        _contactBookView.AddContactRequested += (_, _) => OpenInviteOverlayForFolder(null, addContactFraming: true);
        _contactBookView.RetryLoadRequested += async (_, _) => await PollContactProjectionAsync();
        _contactBookView.SeePlansAvailable = FeatureFlags.Monetization;
        _contactBookView.SeePlansRequested += (_, _) => OpenPlansScreen("contacts_meter");
        // The contact book meter shows plan usage and limits, so it re-renders when the plan
        // changes.
        PlanStateChanged += _ => RenderContactBook();

        _peopleRouteHost = new Panel();
        _peopleRouteHost.Children.Add(_contactBookView);
        _peopleRouteHost.Children.Add(_contactsView);
        ShowAccountWideContacts();
        return _peopleRouteHost;
    }

    private void InitializeContactClients()
    {
        // Runs at most once, so the store's Changed handler is never subscribed twice.
        if (!FeatureFlags.Contacts || _contactSurfacesReady)
            return;

        _contactProjection = new ContactFolderProjectionClient(
            _contactStore,
            ResolveContactAccountTokenForRelayAsync,
            BuildAccountBearerClient,
            ResolveLocalPathForFolder,
            AppendLog);
        _membershipMutations = new MembershipMutationClient(
            ResolveContactAccountTokenForRelayAsync,
            BuildAccountBearerClient,
            AppendLog);
        // Everything in the handler touches controls or UI-owned state, so it is posted to the UI
        // thread.
        _contactStore.Changed += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            var grantSignature = ParticipantGrantSignature(_contactStore.Current.Folders);
            // The first snapshot only records a baseline, because the stored signature starts
            // null. A capacity refresh starts only when granted participants actually change.
            var participantGrantChanged =
                _lastParticipantGrantSignature is not null &&
                !string.Equals(
                    grantSignature,
                    _lastParticipantGrantSignature,
                    StringComparison.Ordinal);
            _lastParticipantGrantSignature = grantSignature;
            if (participantGrantChanged)
                _ = RefreshParticipantCapacityAsync();
            RenderPendingInvitationSurfaces();
            AnnounceNewFolderInvitations();
            AnnounceNewRoleUpgradeRequests();
            AnnounceNewSeatRefusals();
            if (_contactBookView is null)
                RefreshContactSendTargets(_contactStore.Current.Contacts);
            // The remove-folder ownership block derives its "your contacts"
            // wording and button enabled state from contact data; refresh it
            // live if the snapshot lands or changes while a confirm is open.
            if (RemoveFolderOverlay.IsVisible && !string.IsNullOrWhiteSpace(_pendingRemoveFolderId))
                UpdateRemoveFolderOwnershipControls(_pendingRemoveFolderId);

            // A change while the second confirmation is open would carry its
            // now-unverified impact into a delete. Close it and force a fresh
            // preflight.
            if (RemoveFolderConfirmDeleteOverlay.IsVisible)
            {
                RemoveFolderConfirmDeleteOverlay.IsVisible = false;
                _pendingRemoveFolderId = null;
                _pendingFolderWideConfirmation = null;
                RemoveFolderDeleteNameTextBox.Text = string.Empty;
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_RemoveFolder_ImpactChanged"));
            }
        });
        _contactSurfacesReady = true;
    }

    private Task<string> ResolveContactAccountTokenForRelayAsync(string serverUrl)
    {
        return _auth!.ResolveFreshAccountAccessTokenAsync(
            serverUrl,
            BuildSessionCandidateFolders());
    }

    private Task<string> ResolveFolderAccessTokenAsync(string folderId, string serverUrl)
    {
        return FolderAccessCredentialResolver.ResolveAsync(
            folderId,
            () => ResolveContactAccountTokenForRelayAsync(serverUrl),
            id => GetAccessTokenForFolder(id, serverUrl));
    }

    private string ResolveLocalPathForFolder(string folderId)
    {
        // Folder ids are matched case-insensitively. An unknown folder yields an empty path rather
        // than null.
        var folder = _folders.FirstOrDefault(f =>
            string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        return folder?.LocalPath ?? string.Empty;
    }

    private string ResolveContactApiServerUrl()
    {
        // Contacts/folders live on the active relay's API, taken from the
        // server field; when it's blank nothing is reachable and callers fall
        // back to the local index/cache.
        var raw = (ServerUrlTextBox?.Text ?? string.Empty).Trim().TrimEnd('/');
        // An empty result means no relay is configured. Callers treat that as nothing to fetch.
        return string.IsNullOrWhiteSpace(raw)
            ? string.Empty
            : RelayEndpointResolver.ResolveApiBaseUrl(raw);
    }

    /// <summary>
    /// Showing Contacts shows every collaborator the account has ever connected to,
    /// across all folders.
    /// </summary>
    private void ShowAccountWideContacts()
    {
        _contactsFolderId = null;
        if (_contactBookView is not null)
        {
            _contactBookView.IsVisible = true;
            RenderContactBook();
        }
        if (_contactsView is not null)
            _contactsView.IsVisible = false;
    }

    /// <summary>
    /// Fetch the account-wide contact/folder projection, then optionally refresh
    /// the outgoing invitations.
    /// </summary>
    private async Task<bool> RefreshContactProjectionAsync(
        bool refreshOutgoingInvitations = true, bool ignoreCooldown = false, bool forceFresh = false,
        bool forceRosterRefresh = false, bool renderWhenStale = false, bool updateMissingFolders = false,
        bool logFailures = false, bool showFailureToast = false)
    {
        if (_qaVisualFixtureActive)
            return false;
        // A refresh soon after a good one is skipped unless forced, or unless a local folder is
        // missing from the projection and the caller asked for those.
        var forced = ignoreCooldown || forceFresh || forceRosterRefresh
            || (updateMissingFolders && _folders.Any(folder => !_contactStore.Current.Folders.Any(
                item => string.Equals(item.FolderId, folder.FolderId, StringComparison.Ordinal))));
        if (!forced && IsContactProjectionRefreshCoolingDown())
            return true;

        if (_contactProjection is null)
            return false;
        var server = ResolveContactApiServerUrl();
        if (string.IsNullOrWhiteSpace(server))
            return false;

        // The account may switch during the fetch. A result that lands for an older generation is
        // dropped and reported as false.
        var accountGeneration = _accountGeneration.Capture();
        var refreshed = await _contactProjection.RefreshAsync(server).ConfigureAwait(true);
        if (_isClosing || !_accountGeneration.IsCurrent(accountGeneration))
            return false;
        NoteContactProjectionRefreshed(refreshed, renderWhenStale, logFailures, showFailureToast);
        if (refreshOutgoingInvitations)
            await RefreshOutgoingInvitationsAsync(accountGeneration).ConfigureAwait(true);
        // Checked again because the invitation refresh awaits as well.
        return refreshed && !_isClosing && _accountGeneration.IsCurrent(accountGeneration);
    }

    private Task RefreshParticipantCapacityAsync()
    {
        return RefreshRelayUsageAsync();
    }

    /// <summary>
    /// Lists granted non-owner people on owned folders as "folderId|userId|state", sorted ordinally
    /// and joined by newlines. Input order therefore never changes the result. For example, two
    /// grants give "f1|u1|Active\nf2|u3|Active". With no grants the result is an empty string, not
    /// null, so that call still sets the baseline.
    /// </summary>
    internal static string ParticipantGrantSignature(
        IReadOnlyList<FolderAccessItem> folders)
    {
        return string.Join('\n', folders
            .Where(folder => folder.IsOwner)
            .SelectMany(folder => folder.People
                .Where(person => !person.IsFolderOwner && person.IsGranted)
                .Select(person =>
                    folder.FolderId + "|" + person.ContactUserId + "|" +
                    person.State.ToString()))
            .Order(StringComparer.Ordinal));
    }

    /// <summary>
    /// Used by the retry button. An exception is reported by type name only and is not rethrown.
    /// </summary>
    private async Task PollContactProjectionAsync()
    {
        try
        {
            await RefreshContactProjectionAsync();
        }
        catch (Exception ex)
        {
            Telemetry.CaptureNotice(
                "[contacts] account projection poll threw: " + ex.GetType().Name,
                "contacts",
                "projection-poll-" + ex.GetType().Name);
        }
    }

    // ------------------------------------------------------------------
    // Readable contact names on transfer screens
    // ------------------------------------------------------------------

    /// <summary>
    /// Keep transfer screens readable after account changes or app restarts.
    /// </summary>
    internal void EnsureContactDirectoryHydratedForTransfers(
        IEnumerable<string>? unknownUserIds = null)
    {
        _ = EnsureContactDirectoryHydratedForTransfersAsync(unknownUserIds);
    }

    internal Task<bool> EnsureContactDirectoryHydratedForTransfersAsync(
        IEnumerable<string>? unknownUserIds = null)
    {
        // Blank ids are dropped, the rest are trimmed, and duplicates are removed ordinally. For
        // example, [" a ", "a", ""] becomes ["a"].
        var candidates = unknownUserIds is null
            ? Array.Empty<string>()
            : unknownUserIds
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id.Trim())
                .Distinct(StringComparer.Ordinal)
                .ToArray();

        // The hydration state fields are only touched on the UI thread, so calls from elsewhere
        // are re-dispatched there with the already-normalized ids.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            return Dispatcher.UIThread.InvokeAsync(
                () => EnsureContactDirectoryHydratedForTransfersAsync(candidates));
        }

        return EnsureContactDirectoryHydratedForTransfersUiAsync(candidates);
    }

    private bool IsKnownTransferContactIdentity(string id)
    {
        if (_contactUserIds.Contains(id) || _contactDisplayNames.ContainsKey(id))
            return true;
        // An id can be known under its canonical form even when the raw id is not recorded.
        var canonicalId = ResolveContactBatchUserId(id, _contactStore.Current.Contacts);
        return !string.IsNullOrWhiteSpace(canonicalId) &&
            _contactUserIds.Contains(canonicalId);
    }

    private async Task<bool> EnsureContactDirectoryHydratedForTransfersUiAsync(
        string[] candidates)
    {
        // Never repopulate an authenticated roster after sign-out has been
        // confirmed.
        if (_isClosing ||
            _signOutInProgress ||
            Volatile.Read(ref _accountTeardownInProgress) ||
            !FeatureFlags.Contacts)
        {
            return false;
        }
        // Hydration may run while the sign-in handshake is still before the
        // final IsSignedIn assignment; a live account session is enough then.
        if (!IsSignedIn &&
            (_auth is null || !_auth.HasLiveAccountSession()))
        {
            return false;
        }

        // A new account generation resets the cooldown, the tried-id set and the in-flight task.
        // This keeps one account's attempts from throttling the next.
        var accountGeneration = _accountGeneration.Capture();
        if (_transfersContactHydrationGeneration != accountGeneration)
        {
            _transfersContactHydrationGeneration = accountGeneration;
            _lastTransfersContactHydrationUtc = DateTimeOffset.MinValue;
            _hydratedUnknownContactIds.Clear();
            _transfersContactHydrationTask = null;
        }

        // Callers join a running refresh instead of starting a parallel one.
        var inFlight = _transfersContactHydrationTask;
        if (inFlight is not null && !inFlight.IsCompleted)
            return await inFlight.ConfigureAwait(true);

        var missing = candidates
            .Where(id => !IsKnownTransferContactIdentity(id))
            .ToArray();
        var now = DateTimeOffset.UtcNow;
        // MinValue means no attempt yet in this generation.
        var recentAttempt =
            _lastTransfersContactHydrationUtc != DateTimeOffset.MinValue &&
            now - _lastTransfersContactHydrationUtc < TransfersContactHydrationCooldown;
        // Before the first load, a call with no unknown ids still triggers a cold load, held back
        // only by the cooldown.
        if (_contactStore.HasEverLoaded)
        {
            // A loaded snapshot plus no unknown-ID miss (or a recent attempt
            // still in cooldown) makes this a local no-op.
            if (missing.Length == 0 ||
                recentAttempt ||
                _hydratedUnknownContactIds.IsSupersetOf(missing))
            {
                return false;
            }
        }
        else if (recentAttempt)
        {
            return false;
        }
        // Stamped before the refresh starts, so calls that arrive during it fall into the
        // cooldown.
        _lastTransfersContactHydrationUtc = now;

        var refreshTask = RefreshContactDirectoryForTransfersCoreAsync(
            accountGeneration,
            missing);
        _transfersContactHydrationTask = refreshTask;
        try
        {
            return await refreshTask.ConfigureAwait(true);
        }
        finally
        {
            // Cleared only if it is still this task. A generation change may already have replaced
            // or dropped it.
            if (ReferenceEquals(_transfersContactHydrationTask, refreshTask))
                _transfersContactHydrationTask = null;
        }
    }

    private async Task<bool> RefreshContactDirectoryForTransfersCoreAsync(
        long generation,
        string[] missing)
    {
        try
        {
            var ownContactsReady =
                await RefreshContactProjectionAsync().ConfigureAwait(true);
            // The refresh awaited, so sign-out, teardown or an account switch may have happened
            // meanwhile.
            if (_isClosing ||
                _signOutInProgress ||
                Volatile.Read(ref _accountTeardownInProgress) ||
                !_accountGeneration.IsCurrent(generation))
            {
                return false;
            }
            if (ownContactsReady)
            {
                // Ids are recorded even if the projection did not contain them. The superset check
                // then stops repeated lookups for the same unknown ids.
                foreach (var id in missing)
                    _hydratedUnknownContactIds.Add(id);
                RefreshContactSendTargets(_contactStore.Current.Contacts);
                return true;
            }
            // A failure while the session is still live keeps the cooldown.
            if (_auth is null || !_auth.HasLiveAccountSession())
            {
                // The session ended while the read was in flight; clear the
                // cooldown so the next attempt is not held back.
                _lastTransfersContactHydrationUtc = DateTimeOffset.MinValue;
            }
            return false;
        }
        catch (Exception ex)
        {
            // The exception is swallowed and the cooldown stamp stays set.
            Diagnostics.DiagLog.Warn(
                "CONTACTS",
                "transfers cold contact hydration failed type=" + ex.GetType().Name);
            return false;
        }
    }

    private void AnnounceNewRoleUpgradeRequests()
    {
        // Only announce from a settled snapshot — a deferrable refresh failure
        // keeps the previous contents, which could otherwise flag an outage as
        // a batch of new requests.
        if (_contactStore.Health != ContactSnapshotHealth.Fresh) return;

        // Cleared/withdrawn requests leave the seen set so a later re-request
        // is announced again instead of staying muted.
        var pending = new HashSet<string>(StringComparer.Ordinal);
        var newOnes = new List<(string Author, string Folder)>();

        // The request rides the folder (its owner sees every reader request) —
        // announce from that, not the requester's own FolderAccessItem.
        foreach (var folder in _contactStore.Current.Folders.Where(f => f.IsOwner))
        {
            var labels = _contactStore.Current.Contacts
                .ToDictionary(c => c.ContactUserId, c => c.DisplayLabel, StringComparer.Ordinal);
            var folderLabel = ResolveFolderDisplayLabel(folder.FolderId, folder.DisplayName);
            foreach (var person in folder.People.Where(p =>
                p.State == MembershipState.Active &&
                p.Role == FolderRole.Reader &&
                p.RoleUpgradeRequested))
            {
                // One entry per folder and requester, for example "f1:u2".
                var key = folder.FolderId + ":" + person.ContactUserId;
                pending.Add(key);
                // The seeding pass records keys but queues nothing to announce.
                if (!_roleUpgradeAnnouncementSeeded || _seenRoleUpgradeRequests.Contains(key))
                    continue;
                // The author name falls back from the contact label, to the person's display name,
                // to the raw user id.
                var author = labels.TryGetValue(person.ContactUserId, out var label) && !string.IsNullOrWhiteSpace(label)
                    ? label
                    : (!string.IsNullOrWhiteSpace(person.DisplayName) ? person.DisplayName! : person.ContactUserId);
                newOnes.Add((author, folderLabel));
            }
        }

        // The seen set is replaced outright by the current pending keys, so withdrawn requests
        // drop out of it.
        _seenRoleUpgradeRequests.Clear();
        foreach (var key in pending)
            _seenRoleUpgradeRequests.Add(key);

        // The first load seeds the baseline silently: these are requests that
        // have been waiting, not a surprise.
        if (!_roleUpgradeAnnouncementSeeded)
        {
            _roleUpgradeAnnouncementSeeded = true;
            return;
        }
        foreach (var (author, folder) in newOnes)
            ShowToast(
                Loc.T("Access_Toast_Title"),
                Loc.TF("Access_UpgradeRequest_ToastFmt", author, folder));
    }

    private void AnnounceNewSeatRefusals()
    {
        if (_contactStore.Health != ContactSnapshotHealth.Fresh ||
            _qaVisualFixtureActive) return;

        var snapshot = _contactStore.Current;
        // Ledger entries for refusals that are no longer relevant are pruned before new refusals
        // are claimed.
        CurrentAttentionLedger()?.PruneAnnouncements(
            "seat-refused",
            key => SeatRefusalAnnouncements.IsStillRelevant(snapshot, key));

        foreach (var refusal in SeatRefusalAnnouncements.Collect(
                     snapshot,
                     ResolveFolderDisplayLabel))
        {
            // A refusal is toasted only when its claim succeeds.
            if (!ClaimAttentionAnnouncement("seat-refused", refusal.Key)) continue;
            ShowToast(
                Loc.T("Access_Toast_Title"),
                Loc.TF(
                    "Contacts_SeatRefused_ToastFmt",
                    refusal.PersonName,
                    refusal.FolderName));
        }
    }

    private void AnnounceNewFolderInvitations()
    {
        // Never announce off a stale or failed cache — a deferrable refresh
        // failure would otherwise flag an outage as a batch of new invitations.
        if (_contactStore.Health != ContactSnapshotHealth.Fresh) return;

        var invites = _contactStore.Current.IncomingFolderInvitations;
        // Attention markers are applied from every fresh snapshot, even in fixture mode. Only the
        // notification is skipped there.
        ApplyInvitationAttention(
            (invites ?? Array.Empty<FolderAccessItem>()).Select(f => f.FolderId));
        if (_qaVisualFixtureActive)
            return;

        // Only notify about invites we haven't announced yet. The card lists
        // every pending invite but toasts only for the new ones.
        var newInvites = (invites ?? Array.Empty<FolderAccessItem>())
            .Where(invite => ClaimAttentionAnnouncement(
                "invitation",
                invite.FolderId))
            .ToList();
        if (newInvites.Count == 0)
            return;
        // The body and badge count cover only the newly claimed invitations.
        var body = Services.FolderInvitationToast.Body(
            newInvites,
            _contactStore.Current.Contacts);
        ShowNotificationCard(
            NotificationCategory.FolderInvitation,
            Loc.T("Notify_FolderInvitation_Title"),
            body,
            eventCount: newInvites.Count);
    }

    // ------------------------------------------------------------------
    // Contact Book rendering
    // ------------------------------------------------------------------

    private void RenderContactBook()
    {
        if (_contactBookView is null)
            return;
        var snapshot = _contactStore.Current;
        // The local-only "Preparing" folder must stay visible here exactly as
        // it does on the Folders tab (OverlayPendingLocalActivations merges the same
        // pending-staging overlay the folder list uses) so the Contacts and
        // Folders tabs never disagree about it.
        var folders = OverlayPendingLocalActivations(
            snapshot.Folders,
            PendingFolderStagingStore.All());
        // Unknown plan state is passed as -1, and an unknown capability counts as disabled.
        _contactBookView.Load(
            snapshot.Contacts,
            _contactStore.Health,
            _contactStore.LastErrorCode,
            folders,
            participantUsage: _planState?.Usage.ActiveCollaborators ?? -1,
            participantLimit: _planState?.Limits.ActiveCollaborators ?? -1,
            contactSendAvailable: _contactSendCapability ?? false,
            contactClipboardAvailable: _contactClipboardCapability ?? false,
            hasEverLoaded: _contactStore.HasEverLoaded);
        RenderSentInvitations(snapshot);
        ApplyProjectionSnapshotToFolderRows(snapshot);
        ApplyFolderOperationStates();
        // Reveal the toolbar buttons now that the capability is known.
        RefreshContactSendTargets(snapshot.Contacts);
        // Push contact share presence onto the Settings pill row.
        _settingsView?.SetSharePresence(snapshot.SharePresence);
        RefreshOwnProfileName();
    }
}
