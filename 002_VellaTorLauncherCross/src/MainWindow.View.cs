/*
 * Handles contact-book invitation answers (accept and decline) and the per-folder Manage access
 * drawer. The drawer work covers opening it in a loading state, fetching the folder's device
 * roster from the relay, revoking invites, and routing save and role-upgrade requests. The async
 * paths capture a transfer context or account generation before their first await and check it
 * again afterwards, so a sign-out makes the continuation stop instead of touching the next
 * account's contacts or folders. Drawer opens also carry an open generation that every new open
 * and every close increments, so only the newest open may populate the drawer. Device loading
 * returns a null roster on any failure, and the opener then closes the drawer with a toast chosen
 * by FolderAccessLoadFailureResourceKey rather than showing an empty list.
 */
using System.ComponentModel;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Switches to the folder-updates route and opens the access drawer for the folder with the
    /// contact highlighted. When the sender is a ContactBookView, its share button becomes the
    /// control that gets focus back when the drawer closes.
    /// </summary>
    private void ContactBookFolderAccessRequested(object? sender, (string FolderId, string ContactUserId) request)
    {
        var shareButton = (sender as ContactBookView)?.FolderAccessFocusTarget;
        Shell.NavigateTo(FolderUpdatesRoute);
        // The task is discarded, so the handler returns at once; the drawer shows its own loading
        // state and handles failures by closing with a toast.
        _ = OpenFolderAccessDrawerAsync(request.FolderId, request.ContactUserId, shareButton);
    }

    /// <summary>
    /// Unlike the folder access request above, blank ids are rejected here and no focus restore
    /// target is passed, so closing the drawer leaves focus wherever it is.
    /// </summary>
    private void ContactBookParticipantHolderAccessRequested(
        object? sender,
        (string FolderId, string ContactUserId) request)
    {
        if (string.IsNullOrWhiteSpace(request.FolderId) ||
            string.IsNullOrWhiteSpace(request.ContactUserId))
            return;
        Shell.NavigateTo(FolderUpdatesRoute);
        _ = OpenFolderAccessDrawerAsync(
            request.FolderId,
            request.ContactUserId);
    }

    /// <summary>
    /// Async event handler that accepts a membership invitation through the single-flight accept
    /// path, collecting the failure reason through the onFailure callback instead of a return
    /// value.
    /// </summary>
    private async void ContactBookAcceptInvitationRequested(object? sender, string folderId)
    {
        var myUserId = _verifiedUserId;
        if (string.IsNullOrWhiteSpace(folderId) || string.IsNullOrWhiteSpace(myUserId))
            return;
        var context = CaptureTransferContext();

        _contactBookView?.ClearInvitationActionError();
        InviteFailureReason? failure = null;
        // Becomes true only if the accept path asked to show its failure inline while this context
        // was still current; if the context changes later, that inline message can no longer
        // appear.
        var inlinePromised = false;
        await AcceptMembershipWithSingleFlightAsync(
            folderId,
            myUserId,
            showSuccessFeedback: true,
            useDefaultDestination: false,
            onFailure: reason => failure = reason,
            onMembershipAccepted: null,
            failureShownInline: _ =>
            {
                inlinePromised = IsCurrentTransferContext(context);
                return inlinePromised;
            }).ConfigureAwait(true);
        // After a sign-out or other context switch, the contact book belongs to different state.
        // The policy then yields a resource key only when an inline failure was promised but is
        // now lost, and that key is shown as a toast unless the window is closing or signing out.
        if (!IsCurrentTransferContext(context))
        {
            if (!_isClosing && !_signOutInProgress &&
                PendingMembershipActivationPolicy.LostInlineAcceptFailureKey(inlinePromised, failure) is { } lostKey)
            {
                ShowToast(
                    Loc.T("Main_ToastTitle_Folders"),
                    Loc.TF("Main_AcceptMembershipFailed", Loc.T(lostKey)));
            }
            return;
        }
        // Only expired invites and owners with no free seats get an inline message here; any other
        // non-null reason adds nothing in this method, and a null reason counts as success and
        // records analytics.
        if (failure == InviteFailureReason.InviteExpired)
            _contactBookView?.ShowInvitationActionError(Loc.T("Main_MembershipInvitationExpired"));
        else if (failure == InviteFailureReason.OwnerOutOfSeats)
            _contactBookView?.ShowInvitationActionError(Loc.T("Main_MembershipOwnerSeatsFull"));
        else if (failure is null)
        {
            // Funnel boundary event only — never the folder/contact/device identifiers.
            Funnel.Event("invite_joined");
            ProductAnalytics.Capture("feature_used", new Dictionary<string, object?>
            {
                ["feature"] = "contacts",
                ["action"] = "invitation_accepted"
            });
        }

        // Refreshes whatever the outcome so the invitation row reflects the server, then renders
        // only if the context survived that await as well.
        await RefreshContactProjectionAsync(renderWhenStale: true).ConfigureAwait(true);
        if (IsCurrentTransferContext(context)) RenderContactBook();
    }

    /// <summary>
    /// Async event handler for declining an invitation; it registers a per-folder operation so the
    /// folder shows as busy while the decline runs.
    /// </summary>
    private async void ContactBookDeclineInvitationRequested(object? sender, string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId))
            return;

        // Use the transfer context (like the accept path) so a sign-out is a
        // proper cancellation: the cancelled request no-ops.
        var context = CaptureTransferContext();
        // A null lease means the operation could not be started for this folder, and the decline
        // is skipped.
        using var lease = BeginFolderOperation(context, folderId, "FolderOperation_Declining");
        if (lease is null)
            return;

        try
        {
            await DeclineFolderInvitationCoreAsync(folderId, context);
        }
        catch (OperationCanceledException) when (!IsCurrentTransferContext(context))
        {
        }
        catch (Exception ex)
        {
            Telemetry.CaptureError("[contacts] invitation decline did not complete", ex);
            if (IsCurrentTransferContext(context))
                ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Main_UnexpectedError"));
        }
        finally
        {
            lease.Dispose();
            // Re-applies busy states after the lease is released, but only for the same context,
            // so another account's view is not repainted.
            if (IsCurrentTransferContext(context))
                ApplyFolderOperationStates();
        }
    }

    /// <summary>
    /// Resolves the folder's display name, checks the relay URL and gets an access token, then asks
    /// the server to remove this user from the folder and refreshes the contact projection.
    /// </summary>
    private async Task DeclineFolderInvitationCoreAsync(string folderId, TransferOperationContext context)
    {
        var myUserId = _verifiedUserId;
        if (string.IsNullOrWhiteSpace(folderId) || string.IsNullOrWhiteSpace(myUserId))
            return;

        // Falls back to the raw folder id when the snapshot does not list the folder, so the
        // success toast always has a name to show.
        var folderName = _contactStore.Current.Folders
            .FirstOrDefault(f => string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase))
            ?.DisplayName ?? folderId;

        // Whitespace and trailing slashes are stripped before validation, so a typed base URL
        // ending in one or more slashes resolves to the same API base.
        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_ServerUrlInvalid"));
            return;
        }

        var apiServerUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
        // The account token is tried first and the relay folder token only as a fallback; both
        // empty ends with a session-not-found toast.
        var accessToken = await _auth.ResolveFreshAccountAccessTokenAsync(
            apiServerUrl,
            BuildSessionCandidateFolders()).ConfigureAwait(true);
        // Checked before the fallback lookup so a sign-out during the first token request stops
        // before a second one is made.
        EnsureFolderOperationContext(context);
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            accessToken = await _auth.GetCurrentFolderAccessTokenForRelayAsync(apiServerUrl).ConfigureAwait(true);
        }
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_SessionNotFound"));
            return;
        }

        var invites = new InviteService(apiServerUrl, string.Empty, AppendLog);
        var result = await invites.LeaveFolderAsync(folderId, myUserId, accessToken).ConfigureAwait(true);
        // LeaveFolderAsync awaits a user-paced network round trip. A sign-out in
        // the meantime must not let this continuation touch the next account's
        // contact/folder state.
        EnsureFolderOperationContext(context);
        if (result.IsSuccess)
        {
            // On success the folder's staged pending entry is dropped, and the toast names the
            // folder by its display label.
            PendingFolderStagingStore.Remove(folderId);
            AppendUserLog("Declined the folder invitation to '" + folderId + "'.");
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.TF("Contacts_Invitations_Declined", folderName));
        }
        else
        {
            // Uses the enum name of the failure reason when the server gave no message, so the log
            // and toast always carry some text.
            var raw = result.ErrorMessage ?? result.FailureReason.ToString();
            AppendUserLog("Could not decline the folder invitation to '" + folderId + "': " + raw);
            Telemetry.CaptureNotice(
                $"[contacts] folder invitation decline failed: {result.FailureReason}",
                "contacts",
                $"invitation-decline-{result.FailureReason}");
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.TF("Contacts_Invitations_DeclineFailed", raw));
        }

        // The context is checked between the refresh and the render, because the refresh is
        // another await a sign-out can interleave with.
        await RefreshContactProjectionAsync(renderWhenStale: true).ConfigureAwait(true);
        EnsureFolderOperationContext(context);
        RenderContactBook();
    }

    // ── Per-folder access drawer ────────────────────────────────────────────

    private async Task OpenFolderAccessDrawerAsync(
        string folderId,
        string? highlightContactUserId,
        IInputElement? focusRestoreTarget = null,
        bool takeFocus = true)
    {
        if (string.IsNullOrWhiteSpace(folderId))
            return;

        // When the policy judges this a repeat of an open already under way for the same folder,
        // the existing drawer only takes focus and no second load starts.
        if (FolderAccessOpenPolicy.ShouldCoalesce(
                FolderAccessDrawerHost.IsVisible,
                FolderAccessDrawerHost.IsLoading,
                _folderAccessOpeningFolderId,
                folderId))
        {
            FolderAccessDrawerHost.FocusInitialControl();
            return;
        }

        // Each open takes a new generation, and close bumps it too. For example, open A gets 5 and
        // open B gets 6; when A resumes, 5 no longer matches 6, so A returns without populating.
        var openGeneration = ++_folderAccessOpenGeneration;
        _folderAccessOpeningFolderId = folderId;

        // Open immediately in a recognizable loading state. Some paths can wait
        // on network presence before the folder rows resolve, and a blank
        // drawer would read as a stuck UI.
        _folderAccessFocusRestoreTarget = focusRestoreTarget;
        // This pre-refresh snapshot only feeds the loading label; the rows use the snapshot read
        // after the refresh.
        var currentFolder = _contactStore.Current.Folders.FirstOrDefault(f =>
            string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        FolderAccessDrawerHost.ShowLoading(
            folderId,
            ResolveFolderDisplayLabel(folderId, currentFolder?.DisplayName));
        // Compact layout applies at a window width of 620 or less, and it is re-applied after
        // loading because the window may have been resized during the awaits.
        FolderAccessDrawerHost.SetCompact(Bounds.Width <= 620);
        FolderAccessDrawerHost.IsVisible = true;
        if (takeFocus)
            FolderAccessDrawerHost.FocusInitialControl();

        // Account generation is captured BEFORE the first await — a sign-out
        // during the contact refresh or subscription discovery must abort the open.
        var accountGeneration = _accountGeneration.Capture();
        // The contact refresh and the device roster load run concurrently, and WhenAll waits for
        // both before either result is used.
        var contactsRefresh = RefreshContactProjectionAsync(renderWhenStale: false);
        var deviceRowsTask = LoadOwnDeviceRowsAsync(folderId);
        await Task.WhenAll(contactsRefresh, deviceRowsTask).ConfigureAwait(true);
        if (openGeneration != _folderAccessOpenGeneration ||
            !_accountGeneration.IsCurrent(accountGeneration))
        {
            return;
        }

        // The task has already completed, so this await only unpacks its tuple; the generation
        // check repeats for safety around the await.
        var (devices, subscriptionOutcome, invalidServerUrl) = await deviceRowsTask.ConfigureAwait(true);
        if (openGeneration != _folderAccessOpenGeneration)
            return;
        // A null roster means the load failed or was superseded, so the drawer closes and a toast
        // shows the mapped reason instead of offering empty rows.
        if (devices is null)
        {
            CloseFolderAccessDrawer();
            ShowFailureToast(
                Loc.T("Access_Toast_Title"),
                Loc.T(FolderAccessLoadFailureResourceKey(subscriptionOutcome, invalidServerUrl)));
            return;
        }

        // A folder missing after the refresh has been removed from this account's view, so the
        // drawer closes with a folder-gone toast.
        var folder = _contactStore.Current.Folders.FirstOrDefault(f =>
            string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        if (folder is null)
        {
            CloseFolderAccessDrawer();
            ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Access_Toast_FolderGone"));
            return;
        }

        var refreshedSnapshot = _contactStore.Current;
        folder = refreshedSnapshot.Folders.FirstOrDefault(f =>
            string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        if (folder is null)
        {
            CloseFolderAccessDrawer();
            return;
        }

        // Display names are keyed by contact user id with ordinal comparison, so ids differing
        // only in case are separate keys.
        var contactNames = refreshedSnapshot.Contacts.ToDictionary(
            c => c.ContactUserId,
            c => c.DisplayLabel,
            StringComparer.Ordinal);
        var contactEmails = ContactNameDirectory.BuildEmails(refreshedSnapshot.Contacts);

        // Outstanding-invite rows are resolved behind the same generation guard
        // as the open itself — a sooner-resolving older open must not clobber
        // the interactive drawer.
        var invitations = await LoadOutstandingInvitationsAsync(folderId, folder.IsOwner)
            .ConfigureAwait(true);
        if (openGeneration != _folderAccessOpenGeneration)
            return;
        // The action policy is resolved with persist false, so opening the drawer reads the policy
        // without saving it.
        FolderAccessDrawerHost.Load(FolderAccessViewModel.FromFolder(
            folder,
            devices,
            contactNames,
            ResolveCurrentFolderActionPolicy(folderId, persist: false),
            highlightContactUserId,
            invitations,
            contactEmails,
            folderDisplayLabel: ResolveFolderDisplayLabel(folder.FolderId, folder.DisplayName),
            selfEmail: _accountEmail));
        // Only owners see the pending-invitation warning, matching the owner-only outstanding
        // list.
        FolderAccessDrawerHost.SetPendingInvitationsWarning(
            folder.IsOwner
                ? PendingInvitationWarning(_outgoingInvitations.Read(folderId))
                : null);
        // Reflects any operation already running on this folder, such as a decline, so the
        // drawer's submit controls start in the correct state.
        FolderAccessDrawerHost.SetSubmitting(IsFolderOperationBusy(folderId));
        FolderAccessDrawerHost.SetCompact(Bounds.Width <= 620);
        // Clearing the opening folder id ends the coalescing window, so a later request for this
        // folder starts a fresh open.
        _folderAccessOpeningFolderId = null;
        if (takeFocus)
            FolderAccessDrawerHost.FocusInitialControl();

        // Settle any invitation the recipient has already answered. Nothing is
        // awaited, so this never blocks the rows above. Only the folder's owner
        // holds the outstanding list.
        if (folder.IsOwner)
            RefreshOutgoingInvitationFolderAsync(folderId);
    }

    /// <summary>
    /// The drawer's outstanding-invite rows, read from the local store. Only
    /// the folder's owner holds the outstanding list.
    /// </summary>
    private Task<IReadOnlyList<PendingInviteViewModel>> LoadOutstandingInvitationsAsync(
        string folderId,
        bool isOwner) =>
        Task.FromResult<IReadOnlyList<PendingInviteViewModel>>(
            isOwner
                ? _outgoingInvitations.Read(folderId).Items
                : Array.Empty<PendingInviteViewModel>());

    /// <summary>
    /// Revokes each staged invite and returns how many succeeded, reporting the failure count
    /// through the callback instead of throwing.
    /// </summary>
    private async Task<int> ApplyAccessInviteRevocationsAsync(
        FolderAccessSaveRequest request,
        Action<int> reportFailed,
        TransferOperationContext context)
    {
        EnsureFolderOperationContext(context);
        if (request.RevokedInviteIds.Count == 0)
            return 0;

        var serverUrl = ResolveContactApiServerUrl();
        var accessToken = await ResolveFolderAccessTokenAsync(request.FolderId, serverUrl).ConfigureAwait(true);
        EnsureFolderOperationContext(context);
        // Without a server URL or token nothing is sent, and every staged id counts as failed:
        // three ids give reportFailed(3) and a return of 0.
        if (string.IsNullOrWhiteSpace(serverUrl) || string.IsNullOrWhiteSpace(accessToken))
        {
            reportFailed(request.RevokedInviteIds.Count);
            return 0;
        }

        var invites = new InviteService(serverUrl, string.Empty, AppendLog);
        var applied = 0;
        var failed = 0;
        // Revocations run one at a time, and each success removes the local outgoing record and
        // re-renders at once. With three ids where the second fails, the result is applied 2 and
        // reportFailed(1).
        foreach (var inviteId in request.RevokedInviteIds)
        {
            var result = await invites.RevokeInviteAsync(inviteId, "revoked from Manage access", accessToken).ConfigureAwait(true);
            // Revocations are sequential and user-paced; stop the whole Manage
            // access batch at a context boundary instead of clearing another
            // account's "awaiting response" row.
            EnsureFolderOperationContext(context);
            if (result.IsSuccess)
            {
                applied++;
                _outgoingInvitations.Remove(request.FolderId, inviteId);
                RenderPendingInvitationSurfaces();
            }
            else
            {
                failed++;
            }
        }

        if (failed > 0)
            reportFailed(failed);

        return applied;
    }

    private async Task<(
        IReadOnlyList<FolderAccessDeviceViewModel>? Devices,
        SubscriptionOutcome LoadOutcome,
        bool InvalidServerUrl)> LoadOwnDeviceRowsAsync(string folderId)
    {
        // Captured before the first await so a sign-out during the token or subscription request
        // makes the result count as Unauthorized with no rows.
        var accountGeneration = _accountGeneration.Capture();
        var serverUrl = ResolveContactApiServerUrl();

        // Validate the relay URL here: http/https with a host and NO userinfo.
        // A userinfo-bearing stored URL ("http://a@b") would otherwise surface
        // its credentials and could break downstream request builders.
        if (!IsValidFolderAccessServerUrl(serverUrl))
        {
            AppendUserLog($"[access] cannot load folder access for '{folderId}': invalid server url");
            Telemetry.CaptureNotice(
                "Manage access could not load because the relay address is invalid.",
                "folder-access",
                "folder-access-load-invalid-server");
            return (null, SubscriptionOutcome.ServerUnreachable, true);
        }

        var accessToken = await ResolveFolderAccessTokenAsync(folderId, serverUrl).ConfigureAwait(true);
        if (!_accountGeneration.IsCurrent(accountGeneration))
            return (null, SubscriptionOutcome.Unauthorized, false);
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            AppendUserLog($"[access] cannot load folder access for '{folderId}': no account or folder session");
            Telemetry.CaptureNotice(
                "Manage access could not resolve an account or folder session.",
                "folder-access",
                "folder-access-load-no-session");
            return (null, SubscriptionOutcome.Unauthorized, false);
        }

        // The subscription request is limited to eight seconds, so a slow relay fails the load
        // instead of leaving the drawer spinning.
        var (outcome, response) = await new FolderSubscriptionClient(serverUrl)
            .GetSubscriptionsAsync(accessToken, folderId, TimeSpan.FromSeconds(8))
            .ConfigureAwait(true);
        if (!_accountGeneration.IsCurrent(accountGeneration))
            return (null, SubscriptionOutcome.Unauthorized, false);

        // Any non-Ok outcome, or an Ok outcome with no response body, is treated as a failed load.
        if (outcome != SubscriptionOutcome.Ok || response is null)
        {
            // A missing subscription also repaints the folder's own tile. A folder the
            // user left keeps its "left" look, and any other folder is marked no longer shared and
            // that state is persisted.
            if (IsStaleFolderAccessOutcome(outcome))
            {
                // The tile is matched by exact ordinal id. A folder the user left keeps its left
                // look, and any other folder is set to no longer shared and that state is
                // persisted.
                var staleModel = _folderViewModels.FirstOrDefault(
                    candidate => string.Equals(candidate.FolderId, folderId, StringComparison.Ordinal));
                if (staleModel is not null)
                {
                    var localReason = _folders.FirstOrDefault(
                        candidate => string.Equals(candidate.FolderId, folderId, StringComparison.Ordinal))?.AccessRemovalReason;
                    if (localReason == FolderAccessRemovalReason.LeftByCurrentUser)
                    {
                        PaintAccessLeft(staleModel);
                    }
                    else
                    {
                        ApplyFolderState(staleModel, FolderSyncState.NoLongerShared);
                        PersistFolderRestingStateIfChanged(
                            folderId,
                            FolderSyncState.NoLongerShared);
                    }
                }
            }
            AppendUserLog($"[access] could not load folder access for '{folderId}': {outcome}");
            Telemetry.CaptureNotice(
                $"Manage access subscription load failed ({outcome}).",
                "folder-access",
                "folder-access-load-failed", outcome.ToString());
            // An unresolved roster is STALE, not empty: a 0-device roster would
            // default the drawer's gates open and offer rows nothing can back.
            return (null, outcome, false);
        }

        // Cache successful subscription presence for the folder.
        StoreFolderSubscriptionSnapshot(folderId, response);

        // Server row order, but with THIS device pinned to the top.
        var devices = FolderScopeOrdering.OrderSelfFirst(response.Devices, _deviceId);

        // Disambiguate same-NAME devices on this account.
        var distinctNames = DeviceViewModel.ResolveDistinctNames(
            devices,
            deviceId: n => n.DeviceId,
            deviceName: n => n.Name);

        // Each device row takes its distinct name from the map built above, keyed by device id,
        // which keeps same-named devices apart in the drawer.
        return (devices.Select(rawDevice =>
        {
            // First non-blank candidate (blank platformKey falls back to
            // platform). Display label and semantic key come from the same
            // validated choice.
            var rawPlatform = rawDevice.PlatformKey is { } k && !string.IsNullOrWhiteSpace(k)
                ? k
                : rawDevice.Platform;
            // Every row starts with the account access state "none", while IsEnabled comes
            // straight from the server's enabled flag.
            return new FolderAccessDeviceViewModel(
                rawDevice.DeviceId,
                rawDevice.Name,
                rawDevice.Online,
                rawDevice.LastSeenAt,
                PlatformViewModel.FromRawPlatform(rawPlatform),
                DistinctName: distinctNames[rawDevice.DeviceId],
                AccountAccessState: "none")
            {
                IsEnabled = rawDevice.Enabled,
            };
        }).ToList(), SubscriptionOutcome.Ok, false);
    }

    /// <summary>
    /// True when a relay URL is usable for account API requests: http/https
    /// with a host and NO userinfo.
    /// </summary>
    internal static bool IsValidFolderAccessServerUrl(string serverUrl) =>
        Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
        && !string.IsNullOrEmpty(uri.Host)
        && string.IsNullOrEmpty(uri.UserInfo);

    /// <summary>
    /// The single reason a folder-access drawer could not load the per-folder
    /// devices. A vanished folder is reported as "no longer shared", never as a
    /// generic failure.
    /// </summary>
    internal static string FolderAccessLoadFailureResourceKey(
        SubscriptionOutcome outcome,
        bool invalidServerUrl) =>
        IsStaleFolderAccessOutcome(outcome)
            ? "Dash_State_NoLongerShared"
            : invalidServerUrl
                ? "Access_Toast_InvalidServer"
                : outcome switch
                {
                    SubscriptionOutcome.Unauthorized => "Access_Toast_SessionExpired",
                    SubscriptionOutcome.ServerUnreachable => "Access_Toast_ServerUnreachable",
                    _ => "Access_Toast_LoadFailed",
                };

    /// <summary>
    /// True when the server removed this folder subscription.
    /// </summary>
    internal static bool IsStaleFolderAccessOutcome(SubscriptionOutcome outcome) =>
        outcome is SubscriptionOutcome.NotFound;

    /// <summary>
    /// Hides the drawer. By default focus goes back to the control that
    /// opened it, so a close does not strand focus at the top of the shell.
    /// </summary>
    private void CloseFolderAccessDrawer() => CloseFolderAccessDrawer(restoreFocus: true);

    /// <summary>
    /// Closing increments the open generation so any open still suspended in an await abandons its
    /// populate when it resumes.
    /// </summary>
    private void CloseFolderAccessDrawer(bool restoreFocus)
    {
        // Bump past a still-suspended open so its post-await continuation sees
        // the drawer gone and abandons the populate.
        _folderAccessOpenGeneration++;
        _folderAccessOpeningFolderId = null;
        if (FolderAccessDrawerHost is not null)
            FolderAccessDrawerHost.IsVisible = false;
        // The restore target is cleared before focusing, so a later close cannot refocus it; focus
        // is posted through the dispatcher at Input priority instead of being called inline.
        var target = _folderAccessFocusRestoreTarget;
        _folderAccessFocusRestoreTarget = null;
        if (restoreFocus && target is not null)
            Dispatcher.UIThread.Post(() => target.Focus(), DispatcherPriority.Input);
    }

    /// <summary>
    /// Saves with zero changes are ignored. If the staged people include access removals that need
    /// confirmation, the save is parked behind the confirmation overlay instead of being submitted.
    /// </summary>
    private void FolderAccessSaveRequested(object? sender, FolderAccessSaveRequest request)
    {
        if (request.ChangeCount == 0)
            return;
        var confirm = MembershipRevokeConfirmation.ForStagedAccessRemovals(
            FolderAccessDrawerHost.Model?.People);
        if (confirm.IsRequired)
        {
            // The same overlay also serves pending membership changes; clearing that field leaves
            // this access save as the only pending action when the user confirms.
            _pendingMembershipChange = null;
            _pendingFolderAccessSave = request;
            RevokeAccessConfirmBodyText.Text = confirm.Body;
            RevokeAccessConfirmButton.Content = confirm.ConfirmLabel;
            RevokeAccessConfirmOverlay.IsVisible = true;
            return;
        }

        SubmitFolderAccessSave(request);
    }

    /// <summary>
    /// Approving an upgrade submits a save that contains only a role change to "member" for the
    /// target user, with no grants, invites or revocations and no confirmation step.
    /// </summary>
    private void FolderAccessApproveUpgradeRequested(
        object? sender,
        (string FolderId, string TargetUserId) target)
    {
        if (string.IsNullOrWhiteSpace(target.FolderId) ||
            string.IsNullOrWhiteSpace(target.TargetUserId))
            return;

        SubmitFolderAccessSave(new FolderAccessSaveRequest(
            target.FolderId,
            Array.Empty<(string ContactUserId, bool EncryptionKeyAccess)>(),
            new[] { (target.TargetUserId, "member") },
            Array.Empty<(string InviteId, bool EncryptionKeyAccess)>(),
            Array.Empty<string>()));
    }

    /// <summary>
    /// Dismissal is delegated to the guarded async path, and the task is discarded so the event
    /// handler returns at once.
    /// </summary>
    private void FolderAccessDismissUpgradeRequested(
        object? sender,
        (string FolderId, string TargetUserId) target) =>
        _ = DismissRoleUpgradeGuardedAsync(target.FolderId, target.TargetUserId);
}
