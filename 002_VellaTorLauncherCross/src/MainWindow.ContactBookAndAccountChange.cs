using System;
using System.Collections.Concurrent;
using System.Collections;
using System.Collections.Generic;
using System.Buffers;
using System.Buffers.Binary;
using System.ComponentModel;
using System.Globalization;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using VellaTor.Launcher.Cross.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using Avalonia.Platform.Storage;
using System.Threading.Tasks;
using QRCoder;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, VellaTor.Launcher.Cross.ViewModels.IFolderUpdatesActions, VellaTor.Launcher.Cross.ViewModels.IIncomingChangeActions
{
    // Pure overlay of park-flagged folder_ids onto folders for the
    // contact flow: ids parked locally by the recovery store read as
    // Pending on non-owner rows; owner rows are returned unchanged.
    // Internal for unit tests.
    internal static IReadOnlyList<VellaTor.Launcher.Cross.Models.FolderAccessItem>
        OverlayPendingLocalActivations(
            IReadOnlyList<VellaTor.Launcher.Cross.Models.FolderAccessItem> folders,
            IReadOnlyList<PendingFolderStagingRecord> parked)
    {
        // With nothing to overlay, the input list itself is returned. Otherwise a new list is
        // built. Blank parked ids are dropped, and matching ignores case. For example, parked
        // "ABC" turns a non-owner row "abc" from Active into Pending.
        if (folders.Count == 0 || parked.Count == 0) return folders;
        var parkedIds = new HashSet<string>(
            parked.Select(item => item.FolderId)
                .Where(folderId => !string.IsNullOrWhiteSpace(folderId)),
            StringComparer.OrdinalIgnoreCase);
        return folders
            .Select(folder => parkedIds.Contains(folder.FolderId)
                && !folder.IsOwner
                    ? folder with
                    {
                        MyState = VellaTor.Launcher.Cross.Models.MembershipState.Pending
                    }
                    : folder)
            .ToList();
    }

    private void ApplyProjectionToFolderRows()
    {
        ApplyProjectionSnapshotToFolderRows(_contactStore.Current);
    }

    private void ApplyProjectionSnapshotToFolderRows(
        VellaTor.Launcher.Cross.Services.ContactFolderSnapshot snapshot)
    {
        // The refresh boundary spans the whole pass, including the tail
        // refresh after the loop, so every write stays inside it. The
        // using scope ends the boundary even if the loop throws.
        using var boundary = FolderStateRefresh.Begin();
        RefreshProjectionOnlyFolderRows();
        var projectedFolders = snapshot.Folders;
        // An empty snapshot returns here. The tail ReapplyFilter only runs when at least one
        // projected folder exists.
        if (projectedFolders.Count == 0) return;
        foreach (var projected in projectedFolders)
        {
            // Rows without a view model are skipped, not created. Ids match case-insensitively, as
            // in the parked overlay.
            var target = _folderViewModels.FirstOrDefault(f =>
                string.Equals(f.FolderId, projected.FolderId, StringComparison.OrdinalIgnoreCase));
            if (target is null) continue;
            target.IsOwner = projected.IsOwner;
            target.OwnerDisplayName = ContactDisplayLabel.ForAccount(snapshot.Contacts,
                projected.OwnerUserId, projected.OwnerDisplayName);
            target.MyRole = projected.MyRole;
            target.EnabledOwnDeviceCount = projected.EnabledOwnDeviceCount;
            // As for a projection-only row: the action policy decides device/people management (and so rename).
            var actionPolicy = ResolveCurrentFolderActionPolicy(projected.FolderId, persist: false);
            target.CanManageAccess = actionPolicy.CanManageOwnDevices || actionPolicy.CanManagePeople;
            ApplyProjectedFolderActionPolicy(target, projected.IsOwner);
            target.ActivePeopleCount = projected.People.Count(p =>
                p.State == VellaTor.Launcher.Cross.Models.MembershipState.Active);
            var pendingListing = _outgoingInvitations.Read(projected.FolderId);
            var pendingInvitations =
                VellaTor.Launcher.Cross.Services.PendingFolderInvitations.For(
                    projected, pendingListing.Items, null, _verifiedUserId, _accountEmail);
            target.PendingPeopleCount = pendingInvitations.MembershipCount;
            target.PendingInvitationCount = pendingInvitations.InvitationCount;
            // A non-owner row never needs the outgoing listing, so it always reads as known. For
            // an owner row, the listing or the visual fixture decides.
            target.PendingInvitationsKnown = !projected.IsOwner
                || pendingListing.Known
                || _qaVisualFixtureActive;
            // Only owner rows can be stale. A stale listing, or a store reporting StaleWithError,
            // marks them.
            target.PendingInvitationsStale = projected.IsOwner
                && (pendingListing.Stale
                    || _contactStore.Health
                        == VellaTor.Launcher.Cross.Services.ContactSnapshotHealth.StaleWithError);
            target.IsShared = VellaTor.Launcher.Cross.Services.FolderSharedness.FromProjection(
                projected.IsOwner, target.ActivePeopleCount);
            // The map is rebuilt for every folder. ToDictionary throws ArgumentException if two
            // contacts share a ContactUserId, and the throw aborts the whole pass.
            var labels = snapshot.Contacts.ToDictionary(
                c => c.ContactUserId, c => c.DisplayLabel, StringComparer.Ordinal);
            target.PendingInviteeDisplayName = pendingInvitations.FirstDisplayName(labels);
            // The stack is rebuilt from scratch each pass, so a revoked person's avatar does not
            // linger.
            target.PeopleAvatars.Clear();
            if (projected.IsOwner)
            {
                // The collapsed row's stack is the full granted set
                // (active AND pending — a pending recipient was granted
                // read too).
                foreach (var person in projected.People.Where(p => p.IsGranted))
                {
                    var displayName = labels.TryGetValue(person.ContactUserId, out var label)
                        ? label : person.ContactUserId;
                    target.PeopleAvatars.Add(FolderStackAvatarViewModel.For(
                        person.ContactUserId, displayName,
                        person.State == VellaTor.Launcher.Cross.Models.MembershipState.Active));
                }
            }
            else
            {
                // A non-owner row shows only the owner, always drawn as active.
                target.PeopleAvatars.Add(FolderStackAvatarViewModel.For(
                    projected.OwnerUserId, target.OwnerDisplayName, true));
            }
        }
        // People/pending counts feed the folder-tile label + tooltip;
        // refresh the projection-owned scaffold at the END of the same
        // boundary, not after it.
        _folderMembersView?.ReapplyFilter();
    }

    private void CloseAccountScopedOverlays()
    {
        // One args instance is reused for every close handler below.
        var noArgs = new Avalonia.Interactivity.RoutedEventArgs();
        // Add-device publication is stamp-ordered, not trust-ordered:
        // a publish started under the outgoing account must not outlive
        // the account switch and claim the fresh one's dedicated slot.
        _addDeviceOpenGeneration++;
        _lastDeviceLinkMint = null;
        _lastAccountLinkInvite = null;
        CloseAddDeviceOverlay();
        // Folder Settings is member-scoped: no account-ended path may
        // leak it across sign-out. Idempotent, so the exited-active-
        // folder and shell-close ends need no separate handling.
        DismissFolderProfileDialogForEndedSession();
        // The link and code texts are cleared after the overlay closes, so reopening shows no code
        // from the previous account.
        AddDeviceLinkTextBox.Text = string.Empty;
        AddDeviceCodeText.Text = string.Empty;
        AddDeviceCodeTtlText.Text = string.Empty;
        CloseMembershipPicker();
        CloseFolderAccessDrawer(restoreFocus: false);
        // Per-account announcement ledgers must not leak across
        // sign-outs — discard the seen request-ids before the next
        // account's seed pass.
        _seenRoleUpgradeRequests.Clear();
        _roleUpgradeAnnouncementSeeded = false;
        CloseManageRelayOverlayClicked(null, noArgs);
        PlansOverlay.IsVisible = false;
        ShareLinkOverlay.IsVisible = false;
        CloseInviteEmailOverlayClicked(null, noArgs);
        InviteEmailStatusText.Text = string.Empty;
        InviteEmailStatusText.IsVisible = false;
        CloseRemoveContactOverlayClicked(null, noArgs);
        CloseRevokeDeviceOverlayClicked(null, noArgs);
        CancelRevokeAccessConfirmClicked(null, noArgs);
        // A live bridge/session/playback is account-scoped: closing the
        // overlay alone would leave a second account behind the other
        // account's device tokens and preferences.
        if (RemoteAccessGuideOverlay.IsVisible)
        {
            // Guide visible ⇒ the Remote Access command was in scope and
            // the overlay is open: notice it before the context clears,
            // so nothing reads as proven after a sign-out/switch close.
            var closingDevice = _remoteAccessCommandDeviceId;
            // Without a device id, nothing is invalidated, but the overlay is still hidden below.
            if (closingDevice is not null)
            {
                InvalidateRemoteAccessCommandSurface(
                    closingDevice,
                    VellaTor.Launcher.Cross.Services.RemoteAccessTunnelValidationStatus.TunnelClosed);
            }
        }
        // The command state is nulled only after the invalidation above has read the device id.
        RemoteAccessGuideOverlay.IsVisible = false;
        HideManagedRemoteDesktop();
        _remoteAccessCommandDeviceId = null;
        _remoteAccessCommandDisplayName = null;
        _remoteAccessCommandBridgeSession = null;
        _remoteAccessShownInvalidation = null;
        ApproveJoinLaterClicked(null, noArgs);
        HideWaitingForApprovalOverlay();
        RemoveFolderCancelDeleteClicked(null, noArgs);
        AbandonRemoveFolderKeyboardFocus();
        RemoveFolderOverlay.IsVisible = false;
        _pendingRemoveFolderId = null;
        _pendingFolderWideConfirmation = null;
        CloseRenameDeviceOverlayClicked(null, noArgs);
        CloseFolderScopeOverlay();
        CloseFileEventsOverlayClicked(null, noArgs);
        FolderDetailOverlay.IsVisible = false;
        _folderDetailOpenFolderId = null;
        _folderDetailReturnFocus = null;
        CloseUnsyncedReportClicked(null, noArgs);
        CloseConflictsReportClicked(null, noArgs);
    }

    private void AdvanceAccountGeneration()
    {
        _qaDeviceRosterFixture = null;
        // Overlays close first, while the account-scoped state their close handlers may read still
        // exists.
        CloseAccountScopedOverlays();
        _folderScans.Clear();
        foreach (var transfer in _transferViewModels)
            transfer.RetireClipboardHistoryActions();
        _agentUiAdmission?.Reset(false);
        _agentUiRuns.Clear();
        _rootBindingRefusals.Clear();
        _rootBindingRetiredRefusalRuns.Clear();
        _agentUiStatusOrderingBeforeGap.Clear();
        _clipboardFlagWrites.Reset();
        _pendingJoinPollingOwner.Cancel();
        _volatilePendingJoin = null;
        // Sign-out/switch clears the shared password-free pending facts
        // (so a restart reads Unknown, never a resurrected account
        // banner) and advances the reset receipt so a switch back
        // suppresses the already-answered Join-disappeared fact.
        PendingJoinStore.Clear();
        // The increment is interlocked because the generation is read outside this method.
        Interlocked.Increment(ref _receivedFolderLifecycleGeneration);
        _receivedFolderSaveCoordinator?.AdvanceLifecycle();
        _shareLinkCoordinator?.CancelUpload();
        CancelSendFanOut();
        // Closing an overlay no longer cancels an in-flight encrypt+POST:
        // a logout/account-switch is the only reason to abandon one, so
        // the coordinator cancels that session here.
        _fileSendCoordinator?.Cancel();
        _fileSendCoordinator?.ResetForAccountChange();
        ResetManualUploadProgress();
        ResetShareUploadUi();
        ReleaseSingleCollectionForAccountChange();
        _outgoingInvitations.Reset();
        _folderRenameOperations.Close();
        _pendingRenameFolderId = null;
        if (RenameFolderOverlay is not null)
        {
            RenameFolderOverlay.IsVisible = false;
        }
        DrainSettingsWritesForLifecycle();
        DropCustodyParkSurvivorWait();
        // The advance comes after the drains and cancellations. Any generation captured before it,
        // such as the Share flow's, no longer reads as current.
        _accountGeneration.Advance();
        // Every switch must retire the readiness already observed under
        // the previous identity.
        _agentUiAdmission?.Reset(migrationReady: false);
        CloseRenameFolderOverlayClicked(null, new Avalonia.Interactivity.RoutedEventArgs());
        _renameInFlight = false;
        _folderSubscriptionSnapshots.Clear();
        _folderKeyOfferWatch.Reset();
        _deviceWithoutE2eHoldWatch.Reset();
        AdvanceFolderE2eLifecycle();
        _manualSendView?.AbandonBatchForegroundForAccountChange();
        // The fresh source is installed before the old one is cancelled, so any accept started
        // from a cancellation callback already picks up the new account's token. The retired
        // source is disposed only after Cancel has run its callbacks.
        var retiringAccept = _membershipAcceptCancellation;
        _membershipAcceptCancellation = new System.Threading.CancellationTokenSource();
        retiringAccept.Cancel();
        retiringAccept.Dispose();
        _syncCheck?.SuspendAccountWork();
        ClearSyncCheckProofs();
        CancelContactOfferActionsForContextChange();
        CancelContactWorkForAccountChange();
        _planState = null;
        CancelPendingCheckoutPoll(true);
        if (_manualSendView != null)
        {
            _manualSendView.DailySendCap = null;
        }
        _transfersLeftToday = null;
        _settingsView?.ResetIdentityForAccountSwitch();
        ResetOwnDeviceKeyApprovalForAccountChange();
    }

    // The contact book is tenant data: clearing the folder scaffold means
    // the projection pass can no longer bind avatars/counts, so they
    // must be reset here.
    private void CancelContactWorkForAccountChange()
    {
        _contactProjection?.CancelInFlight();
        _membershipMutations?.CancelInFlight();
        foreach (var folder in _folderViewModels)
        {
            // The owner/non-owner classification is tenant state too —
            // left intact, an owner folder whose projection never returns
            // would keep Rename and enabled folder-visual setters from the
            // previous account. Fail closed to the safe reading until the
            // next snapshot classifies the row again.
            folder.ClearAccountProjection();
        }
        // App-wide avatars are member state too, remapped only from live
        // projection mutations — reapply at the sign-out boundary.
        _folderMembersView?.ReapplyFilter();
        // The store is reset after the rows drop their projection. RenderContactBook below then
        // draws the emptied book.
        _contactStore.ResetForAccountChange();
        // The next account's first read is not held back by the pause after the previous one's.
        _lastContactProjectionRefreshUtc = null;
        _contactSenderHydration.Reset();
        // Invalidate the adopted-grant signature too: the in-memory
        // store reset above just changed the grants Device Access
        // renders, so the same account's next effective store must
        // re-render once rather than suppress as "no change".
        _lastParticipantGrantSignature = null;
        // The pickers close after the book re-renders, and their submitting flags are cleared so
        // the next account does not inherit a busy state.
        RenderContactBook();
        CloseMembershipPicker();
        CloseFolderAccessDrawer();
        MembershipPickerHost.SetSubmitting(false);
        FolderAccessDrawerHost.SetSubmitting(false);
        _memberViewModels.Clear();
        _pendingMemberViewModels.Clear();
        _pendingInviteViewModels.Clear();
        _contactsLoadedFolderId = null;
        CancelContactClipboardLifecycleForAccountChange();
        ClearAccountScopedTransfersForAccountChange();
    }

    // Account switch: the origin account's in-tenant offers/receipts and
    // their download/preview/save evidence must not leak into the
    // incoming account. Queue state, the two keyed maps, the rendered
    // cards and the settled-key gate all reset.
    private void ClearAccountScopedTransfersForAccountChange()
    {
        _transferQueue?.ResetForAccountChange();
        _contactOffers.Clear();
        _incomingTransfers.Clear();
        foreach (var transfer in _transferViewModels)
            transfer.RetireClipboardHistoryActions();
        _transferViewModels.Clear();
        ResetAccountAttention();
        // The cards were just cleared, so the empty-state text is shown until offers reload.
        if (IncomingEmptyText is not null)
        {
            IncomingEmptyText.IsVisible = true;
        }
        ResetTransferSourceHealthForAccountChange();
        // Offers reload into the cleared collections before the views are handed them. The screen
        // then sits in Loading until the load reports.
        LoadAllContactOffers();
        _transfersView?.ResetSettledForAccountChange();
        _transfersView?.LoadTransfers(_transferViewModels);
        _manualSendView?.LoadRecentSends(_transferViewModels);
        _transfersView?.SetScreenState(VellaTor.Launcher.Cross.State.TransfersState.Loading, null);
    }

    private async void ContactBookShareWithContactRequested(object? sender, string contactUserId)
    {
        try
        {
            var generation = _accountGeneration.Capture();
            // A person with no folders may never have had their open
            // card hydrated, so the picker source facts are refreshed
            // first — but bounded, so an offline owner still opens the
            // picker on whatever the store already holds.
            try
            {
                // This waits for the refresh or the timeout, whichever finishes first, and the
                // refresh is not cancelled when the delay wins. WhenAny does not rethrow a faulted
                // refresh, so the catch below only sees an exception raised before the refresh
                // task is returned.
                await Task.WhenAny(
                    RefreshContactProjectionAsync(),
                    Task.Delay(ShareWithContactRefreshWait)).ConfigureAwait(true);
            }
            catch (Exception beforePickerEx)
            {
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                    "[contacts] refresh before Share threw: " + beforePickerEx.GetType().Name,
                    "contacts", new[] { "share-with-contact-refresh-" + beforePickerEx.GetType().Name });
            }
            // The generation was captured before the await. If the account changed or the window
            // started closing while the refresh ran, the picker must not open on the other
            // account's contacts.
            if (_isClosing || !_accountGeneration.IsCurrent(generation))
            {
                return;
            }
            var snapshot = _contactStore.Current;
            // Contact ids match case-sensitively here. A contact removed during the refresh
            // reports ContactGone.
            var contact = snapshot.Contacts.FirstOrDefault(c =>
                string.Equals(c.ContactUserId, contactUserId, StringComparison.Ordinal));
            if (contact is null)
            {
                ShowToast(
                    VellaTor.Core.Localization.Loc.T("Access_Toast_Title"),
                    VellaTor.Core.Localization.Loc.T("Access_Toast_ContactGone"));
                return;
            }

            OpenMembershipPicker(
                new VellaTor.Launcher.Cross.ViewModels.ContactFolderPickerViewModel(
                    contact,
                    WithCurrentLocalPaths(snapshot.Folders)),
                snapshot.SnapshotRevision);
        }
        catch (Exception ex)
        {
            VellaTor.Core.Diagnostics.Telemetry.CaptureError(
                "[contacts] opening Share for a contact failed", ex);
            if (!_isClosing)
            {
                ShowToast(
                    VellaTor.Core.Localization.Loc.T("Access_Toast_Title"),
                    VellaTor.Core.Localization.Loc.T("Main_UnexpectedError"));
            }
        }
    }

    // Rows without a local path get the one resolved on this device;
    // rows that already carry a path and the row order stay unchanged.
    internal IReadOnlyList<FolderAccessItem> WithCurrentLocalPaths(
        IReadOnlyList<FolderAccessItem> folders)
    {
        // Row order is preserved, and only rows with a blank LocalPath are resolved.
        return folders
            .Select(f => string.IsNullOrWhiteSpace(f.LocalPath)
                ? f with { LocalPath = ResolveLocalPathForFolder(f.FolderId) }
                : f)
            .ToList();
    }

    private async Task SetContactBlockedAsync(ViewModels.ContactCardViewModel? card, bool blocked)
    {
        // A card with no user id is ignored without a toast.
        if (card is null || string.IsNullOrWhiteSpace(card.ContactUserId)) return;
        var context = CaptureTransferContext();
        var serverUrl = ResolveContactApiServerUrl();
        // The URL must parse as absolute. A relative or blank value stops here, before any dialog.
        if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            ShowFailureToast(
                VellaTor.Core.Localization.Loc.T("Access_Toast_Title"),
                VellaTor.Core.Localization.Loc.T("Main_ServerUrlInvalid"));
            return;
        }

        try
        {
            // Only blocking asks for confirmation; unblocking goes straight to the server.
            if (blocked && !await ConfirmContactBlockAsync(card.DisplayName))
            {
                return;
            }
            // The confirmation dialog is an await point, so the account may have switched while it
            // was open.
            if (!IsResultCurrent(context))
            {
                return;
            }
            var result = await BuildAccountNameClient(
                serverUrl,
                string.Empty,
                () => IsResultCurrent(context)).SetContactBlockedAsync(
                serverUrl,
                card.ContactUserId,
                blocked);
            // The result is discarded silently if the account changed during the request. No toast
            // is shown for a previous account.
            if (!IsResultCurrent(context))
            {
                return;
            }
            if (!result.IsSuccess)
            {
                // A missing account session asks the user to sign in again. An HTTP 4xx is
                // reported as a refusal, and every other failure as a generic error. For example,
                // 403 gives BlockRefused and 503 gives BlockFailed.
                var message = result.Outcome
                    is VellaTor.Launcher.Cross.Services.NameChangeOutcome.AccountSessionUnavailable
                    ? VellaTor.Core.Localization.Loc.T("Main_SignInAgainToRename")
                    : result.Outcome is VellaTor.Launcher.Cross.Services.NameChangeOutcome.HttpFailure
                      && result.StatusCode is >= 400 and < 500
                    ? VellaTor.Core.Localization.Loc.T("Contacts_Book_BlockRefused")
                    : VellaTor.Core.Localization.Loc.T("Contacts_Book_BlockFailed");
                ShowFailureToast(
                    VellaTor.Core.Localization.Loc.T("Access_Toast_Title"),
                    message);
                return;
            }
            ShowToast(
                VellaTor.Core.Localization.Loc.T("Access_Toast_Title"),
                BlockToggledMessage(card, blocked));
            // The refresh runs after the success toast, so a failed refresh surfaces its own toast
            // without hiding the success.
            await RefreshContactProjectionAsync(showFailureToast: true).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Fail(
                "CONTACTS",
                blocked ? "block-contact" : "unblock-contact",
                "exception",
                ex);
            // The failure toast is suppressed when the context has moved on, and the exception is
            // still logged.
            if (IsResultCurrent(context))
            {
                ShowFailureToast(
                    VellaTor.Core.Localization.Loc.T("Access_Toast_Title"),
                    VellaTor.Core.Localization.Loc.T("Contacts_Book_BlockFailed"));
            }
        }
    }

    internal static string BlockToggledMessage(
        ViewModels.ContactCardViewModel card,
        bool blocked)
    {
        // Blocking, or unblocking someone with no active grants, gets the plain message.
        // Unblocking someone who still holds grants says that access remains. For example,
        // ActiveGrantCount 2 produces the plural access-count phrase.
        if (blocked || card.ActiveGrantCount <= 0)
        {
            return VellaTor.Core.Localization.Loc.TF(
                blocked ? "Contacts_Book_BlockedToast" : "Contacts_Book_UnblockedToast",
                card.DisplayName);
        }
        return VellaTor.Core.Localization.Loc.TF(
            "Contacts_Book_UnblockedRetainsAccess",
            card.DisplayName,
            VellaTor.Core.Localization.Loc.TP(
                "Contacts_Book_RemoveContactAccessCount",
                card.ActiveGrantCount));
    }

    internal static void ApplyProjectedFolderActionPolicy(
        FolderViewModel row,
        bool projectedIsOwner)
    {
        row.IsOwner = projectedIsOwner;
        // Sharing can only be managed on owner rows that also allow access management. A non-owner
        // row always ends with CanManageSharing false.
        row.CanManageSharing = projectedIsOwner && row.CanManageAccess;
    }

    private void ContactBookRemoveContactRequested(
        object? sender,
        ViewModels.ContactCardViewModel? card)
    {
        if (card is null || string.IsNullOrWhiteSpace(card.ContactUserId))
        {
            return;
        }

        _pendingRemoveContactUserId = card.ContactUserId;
        // Holds the card so the tap-time "also…" choice applies at the
        // mutation point instead of being captured at confirm time.
        _pendingRemoveContactCard = card;
        RemoveContactTitleText.Text = VellaTor.Core.Localization.Loc.TF(
            "Contacts_Book_RemoveContactTitle",
            card.DisplayName);
        var copy = BuildRemoveContactDialogCopy(card);
        RemoveContactBodyText.Text = copy.Body;
        RemoveContactAlsoRevokeCheck.Content = copy.RevokeCheckLabel;
        RemoveContactAlsoRevokeCheck.IsVisible = copy.ShowRevokeCheck;

        var pendingFiles = CountUnclaimedOffersTo(_transferViewModels, card.ContactUserId);
        var lastKnownPending = CountLastKnownPendingOffersTo(
            _transferViewModels, card.ContactUserId);
        // The line shows when either count is non-zero. Join skips the null halves, so 2 unclaimed
        // and 0 last-known yields a single sentence.
        RemoveContactPendingFileText.IsVisible = pendingFiles + lastKnownPending > 0;
        RemoveContactPendingFileText.Text = string.Join(" ",
            new[]
            {
                pendingFiles > 0
                    ? VellaTor.Core.Localization.Loc.TP("Contacts_Book_RemoveContactPendingFiles", pendingFiles)
                    : null,
                lastKnownPending > 0
                    ? VellaTor.Core.Localization.Loc.TP(
                        "Contacts_Book_RemoveContactPendingFilesLastKnown",
                        lastKnownPending)
                    : null,
            }.Where(text => text != null));
        // The checkbox is cleared on every opening, so a previous contact's choice never carries
        // over.
        RemoveContactAlsoRevokeCheck.IsChecked = false;

        RemoveContactOverlay.IsVisible = true;
    }

    // Unclaimed (still-pending) offers to this contact among the visible
    // transfer cards — the honest scope the removal copy promises.
    internal static int CountUnclaimedOffersTo(
        System.Collections.Generic.IEnumerable<TransferViewModel> transfers,
        string contactUserId)
    {
        if (string.IsNullOrWhiteSpace(contactUserId)) return 0;
        // CanWithdraw decides what counts as unclaimed, and contact ids match case-sensitively.
        return transfers.Count(t =>
            t.CanWithdraw
            && string.Equals(t.CounterpartUserId, contactUserId, StringComparison.Ordinal));
    }

    internal static int CountLastKnownPendingOffersTo(
        System.Collections.Generic.IEnumerable<TransferViewModel> transfers,
        string contactUserId)
    {
        if (string.IsNullOrWhiteSpace(contactUserId)) return 0;
        // A pending sent offer known only from the last listing counts unless its expiry parses
        // and is already past. A missing or unparseable ExpiresAtUtc counts as still pending. The
        // null provider means the current culture is used.
        return transfers.Count(t =>
            t.IsLastKnownOnly
            && t.IsSent
            && string.Equals(t.Status, "pending", StringComparison.OrdinalIgnoreCase)
            && string.Equals(t.CounterpartUserId, contactUserId, StringComparison.Ordinal)
            && (!DateTimeOffset.TryParse(
                    t.ExpiresAtUtc,
                    null,
                    DateTimeStyles.RoundtripKind,
                    out var expires)
                || expires > DateTimeOffset.UtcNow));
    }

    private void CloseRemoveContactOverlayClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        RemoveContactOverlay.IsVisible = false;
        _pendingRemoveContactUserId = null;
        _pendingRemoveContactCard = null;
        RemoveContactAlsoRevokeCheck.IsChecked = false;
    }

    internal static RemoveContactDialogCopy BuildRemoveContactDialogCopy(
        ViewModels.ContactCardViewModel card)
    {
        var selections = BuildContactRevokeOperations(card);
        var pendingInviteCount = selections.Count(
            operation => operation.Operation
                == ViewModels.MembershipOperation.RevokeInvitation);
        // Every operation that is not a withdrawal is a grant revoke. For example, 3 chips with 1
        // pending give 2 grants and 1 invitation.
        var selectedGrantCount = selections.Count - pendingInviteCount;
        var activeCount = card.ActiveGrantCount;
        // The body is picked from the card's active-grant count first, then pending-only, then no
        // access. The pending-invite sentence is appended after whichever body was chosen.
        var body = activeCount > 0
            ? VellaTor.Core.Localization.Loc.TF(
                "Contacts_Book_RemoveContactAccessFmt",
                card.DisplayName,
                VellaTor.Core.Localization.Loc.TP(
                    "Contacts_Book_RemoveContactAccessCount",
                    activeCount))
            : pendingInviteCount > 0
            ? VellaTor.Core.Localization.Loc.TF(
                "Contacts_Book_RemoveContactPendingOnlyBody",
                card.DisplayName)
            : VellaTor.Core.Localization.Loc.T("Contacts_Book_RemoveContactNoAccessBody");
        if (pendingInviteCount > 0)
        {
            body += " " + VellaTor.Core.Localization.Loc.TP(
                "Contacts_Book_RemoveContactPendingInvites",
                pendingInviteCount);
        }
        // The label names revokes, withdrawals or both, depending on which counts are non-zero.
        var label = pendingInviteCount == 0
            ? VellaTor.Core.Localization.Loc.TP("Contacts_Book_RemoveContactAlsoRevoke", selectedGrantCount)
            : selectedGrantCount == 0
            ? VellaTor.Core.Localization.Loc.TP(
                "Contacts_Book_RemoveContactAlsoWithdraw",
                pendingInviteCount)
            : VellaTor.Core.Localization.Loc.TF(
                "Contacts_Book_RemoveContactAlsoRevokeAndWithdrawFmt",
                selectedGrantCount,
                pendingInviteCount);
        return new RemoveContactDialogCopy(
            body,
            selections.Count > 0,
            label);
    }

    internal static string RemoveContactDoneMessage(
        IReadOnlyList<ViewModels.MembershipChangeOperation> applied)
    {
        var applied_withdrawals = applied.Count(
            operation => operation.Operation
                == ViewModels.MembershipOperation.RevokeInvitation);
        var applied_revokes = applied.Count - applied_withdrawals;
        // An empty applied list reads as a plain removal. Otherwise the text names revokes,
        // withdrawals or both.
        return applied_revokes == 0 && applied_withdrawals == 0
            ? VellaTor.Core.Localization.Loc.T("Contacts_Book_ContactRemoved")
            : applied_withdrawals == 0
            ? VellaTor.Core.Localization.Loc.TP(
                "Contacts_Book_RemoveContactRevoked",
                applied_revokes)
            : applied_revokes == 0
            ? VellaTor.Core.Localization.Loc.TP(
                "Contacts_Book_RemoveContactWithdrawn",
                applied_withdrawals)
            : VellaTor.Core.Localization.Loc.TF(
                "Contacts_Book_RemoveContactRevokedAndWithdrawnFmt",
                applied_revokes,
                applied_withdrawals);
    }

    // One operation per chip with a real folder id: unanswered
    // invitations are withdrawn, confirmed grants revoked —
    // distinguished structurally by the chip's pending flag.
    internal static IReadOnlyList<ViewModels.MembershipChangeOperation> BuildContactRevokeOperations(
        ViewModels.ContactCardViewModel card)
    {
        return card.Chips
            .Where(chip => !string.IsNullOrWhiteSpace(chip.FolderId))
            .Select(chip => ViewModels.MembershipChangeOperation.For(
                chip.FolderId,
                card.ContactUserId,
                chip.IsPending
                    ? ViewModels.MembershipOperation.RevokeInvitation
                    : ViewModels.MembershipOperation.RevokeAccess,
                Models.FolderRole.Unknown))
            .ToList();
    }
}
