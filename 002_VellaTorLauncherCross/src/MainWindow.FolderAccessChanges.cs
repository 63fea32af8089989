/*
 * Saves folder-access edits made in the access drawer and the membership picker, and dismisses
 * contributor access requests. Each guarded entry point captures a transfer context, takes a
 * folder-operation lease and marks its host as submitting, then does the work; its finally block
 * releases the lease and clears the host only while that context is still current. A drawer save
 * runs four stages in a fixed order (devices, roles, removals, invite revocations), with shared
 * counters updated through callbacks. After the stages it refreshes the contact projection and
 * participant capacity, then shows a saved, partial or none-applied toast. Revocations needing
 * consent wait in one of two pending fields until the confirm overlay is answered.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Path = System.IO.Path;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Folder Access dismiss of a contributor's access request, through a
    /// direct target-scoped endpoint.
    /// </summary>
    private async Task DismissRoleUpgradeGuardedAsync(string folderId, string contactUserId)
    {
        // Returns without a lease or submitting state when there is no mutation service or either
        // id is blank, so the finally block has nothing to undo.
        if (_membershipMutations is null || string.IsNullOrWhiteSpace(folderId) ||
            string.IsNullOrWhiteSpace(contactUserId))
            return;
        // Context and drawer generation are captured before any await, so later checks can tell
        // whether the window moved on or the drawer was reopened in the meantime.
        var context = CaptureTransferContext();
        var drawerGeneration = _folderAccessOpenGeneration;
        using var operationLease = BeginFolderOperation(context, [folderId], "FolderOperation_Saving");
        // A null lease ends the method before the drawer is marked submitting, so nothing is left
        // half-set.
        if (operationLease is null) return;
        FolderAccessDrawerHost.SetSubmitting(true);
        try
        {
            var serverUrl = ResolveContactApiServerUrl();
            var result = await _membershipMutations.DismissContributorAccessRequestAsync(
                serverUrl, folderId, contactUserId).ConfigureAwait(true);
            // Rechecked after each await; the catch below swallows an OperationCanceledException
            // only when the captured context is no longer current.
            EnsureFolderOperationContext(context);
            // Any status other than Success gets one generic error toast and skips the refresh and
            // reload.
            if (result != AccessDismissMutationStatus.Success)
            {
                ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Contacts_Error_Unknown"));
                return;
            }
            // The cooldown is bypassed so the projection reflects the dismissal immediately.
            await RefreshContactProjectionAsync(ignoreCooldown: true)
                .ConfigureAwait(true);
            EnsureFolderOperationContext(context);
            // The drawer reloads only if it is still the same opening of the same folder and holds
            // no staged edits, so user changes in progress are never thrown away.
            if (FolderAccessDrawerRefreshPolicy.IsSameOpening(
                    drawerGeneration, _folderAccessOpenGeneration, folderId,
                    FolderAccessDrawerHost.FolderId) &&
                !FolderAccessDrawerHost.HasStagedChanges)
                await ReopenFolderAccessDrawerAsync(folderId,
                    takeFocus: false).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (!IsCurrentTransferContext(context))
        {
            // Cancellation caused by a changed context is expected and produces no telemetry or
            // toast.
            return;
        }
        catch (Exception ex)
        {
            Core.Diagnostics.Telemetry.CaptureError(
                "[access] dismiss contributor request did not complete", ex);
            // The error is always reported to telemetry, but the toast appears only if the context
            // this call started in is still current.
            if (IsCurrentTransferContext(context))
                ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Main_UnexpectedError"));
        }
        finally
        {
            // The lease is released before ApplyFolderOperationStates runs, so the recomputed
            // states are taken after this operation has let go.
            operationLease.Dispose();
            if (IsCurrentTransferContext(context))
            {
                // Submitting is cleared only while the drawer still shows this folder; a drawer
                // since opened on another folder keeps its own state.
                if (FolderAccessDrawerHost.FolderId == folderId)
                    FolderAccessDrawerHost.SetSubmitting(false);
                ApplyFolderOperationStates();
            }
        }
    }

    private void SubmitFolderAccessSave(FolderAccessSaveRequest request)
    {
        // Fire-and-forget: the guarded method catches every exception itself, so the discarded
        // task carries no unobserved failure.
        _ = ApplyFolderAccessSaveGuardedAsync(request);
    }

    private async Task ApplyFolderAccessSaveGuardedAsync(FolderAccessSaveRequest request)
    {
        var context = CaptureTransferContext();
        // Kept for IsSameOpening so the close or reload at the end acts only on the drawer opening
        // that produced this request.
        var drawerGeneration = _folderAccessOpenGeneration;
        using var operationLease = BeginFolderOperation(context, [request.FolderId], "FolderOperation_Saving");
        if (operationLease is null)
            return;
        FolderAccessDrawerHost.SetSubmitting(true);
        try
        {
            await ApplyFolderAccessSaveAsync(request, context, drawerGeneration).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (!IsCurrentTransferContext(context))
        {
            return;
        }
        catch (Exception ex)
        {
            Core.Diagnostics.Telemetry.CaptureError("[access] folder access save did not complete", ex);
            if (IsCurrentTransferContext(context))
                ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Main_UnexpectedError"));
        }
        finally
        {
            operationLease.Dispose();
            if (IsCurrentTransferContext(context))
            {
                if (FolderAccessDrawerHost.FolderId == request.FolderId)
                    FolderAccessDrawerHost.SetSubmitting(false);
                ApplyFolderOperationStates();
            }
        }
    }

    private async Task ApplyFolderAccessSaveAsync(
        FolderAccessSaveRequest request, TransferOperationContext context, long drawerGeneration)
    {
        EnsureFolderOperationContext(context);
        // applied sums each stage's return value; failed and busy are changed only through the
        // callbacks handed to the stages.
        var applied = 0;
        var failed = 0;
        var busy = false;

        // Device subscriptions go first; a stage that fails whole still reports its count through
        // the callback and returns 0, so later stages run regardless.
        applied += await ApplyAccessDeviceChangesAsync(request,
            count => failed += count, context).ConfigureAwait(true);
        EnsureFolderOperationContext(context);

        // The role stage is independent of the subscriptions and of the
        // removals, so one hop's outcome never suppresses the other.
        applied += await ApplyAccessRoleChangesAsync(request,
            count => failed += count, context).ConfigureAwait(true);
        EnsureFolderOperationContext(context);
        // The removals stage is the only one given the busy callback.
        applied += await SaveFolderAccessRemovalsAsync(request, context,
            count => failed += count, () => busy = true).ConfigureAwait(true);
        EnsureFolderOperationContext(context);
        applied += await ApplyAccessInviteRevocationsAsync(request,
            count => failed += count, context).ConfigureAwait(true);
        EnsureFolderOperationContext(context);

        // A busy signal ends the save with its own toast before any refresh, and the drawer stays
        // open with its counts unused.
        if (busy)
        {
            ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Access_Toast_Busy"));
            return;
        }

        // The returned flag records whether the projection refresh was confirmed; capacity is
        // refreshed either way.
        var projectionRefreshed = await RefreshContactProjectionAsync(ignoreCooldown: true)
            .ConfigureAwait(true);
        EnsureFolderOperationContext(context);
        await RefreshParticipantCapacityAsync().ConfigureAwait(true);
        EnsureFolderOperationContext(context);

        // Even when every stage succeeded, an unconfirmed projection gives a refresh-failed toast
        // and leaves the drawer open.
        if (!projectionRefreshed)
        {
            Core.Diagnostics.Telemetry.CaptureNotice(
                "Access mutation completed without a confirmed account projection refresh",
                "folder-access", "access-save-projection-refresh-failed");
            ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Access_Toast_RefreshFailed"));
            return;
        }

        // Also taken when the request held no changes at all (applied 0, failed 0), which still
        // counts as saved.
        if (failed == 0)
        {
            ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Access_Toast_Saved"));
            if (FolderAccessDrawerRefreshPolicy.IsSameOpening(
                    drawerGeneration, _folderAccessOpenGeneration,
                    request.FolderId, FolderAccessDrawerHost.FolderId))
                CloseFolderAccessDrawer();
            return;
        }

        // Example: 3 applied and 1 failed gives the partial toast with 3 and 4; 0 applied with any
        // failures gives the none-applied toast.
        ShowToast(
            Loc.T("Access_Toast_Title"),
            applied == 0
                ? Loc.T("Access_Toast_NoneApplied")
                : Loc.TF("Access_Toast_Partial", applied, applied + failed));

        // After a partial or failed save the same drawer opening is reloaded so it shows what the
        // server now holds; unlike the dismiss path, staged changes are not checked here.
        if (FolderAccessDrawerRefreshPolicy.IsSameOpening(
                drawerGeneration, _folderAccessOpenGeneration, request.FolderId,
                FolderAccessDrawerHost.FolderId))
            await ReopenFolderAccessDrawerAsync(request.FolderId).ConfigureAwait(true);
        EnsureFolderOperationContext(context);
    }

    private async Task<int> ApplyAccessDeviceChangesAsync(
        FolderAccessSaveRequest request, Action<int> reportFailed,
        TransferOperationContext context)
    {
        EnsureFolderOperationContext(context);
        // An empty device list returns 0 before any URL or token lookup.
        if (request.DeviceChanges.Count == 0)
            return 0;

        var serverUrl = ResolveContactApiServerUrl();
        // The token is resolved per folder id, unlike the role stage, which uses an account token.
        var accessToken = await ResolveFolderAccessTokenAsync(request.FolderId, serverUrl).ConfigureAwait(true);
        EnsureFolderOperationContext(context);
        // Without both a URL and a token, every device change counts as failed; with 3 changes
        // this reports 3 and returns 0.
        if (string.IsNullOrWhiteSpace(serverUrl) || string.IsNullOrWhiteSpace(accessToken))
        {
            AppendUserLog("[access] cannot change folder subscriptions on " +
                          "'" + request.FolderId + "': no server url or account/folder session");
            Core.Diagnostics.Telemetry.CaptureNotice(
                "access save could not reach the subscription route (no server url or account/folder session)",
                "access", "access-save-no-subscription-credentials");
            reportFailed(request.DeviceChanges.Count);
            return 0;
        }

        // One client serves all devices of the request.
        var folderClient = new FolderSubscriptionClient(serverUrl);
        var applied = 0;
        foreach (var (deviceId, enabled) in request.DeviceChanges)
        {
            // Calls run one after another, each with a 15-second timeout, so a long list can take
            // a while.
            var deviceResult = await folderClient.SetDeviceEnabledAsync(
                accessToken, request.FolderId, deviceId, enabled,
                TimeSpan.FromSeconds(15)).ConfigureAwait(true);
            EnsureFolderOperationContext(context);
            if (deviceResult == SubscriptionOutcome.Success)
            {
                applied++;
                continue;
            }
            AppendUserLog($"[access] could not change the folder subscription " +
                          $"for device '{deviceId}': {deviceResult}");
            Core.Diagnostics.Telemetry.CaptureNotice(
                $"access save: folder subscription refused ({deviceResult})",
                "access", "access-save-subscription", deviceResult.ToString());
            // Each refused device adds one failure, and the loop moves on to the next device.
            reportFailed(1);
        }
        return applied;
    }

    /// <summary>
    /// Applies the Role stage: one role update per changed member, with per-item outcomes
    /// that never suppress the device or removal stages.
    /// </summary>
    private async Task<int> ApplyAccessRoleChangesAsync(
        FolderAccessSaveRequest request, Action<int> reportFailed,
        TransferOperationContext context)
    {
        EnsureFolderOperationContext(context);
        // No role changes means no URL or token lookup and no toast.
        if (request.RoleChanges.Count == 0)
            return 0;

        var serverUrl = ResolveContactApiServerUrl();
        // A blank URL fails the whole role batch with a settings toast, while the remaining stages
        // still run.
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Main_ServerUrlInvalidCheckSettings"));
            reportFailed(request.RoleChanges.Count);
            return 0;
        }

        var token = await ResolveContactAccountTokenForRelayAsync(serverUrl).ConfigureAwait(true);
        EnsureFolderOperationContext(context);
        if (string.IsNullOrWhiteSpace(token))
        {
            ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Main_SessionNotFound"));
            reportFailed(request.RoleChanges.Count);
            return 0;
        }

        // The service is built with an empty second argument and AppendLog as its log sink.
        var invites = new InviteService(serverUrl, string.Empty, AppendLog);

        var applied = 0;
        foreach (var (contactUserId, role) in request.RoleChanges)
        {
            // Blank contact ids are skipped without counting as applied or failed, so applied plus
            // failed can fall short of the number of changes.
            if (string.IsNullOrWhiteSpace(contactUserId))
                continue;
            var result = await invites.UpdateFolderMemberRoleAsync(
                request.FolderId, contactUserId, role, token).ConfigureAwait(true);
            EnsureFolderOperationContext(context);
            if (result.IsSuccess)
            {
                applied++;
                continue;
            }
            AppendUserLog($"[access] could not change role for '{contactUserId}' on " +
                          $"'{request.FolderId}': {result.ErrorMessage ?? result.FailureReason.ToString()}");
            Core.Diagnostics.Telemetry.CaptureNotice(
                $"access save: role change refused ({result.FailureReason})",
                "access", "access-save-role", result.FailureReason.ToString());
            reportFailed(1);
        }
        return applied;
    }

    private async Task ReopenFolderAccessDrawerAsync(
        string folderId, bool takeFocus = true)
    {
        // Reopens only a visible drawer already showing this folder, with the id compared ignoring
        // case.
        if (FolderAccessDrawerHost is null || !FolderAccessDrawerHost.IsVisible) return;
        if (!string.Equals(FolderAccessDrawerHost.FolderId, folderId,
                StringComparison.OrdinalIgnoreCase)) return;
        // Reuses the stored focus-restore target so closing the reopened drawer returns focus to
        // where it came from.
        await OpenFolderAccessDrawerAsync(
            folderId, null,
            _folderAccessFocusRestoreTarget, takeFocus).ConfigureAwait(true);
    }

    private async Task RefreshFolderAccessDrawerAfterMembershipChangeAsync(
        MembershipChangeRequest request,
        IReadOnlyDictionary<string, string>? recipientNames = null,
        bool allowReload = true)
    {
        var folderId = FolderAccessDrawerHost?.FolderId;
        // A full reload happens only when ShouldRefresh approves it given the drawer's visibility,
        // staged edits and the folders touched by the operations.
        if (allowReload &&
            FolderAccessDrawerRefreshPolicy.ShouldRefresh(
                FolderAccessDrawerHost?.IsVisible == true,
                FolderAccessDrawerHost?.HasStagedChanges == true,
                folderId,
                request.Operations.Select(op => op.FolderId)))
        {
            await ReopenFolderAccessDrawerAsync(folderId!, takeFocus: false)
                .ConfigureAwait(true);
            return;
        }

        // Without a reload, a grant for the drawer's own folder is announced
        // so the invite-sent confirmation still shows.
        var liveDrawer = FolderAccessDrawerHost;
        if (liveDrawer is not null && liveDrawer.IsVisible &&
            string.Equals(liveDrawer.FolderId, folderId,
                StringComparison.OrdinalIgnoreCase))
        {
            // Only the first grant aimed at the drawer's own folder is announced.
            var sentGrant = request.Operations.FirstOrDefault(op =>
                op.Operation == MembershipOperation.Grant &&
                string.Equals(op.FolderId, folderId,
                    StringComparison.OrdinalIgnoreCase));
            if (sentGrant is not null)
            {
                // The name comes from the supplied map when it holds a non-blank value, then from
                // the contact store's DisplayLabel, and falls back to the raw contact id.
                var displayName = recipientNames is not null &&
                    recipientNames.TryGetValue(sentGrant.ContactUserId, out var known) &&
                    !string.IsNullOrWhiteSpace(known)
                    ? known
                    : _contactStore.Current.Contacts.FirstOrDefault(c =>
                        string.Equals(c.ContactUserId, sentGrant.ContactUserId,
                            StringComparison.Ordinal))?.DisplayLabel ??
                      sentGrant.ContactUserId;
                liveDrawer.AnnounceInviteSent(displayName);
            }
        }
    }

    private void FolderAccessAddPeopleRequested(object? sender, string folderId)
    {
        // One snapshot feeds the folder lookup, the contact list and the revision, so all three
        // describe the same state.
        var snapshot = _contactStore.Current;
        var folder = snapshot.Folders.FirstOrDefault(f =>
            string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        if (folder is null)
        {
            ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Access_Toast_FolderGone"));
            return;
        }
        // Peer mirroring: carry the drawer's exact staged intent so opening the
        // picker here never strips the role changes and removals already staged.
        var drawerFolder = FolderAccessDrawerHost?.Model;
        // Staged intent is carried only when the drawer model is this same folder, and people
        // without a contact id are left out.
        var peerPeople = drawerFolder is not null &&
                         string.Equals(drawerFolder.FolderId, folder.FolderId,
                             StringComparison.OrdinalIgnoreCase)
            ? drawerFolder.People.Where(p => !string.IsNullOrEmpty(p.ContactUserId)).ToList()
            : new List<FolderAccessPersonViewModel>();
        // StagedRoleIndex 1 maps to Reader and any other index to Editor; DistinctBy keeps the
        // first row per id so ToDictionary cannot hit a duplicate key.
        OpenMembershipPicker(new FolderContactPickerViewModel(folder, snapshot.Contacts)
        {
            DrawerStagedRoles = peerPeople
                .Where(p => p.HasStagedRoleChange)
                .DistinctBy(p => p.ContactUserId, StringComparer.Ordinal)
                .ToDictionary(p => p.ContactUserId,
                    p => p.StagedRoleIndex == 1
                        ? FolderRole.Reader : FolderRole.Editor, StringComparer.Ordinal),
            DrawerStagedRemovals = peerPeople
                .Where(p => p.IsPendingRemoval)
                .Select(p => p.ContactUserId)
                .ToHashSet(StringComparer.Ordinal)
        }, snapshot.SnapshotRevision);
    }

    private void OpenMembershipPicker(
        IMembershipPickerViewModel model, long snapshotRevision)
    {
        // The revision is remembered and stamped on every row, so actions can be matched to the
        // snapshot they were authored against.
        _openPickerRevision = snapshotRevision;
        // Arm every authored action with the immutable snapshot it describes.
        foreach (var row in model.Rows)
            row.IntentRevision = snapshotRevision;
        MembershipPickerHost.Load(model);
        // Windows 620 pixels wide or narrower get the compact layout.
        MembershipPickerHost.SetCompact(Bounds.Width <= 620);
        MembershipPickerHost.IsVisible = true;
        MembershipPickerHost.FocusInitialControl();
    }

    /// <summary>
    /// Closes the membership picker.
    /// </summary>
    private void CloseMembershipPicker()
    {
        if (MembershipPickerHost is not null)
            MembershipPickerHost.IsVisible = false;
    }

    /// <summary>
    /// The picker's email-invite handoff: open the invite overlay with the role
    /// and the typed email prefilled.
    /// </summary>
    private void MembershipPickerEmailInviteRequested(object? sender, EmailInviteRequest request)
    {
        // The email is written after the overlay is opened, so it replaces any value the open step
        // put in the box.
        OpenInviteOverlayForFolderWithRole(request.FolderId, false, request.Role);
        InviteEmailTextBox.Text = request.Email;
    }

    private void MembershipPickerSaveRequested(
        object? sender, MembershipChangeRequest request)
    {
        if (_membershipMutations is null)
            return;
        var rows = MembershipPickerHost?.Model?.Rows;
        // A picker with no model or rows is checked against an empty row list.
        var confirmation = MembershipRevokeConfirmation.For(request.Operations,
            (IReadOnlyList<MembershipPickerRowViewModel>?)rows ?? Array.Empty<MembershipPickerRowViewModel>());
        if (confirmation.IsRequired)
        {
            // The other pending field is cleared so a confirm submits only this request.
            _pendingFolderAccessSave = null;
            _pendingMembershipChange = request;
            RevokeAccessConfirmBodyText.Text = confirmation.Body;
            RevokeAccessConfirmButton.Content = confirmation.ConfirmLabel;
            RevokeAccessConfirmOverlay.IsVisible = true;
            return;
        }
        SubmitMembershipChange(request);
    }

    private void CancelRevokeAccessConfirmClicked(object? sender, RoutedEventArgs e)
    {
        _pendingMembershipChange = null;
        _pendingFolderAccessSave = null;
        RevokeAccessConfirmOverlay.IsVisible = false;
    }

    private void ConfirmRevokeAccessClicked(object? sender, RoutedEventArgs e)
    {
        // Both pending values are read and cleared before anything is submitted, so a second click
        // cannot submit twice.
        var membershipRequest = _pendingMembershipChange;
        var folderAccessSave = _pendingFolderAccessSave;
        _pendingMembershipChange = null;
        _pendingFolderAccessSave = null;
        RevokeAccessConfirmOverlay.IsVisible = false;
        // A membership change takes precedence; the drawer save is submitted only when no
        // membership change was pending.
        if (membershipRequest is not null)
        {
            SubmitMembershipChange(membershipRequest);
            return;
        }
        if (folderAccessSave is not null)
            SubmitFolderAccessSave(folderAccessSave);
    }

    private void SubmitMembershipChange(MembershipChangeRequest request)
    {
        _ = ApplyMembershipChangeGuardedAsync(request);
    }

    private async Task ApplyMembershipChangeGuardedAsync(MembershipChangeRequest request)
    {
        var context = CaptureTransferContext();
        // The model is captured so the finally block clears submitting only while the same picker
        // model is still loaded.
        var picker = MembershipPickerHost.Model;
        // The lease covers every folder named in the operations, not just one.
        using var operationLease = BeginFolderOperation(
            context, request.Operations.Select(o => o.FolderId), "FolderOperation_Saving");
        if (operationLease is null) return;
        MembershipPickerHost.SetSubmitting(true);
        try
        {
            await ApplyMembershipChangeAsync(request, context, picker).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (!IsCurrentTransferContext(context))
        {
            return;
        }
        catch (Exception ex)
        {
            Core.Diagnostics.Telemetry.CaptureError(
                "[contacts] membership changes did not complete", ex);
            if (IsCurrentTransferContext(context))
                ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Main_UnexpectedError"));
        }
        finally
        {
            operationLease.Dispose();
            if (IsCurrentTransferContext(context))
            {
                if (ReferenceEquals(MembershipPickerHost.Model, picker))
                    MembershipPickerHost.SetSubmitting(false);
                ApplyFolderOperationStates();
            }
        }
    }
}
