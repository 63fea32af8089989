/*
 * Runs the remove-folder prompt, the typed-name confirmation for resetting or deleting a folder
 * for everyone, the rename and nickname dialog setup, and the remote tunnel disconnect. Every
 * folder action button first asks ResolveCurrentFolderActionPolicy for a fresh capability set,
 * built from the contact store, the session flags and whether an operation already holds the
 * folder. Stop-here, Leave and the final confirm hide their overlay and clear
 * _pendingRemoveFolderId before any await. Reset and delete both go through
 * ShowFolderWideConfirmation, which stores a PendingFolderWideConfirmation that later enabling,
 * relocalizing and submitting all read back. Leave and reset capture a transfer context and take a
 * folder-operation lease, and stop acting on results once that context is no longer current.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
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
using System.Security.Cryptography;
using QRCoder;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
    {
        /// <summary>
        /// Holds what the folder-wide prompt is showing: the folder, the name the user must type
        /// exactly, reset versus delete, and the impact summary. The impact is null when the lookup
        /// failed, which a reset tolerates but a delete does not.
        /// </summary>
        private sealed record PendingFolderWideConfirmation(
            string FolderId,
            string Name,
            bool IsReset,
            FolderDeletionImpact? DeletionImpact);

        /// <summary>Resolves Contacts/Folders Stop-here through the shared
        /// actual/intended-state policy. This is the current live projection; the
        /// open prompt's frozen snapshot remains a race guard, not authority.</summary>
        private FolderActionPolicyResult ResolveCurrentFolderActionPolicy(
            string? folderId,
            bool includeOperationState = true,
            bool hasReceivedChanges = false,
            bool persist = true)
        {
            // A null or blank id skips the lookup, so the policy is resolved with no local claim.
            // Matching is ordinal and case-sensitive.
            var folder = string.IsNullOrWhiteSpace(folderId)
                ? null
                : _folders.FirstOrDefault(candidate => string.Equals(candidate.FolderId, folderId, StringComparison.Ordinal));
            // Example: a folder with Received false and AutoDiscovered true counts as Receives;
            // one with both false counts as Sends; no local folder at all gives IntendedOnly.
            var direction = folder is null
                ? FolderSyncDirection.IntendedOnly
                : folder.Received || folder.AutoDiscovered
                    ? FolderSyncDirection.Receives
                    : FolderSyncDirection.Sends;

            // Session flags collapse to one of three states; see ResolveFolderActionSessionState
            // for their precedence.
            var identitySessionState = ResolveFolderActionSessionState(
                _revokedDeviceSessionHandled,
                IsDeviceIdentityBlocked,
                _accountSessionExpiredForUi,
                _signedOutDeliberately);

            // hasLiveClaim is true only when the folder is present in the local _folders list.
            var policy = LauncherHelpers.ResolveFolderActionPolicy(
                _contactStore.Health,
                _contactStore.Current.Folders,
                folderId,
                hasLiveClaim: folder is not null,
                requestedDirection: direction,
                sessionState: identitySessionState);
            // While an operation holds this folder, every capability is forced off so a second
            // action can't start mid-flight. Passing includeOperationState false gives the policy
            // without that override.
            // A display-only read (persist: false) leaves the folder's recorded policy alone.
            if (persist) RecordFolderActionPolicy(folderId, policy);
            // Received changes not yet taken in would be lost by a local clean-up, so it is withheld.
            if (hasReceivedChanges)
                policy = policy with { CanCleanUpLocally = false };
            // Recording happens before both the received-changes and busy overrides, so the
            // recorded policy never reflects either. Callers that pass includeOperationState false
            // still get the received-changes override.
            if (!includeOperationState || !IsFolderOperationBusy(folderId))
                return policy;

            // Only these seven capabilities are cleared; the rest of the policy record is carried
            // over unchanged by the with-expression.
            return policy with
            {
                CanStopHere = false,
                CanCleanUpLocally = false,
                CanManageOwnDevices = false,
                CanManagePeople = false,
                CanLeave = false,
                CanResetEveryone = false,
                CanDeleteEveryone = false,
            };
        }

        /// <summary>
        /// Revocation wins over expiry: identityBlocked true together with sessionExpired true
        /// gives Revoked. Only when all four flags are false is the state Valid.
        /// </summary>
        internal static FolderSessionState ResolveFolderActionSessionState(
            bool deviceRevoked,
            bool identityBlocked,
            bool sessionExpired,
            bool signedOut)
        {
            if (deviceRevoked || identityBlocked)
                return FolderSessionState.Revoked;
            return sessionExpired || signedOut
                ? FolderSessionState.Expired
                : FolderSessionState.Valid;
        }

        /// <summary>
        /// Uses the persisting, busy-aware policy, so while an operation holds the folder both
        /// Leave and Invite are disabled. _contactsView is assumed to exist when this runs.
        /// </summary>
        private void UpdateContactsFolderActionControls(string? folderId)
        {
            var policy = ResolveCurrentFolderActionPolicy(folderId);

            _contactsView!.SetCanLeaveFolder(policy.CanLeave);
            _contactsView.SetCanInvite(policy.CanManagePeople);
        }

        /// <summary>
        /// The projection refresh is awaited first; the controls are updated only if the overlay is
        /// still open for the same folder, since the user may have closed it or switched folders
        /// during the await.
        /// </summary>
        private async Task RefreshRemoveFolderOwnershipAsync(string folderId)
        {
            await RefreshContactProjectionAsync(updateMissingFolders: true);
            if (RemoveFolderOverlay.IsVisible
                && string.Equals(_pendingRemoveFolderId, folderId, StringComparison.Ordinal))
            {
                UpdateRemoveFolderOwnershipControls(folderId);
            }
        }

        /// <summary>
        /// Clearing both pending fields makes CanConfirmFolderWideAction and
        /// RelocalizeFolderWideConfirmation treat the prompt as gone.
        /// </summary>
        private void CloseRemoveFolderOverlayClicked(object? sender, RoutedEventArgs e)
        {
            RemoveFolderOverlay.IsVisible = false;
            _pendingRemoveFolderId = null;
            _pendingFolderWideConfirmation = null;
            RestoreRemoveFolderKeyboardFocus();
        }

        /// <summary>
        /// Either Stop-here or local clean-up being allowed is enough to proceed; the handler
        /// returns only when the policy grants neither.
        /// </summary>
        private async void RemoveFolderStopHereClicked(object? sender, RoutedEventArgs e)
        {
            var folderId = _pendingRemoveFolderId;
            var policy = ResolveCurrentFolderActionPolicy(folderId);

            // Open is not authority. Reexamine the shared policy: invite/business/safety
            // blockers may appear while the prompt is open.
            if (policy is not { CanStopHere: true }
                and not { CanCleanUpLocally: true })
                return;

            // The overlay has done its job; release its keyboard bindings and clear the
            // pending id BEFORE handing off to the disk/network orchestrator, which can
            // block for a while on big folders. Keeping the overlay open across an async
            // disk remove leaves Esc bound to a stale prompt and lets the user re-trigger
            // the same action mid-flight.
            RemoveFolderOverlay.IsVisible = false;
            // Focus is abandoned here rather than restored as the Close handler does, because the
            // prompt is ending with an action rather than being dismissed.
            AbandonRemoveFolderKeyboardFocus();
            _pendingRemoveFolderId = null;

            // The captured id is used, because _pendingRemoveFolderId was cleared just above.
            await RemoveFolderByIdAsync(folderId!);
        }

        private async void RemoveFolderLeaveClicked(object? sender, RoutedEventArgs e)
        {
            // A blank pending id or a policy without CanLeave ends the click with no message.
            var folderId = _pendingRemoveFolderId;
            if (string.IsNullOrWhiteSpace(folderId)
                || ResolveCurrentFolderActionPolicy(folderId) is not { CanLeave: true })
                return;

            // Capture the generation before any await or UI mutation: a local unlink must
            // not complete against a signed-in account session that has changed meanwhile.
            var context = CaptureTransferContext();

            // The overlay's job is done — release its keyboard bindings and clear the
            // pending id BEFORE any await, matching the Stop-here button.
            RemoveFolderOverlay.IsVisible = false;
            AbandonRemoveFolderKeyboardFocus();
            _pendingRemoveFolderId = null;

            // False is a user Cancel.
            if (!await ConfirmLeaveFolderAsync(folderId))
                return;
            // The confirmation dialog may stay open for a long time; if the account session
            // changed meanwhile, the leave is dropped.
            if (!IsCurrentTransferContext(context))
                return;

            // Coordinated mutation lease for this folder, released on every path.
            using var lease = BeginFolderOperation(context, folderId, "FolderOperation_Leaving");
            // A null lease means the folder operation was not started, so nothing further happens.
            if (lease is null)
                return;

            try
            {
                // The captured context is passed along, so LeaveFolderAsync works against the
                // session that existed when the user clicked.
                await LeaveFolderAsync(folderId, context, true);
            }
            catch (OperationCanceledException) when (!IsCurrentTransferContext(context))
            {
                // Another account/session could have begun while a network attempt was in
                // flight; never clean a future identity's page.
            }
            finally
            {
                // The lease is released before ApplyFolderOperationStates so the reapplied states
                // no longer see this folder as held; the using declaration disposes it again on
                // exit. Cancellation that happens while the context is still current is not caught
                // and leaves this async void handler.
                lease.Dispose();
                if (IsCurrentTransferContext(context))
                    ApplyFolderOperationStates();
            }
        }

        /// <summary>Overridable so a UI test can supply the impact without a registered
        /// account session or a live network. Null in production;
        /// <see cref="TryLoadFolderImpactAsync"/> then loads the real impact from the relay.</summary>
        internal Func<string, Task<FolderDeletionImpact?>>? FolderImpactLoaderOverride { get; set; }

        /// <summary>Loads the folder deletion impact summary the confirm prompt is allowed
        /// to trust. A null result is not "start the destructive action anyway": callers
        /// must fail closed while offering a same-action Retry.</summary>
        private async Task<FolderDeletionImpact?> TryLoadFolderImpactAsync(string folderId)
        {
            // A test-supplied loader, when set, replaces the whole relay path, including URL and
            // token checks.
            try
            {
                if (FolderImpactLoaderOverride is { } overrideLoader)
                    return await overrideLoader(folderId);

                // The server text box is trimmed and its trailing slashes removed before
                // resolution; a blank or non-absolute result makes the lookup return null without
                // a network call.
                var serverUrl = VellaTor.Launcher.Cross.Services.RelayEndpointResolver.ResolveApiBaseUrl(
                    (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
                if (string.IsNullOrWhiteSpace(serverUrl)
                    || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
                    return null;

                // Without a usable token the lookup returns null and logs a warning, leaving the
                // caller to fail closed.
                var bearer = await ResolveFolderManagementAccessTokenAsync(serverUrl, folderId);
                if (string.IsNullOrWhiteSpace(bearer))
                {
                    DiagLog.Warn("FOLDERS", "reset impact lookup: no access token");
                    return null;
                }

                var client = new FolderSubscriptionClient(serverUrl);
                // The relay call is capped at ten seconds so the prompt is not held open
                // indefinitely.
                var (outcome, impact) = await client.GetDeletionImpactAsync(
                    bearer, folderId, operationTimeout: TimeSpan.FromSeconds(10));
                if (outcome != SubscriptionOutcome.Ok)
                {
                    DiagLog.Warn("FOLDERS", $"reset impact lookup outcome={outcome}");
                }
                // Any outcome other than Ok discards the impact, even if one was returned
                // alongside it.
                return outcome == SubscriptionOutcome.Ok ? impact : null;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Availability failures stay fail-closed and are not user or folder faults.
                Telemetry.CaptureNotice("reset folder impact lookup failed: " + ex.GetType().Name, FolderUpdatesRoute, "reset-impact-lookup");
                return null;
            }
        }

        /// <summary>Shows the same impact prompt delete uses, but for reset.</summary>
        internal async Task RemoveFolderResetEveryoneAsync()
        {
            // A missing pending id and a missing reset capability both show the same not-owner
            // toast.
            var folderId = _pendingRemoveFolderId;
            if (string.IsNullOrWhiteSpace(folderId)
                || ResolveCurrentFolderActionPolicy(folderId) is not { CanResetEveryone: true })
            {
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_FolderResetNotOwner"));
                return;
            }

            await LoadAndShowResetConfirmationAsync(folderId);
        }

        internal async Task LoadAndShowResetConfirmationAsync(string folderId)
        {
            // The loading flag makes repeated clicks no-ops while a lookup is in flight; the
            // finally block clears it even when the lookup throws, so the button cannot get stuck.
            if (_folderDeleteImpactLoading)
                return;
            _folderDeleteImpactLoading = true;
            FolderDeletionImpact? impact;
            try
            {
                impact = await TryLoadFolderImpactAsync(folderId);
            }
            finally
            {
                _folderDeleteImpactLoading = false;
            }
            // The result is dropped if the remove prompt was closed or moved to another folder
            // while the lookup ran.
            if (!RemoveFolderOverlay.IsVisible || !string.Equals(_pendingRemoveFolderId, folderId, StringComparison.Ordinal))
                return;
            // The impact may be null here; a reset confirmation still opens, since
            // CanConfirmFolderWideAction checks only the policy for resets.
            ShowFolderWideConfirmation(new PendingFolderWideConfirmation(
                folderId,
                ResolveFolderUserFacingName(folderId),
                IsReset: true,
                DeletionImpact: impact));
        }

        private async void RemoveFolderResetEveryoneClicked(object? sender, RoutedEventArgs e)
        {
            await RemoveFolderResetEveryoneAsync();
        }

        private void ShowFolderDeleteConfirmation(
            string folderId, string name, FolderDeletionImpact impact)
        {
            // The relay's display name, when non-blank, replaces the local name, and it becomes
            // the text the user must type.
            name = string.IsNullOrWhiteSpace(impact.DisplayName) ? name : impact.DisplayName;
            ShowFolderWideConfirmation(new PendingFolderWideConfirmation(
                folderId, name, IsReset: false, DeletionImpact: impact));
        }

        /// <summary>
        /// The private wording applies only when an impact is present and all five counts are zero.
        /// Example: one pending invitation gives the general key, and a null impact also gives the
        /// general key.
        /// </summary>
        internal static string TypeFolderNameKey(FolderDeletionImpact? impact)
            => impact is { ActiveExternalAccountCount: 0, ExternalDeviceCount: 0,
                           PendingInvitationCount: 0, LiveShareLinkCount: 0, ExternalPeople.Count: 0 }
                ? "Main_RemoveFolder_TypeFolderNamePrivate"
                : "Main_RemoveFolder_TypeFolderName";

        /// <summary>
        /// The alone summary is chosen when no external people, accounts or devices are involved;
        /// pending invitations and live share links still appear in it and can be non-zero.
        /// </summary>
        internal static string FolderDeletionImpactSummaryText(FolderDeletionImpact impact)
        {
            if (impact.ExternalPeople.Count == 0
                && impact.ActiveExternalAccountCount == 0
                && impact.ExternalDeviceCount == 0)
            {
                return Loc.TF(
                    "Main_RemoveFolder_ImpactSummaryAlone",
                    impact.OwnerDeviceCount,
                    impact.PendingInvitationCount,
                    impact.LiveShareLinkCount);
            }

            // Accounts or devices can be non-zero while the people list is empty; in that case the
            // Nobody text is used in place of the joined names.
            var people = impact.ExternalPeople.Count == 0
                ? Loc.T("Main_RemoveFolder_ImpactNobody")
                : string.Join(", ", impact.ExternalPeople.Select(person => person.DisplayName));
            return Loc.TF(
                "Main_RemoveFolder_ImpactSummary",
                impact.OwnerDeviceCount,
                impact.ActiveExternalAccountCount,
                people,
                impact.ExternalDeviceCount,
                impact.PendingInvitationCount,
                impact.LiveShareLinkCount);
        }

        private void ApplyFolderWideConfirmationText(PendingFolderWideConfirmation confirmation)
        {
            var name = confirmation.Name;
            var impact = confirmation.DeletionImpact;
            // The reset title appends the folder name after a separator, while the delete title is
            // a format string that takes the name.
            RemoveFolderConfirmDeleteTitle.Text = confirmation.IsReset
                ? Loc.T("Main_RemoveFolder_ResetEveryoneTitle") + " · " + name
                : Loc.TF("Main_RemoveFolder_ConfirmDeleteTitle", name);
            RemoveFolderConfirmDeleteBody.Text = Loc.T(confirmation.IsReset
                ? "Main_RemoveFolder_ResetEveryoneBody"
                : "Main_RemoveFolder_ConfirmDeleteBody");
            RemoveFolderConfirmDeleteButton.Content = Loc.T(confirmation.IsReset
                ? "Main_RemoveFolder_ResetEveryoneTitle"
                : "Main_RemoveFolder_DeleteConfirm");
            // Without an impact the summary line is hidden and neither the summary nor the busy
            // text is rewritten, so the busy text keeps whatever it held before.
            RemoveFolderDeletionImpactText.IsVisible = impact is not null;
            if (impact is not null)
            {
                RemoveFolderDeletionImpactText.Text = FolderDeletionImpactSummaryText(impact);
                // The wording depends on whether the delete would cancel transfers; both variants
                // receive ActiveTransferCount.
                RemoveFolderDeletionBusyText.Text = Loc.TF(
                    impact.WillCancelTransfers
                        ? "Main_RemoveFolder_ImpactCancelTransfers"
                        : "Main_RemoveFolder_ImpactBusy",
                    impact.ActiveTransferCount);
            }
            // The busy line appears only for a delete whose impact reports CanDelete false; a
            // reset or a null impact keeps it hidden.
            RemoveFolderDeletionBusyText.IsVisible = !confirmation.IsReset
                && impact is { CanDelete: false };

            // Both reset and delete show the typed-name field.
            RemoveFolderDeleteNamePanel.IsVisible = true;
            // The instruction embeds the exact name the confirm check compares against.
            RemoveFolderDeleteNameInstruction.Text = Loc.TF(TypeFolderNameKey(impact), name);
        }

        private void RelocalizeFolderWideConfirmation()
        {
            // Nothing is relocalized when no folder-wide prompt is pending.
            if (_pendingFolderWideConfirmation is not { } confirmation)
                return;
            // The text is applied later on the UI thread, and only if the same confirmation object
            // is still pending at that point; a prompt that was cancelled or replaced in between
            // is left alone.
            Dispatcher.UIThread.Post(() =>
            {
                if (ReferenceEquals(_pendingFolderWideConfirmation, confirmation))
                    ApplyFolderWideConfirmationText(confirmation);
            });
        }

        private void ShowFolderWideConfirmation(PendingFolderWideConfirmation confirmation)
        {
            // Re-pins the pending id to this confirmation's folder, which
            // CanConfirmFolderWideAction requires to match.
            _pendingRemoveFolderId = confirmation.FolderId;
            _pendingFolderWideConfirmation = confirmation;
            ApplyFolderWideConfirmationText(confirmation);

            // Clears any name typed for an earlier prompt so it cannot carry over into this one.
            RemoveFolderDeleteNameTextBox.Text = string.Empty;

            RemoveFolderOverlay.IsVisible = false;
            AbandonRemoveFolderKeyboardFocus();
            RemoveFolderConfirmDeleteOverlay.IsVisible = true;
            // With the text box just emptied, the button starts disabled because an empty string
            // cannot equal the required non-blank name.
            UpdateFolderDeleteConfirmEnabled();
        }

        private void RemoveFolderDeleteNameChanged(object? sender, TextChangedEventArgs e)
            => UpdateFolderDeleteConfirmEnabled();

        private void UpdateFolderDeleteConfirmEnabled()
        {
            RemoveFolderConfirmDeleteButton.IsEnabled = CanConfirmFolderWideAction();
        }

        /// <summary>
        /// Every check must pass, and any failure returns false before the policy is consulted. The
        /// typed name is compared ordinally, so with a required name of "Photos", typing "photos"
        /// or "Photos " keeps the button disabled.
        /// </summary>
        private bool CanConfirmFolderWideAction()
        {
            var confirmation = _pendingFolderWideConfirmation;
            if (_folderDeleteSubmitting || !RemoveFolderConfirmDeleteOverlay.IsVisible || confirmation is null
                || string.IsNullOrWhiteSpace(confirmation.Name)
                || !string.Equals(_pendingRemoveFolderId, confirmation.FolderId, StringComparison.Ordinal)
                || !string.Equals(RemoveFolderDeleteNameTextBox.Text, confirmation.Name, StringComparison.Ordinal))
                return false;

            // The live, busy-aware policy is resolved on every keystroke, so a capability lost
            // while the prompt is open disables the button.
            var policy = ResolveCurrentFolderActionPolicy(confirmation.FolderId);
            if (!confirmation.IsReset)
            {
                // A delete also requires an impact that allows confirmation; a null impact fails
                // closed here.
                return confirmation.DeletionImpact?.CanConfirmDelete == true && policy is { CanDeleteEveryone: true };
            }

            return policy is { CanResetEveryone: true };
        }

        /// <summary>
        /// Cancelling clears the pending prompt, its folder and the typed name, so reopening starts
        /// fresh.
        /// </summary>
        private void RemoveFolderCancelDeleteClicked(object? sender, RoutedEventArgs e)
        {
            RemoveFolderConfirmDeleteOverlay.IsVisible = false;
            _pendingRemoveFolderId = null;
            _pendingFolderWideConfirmation = null;
            RemoveFolderDeleteNameTextBox.Text = string.Empty;
        }

        private async void RemoveFolderConfirmDeleteClicked(object? sender, RoutedEventArgs e)
        {
            // Re-checks on click, because the state may have changed since the button was last
            // enabled; the button is then refreshed to match.
            if (!CanConfirmFolderWideAction())
            {
                UpdateFolderDeleteConfirmEnabled();
                return;
            }

            // The confirmation is captured before the pending fields are cleared just below.
            var pending = _pendingFolderWideConfirmation!;
            // The submitting flag makes CanConfirmFolderWideAction return false for the whole
            // operation, even if a new prompt is opened meanwhile.
            _folderDeleteSubmitting = true;
            UpdateFolderDeleteConfirmEnabled();
            RemoveFolderConfirmDeleteOverlay.IsVisible = false;
            _pendingRemoveFolderId = null;
            _pendingFolderWideConfirmation = null;
            RemoveFolderDeleteNameTextBox.Text = string.Empty;
            try
            {
                if (pending.IsReset)
                    await ResetFolderForEveryoneAsync(pending.FolderId);
                else
                    await DeleteFolderForEveryoneAsync(
                        pending.FolderId,
                        pending.DeletionImpact!.DeleteRevision,
                        cancelTransfers: pending.DeletionImpact.SendsCancelTransfers);
            }
            finally
            {
                // The flag is cleared in finally, so a failed reset or delete does not leave the
                // confirm button disabled.
                _folderDeleteSubmitting = false;
                UpdateFolderDeleteConfirmEnabled();
            }
        }

        /// <summary>
        /// Resolves the access token for Folders management.
        /// Prefers the account session for the relay; repairs a missing token first.
        /// </summary>
        private async Task<string> ResolveFolderManagementAccessTokenAsync(
            string serverUrl,
            string folderId)
        {
            // The account token for this relay is tried first; when it is blank but an account
            // session is live, a fresh token is requested. The folder token is fetched either way,
            // and a null one is passed on as an empty string to the helper that picks between
            // them.
            var accountToken = _auth.GetAccountAccessTokenForRelay(serverUrl);
            if (string.IsNullOrWhiteSpace(accountToken) && _auth.HasLiveAccountSession())
            {
                accountToken = await _auth.ResolveFreshAccountAccessTokenAsync(
                    serverUrl,
                    BuildSessionCandidateFolders());
            }
            var folderToken = await GetAccessTokenForFolder(folderId, serverUrl);
            return LauncherHelpers.ResolveFolderManagementAccessToken(accountToken, folderToken ?? string.Empty);
        }

        /// <summary>
        /// A delete forwards the impact's revision and its cancel-transfers flag, both taken from
        /// the impact loaded when the prompt opened.
        /// </summary>
        private Task DeleteFolderForEveryoneAsync(
            string folderId,
            string? impactRevision,
            bool cancelTransfers = false)
            => ExecuteFolderDeletionAsync(folderId, impactRevision, cancelTransfers);

        /// <summary>UI entry for the reset-for-everyone primitive.</summary>
        private async Task ResetFolderForEveryoneAsync(string folderId)
        {
            // The policy is checked again at submission time, because the prompt may have been
            // enabled before the policy changed.
            if (string.IsNullOrWhiteSpace(folderId))
                return;

            // Pre-check before entering the operation: only the owner may reset everyone.
            if (ResolveCurrentFolderActionPolicy(folderId) is not { CanResetEveryone: true })
            {
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_FolderResetNotOwner"));
                return;
            }

            var context = CaptureTransferContext();
            // The lease is labelled as a resetting operation; a null lease ends the reset without
            // a message.
            using var lease = BeginFolderOperation(context, folderId, "FolderOperation_Resetting");
            if (lease is null)
                return;
            try
            {
                await ResetFolderForEveryoneCoreAsync(folderId, context);
            }
            finally
            {
                lease.Dispose();
                if (IsCurrentTransferContext(context))
                    ApplyFolderOperationStates();
            }
        }

        /// <summary>The reset primitive proper: asks the relay to wipe the folder's sync
        /// state for everyone, but touches NO local files — deliberately distinct from
        /// delete-for-everyone.</summary>
        private async Task ResetFolderForEveryoneCoreAsync(
            string folderId,
            TransferOperationContext context)
        {
            // Resolves the relay URL the same way the impact lookup does, but reports an invalid
            // URL to the user instead of returning silently.
            if (string.IsNullOrWhiteSpace(folderId))
                return;

            var serverUrl = VellaTor.Launcher.Cross.Services.RelayEndpointResolver.ResolveApiBaseUrl(
                (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
            if (string.IsNullOrWhiteSpace(serverUrl)
                || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
            {
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_ServerUrlInvalid"));
                return;
            }

            // Repair any stale/missing relay token before a server call.
            var bearer = await ResolveFolderManagementAccessTokenAsync(serverUrl, folderId);
            // The token request may refresh the session; if the context changed during it, the
            // reset is abandoned with no message.
            if (!IsCurrentTransferContext(context))
                return;
            if (string.IsNullOrWhiteSpace(bearer))
            {
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_FolderActionSessionExpired"));
                return;
            }

            _ = _folders.FirstOrDefault(f => string.Equals(f.FolderId, folderId, StringComparison.Ordinal));
            // The user-facing name is resolved before the relay call so the success toast can use
            // it.
            var name = ResolveFolderUserFacingName(folderId);

            try
            {
                var client = new FolderSubscriptionClient(serverUrl);
                // The reset call is allowed up to sixty seconds, longer than the impact lookup.
                var outcome = await client.ResetFolderAsync(
                    bearer, folderId, operationTimeout: TimeSpan.FromSeconds(60));

                if (!IsCurrentTransferContext(context))
                    return;

                // A specific failure message takes precedence; any other non-Ok outcome falls back
                // to the reset-specific message.
                var operationKey = LauncherHelpers.ResolveFolderManagementFailureKey(
                    outcome,
                    isDeletion: false);
                if (operationKey is not null)
                {
                    ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T(operationKey));
                    return;
                }

                if (outcome != SubscriptionOutcome.Ok)
                {
                    ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T(LauncherHelpers.ResolveFolderResetFallbackKey(outcome)));
                    return;
                }

                // On success the folder view models are refreshed, and the action is logged and
                // announced, with no local files touched.
                DiagLog.Ok("FOLDER", "folder=" + folderId + " reset for everyone (sync state wiped; no files deleted)");
                RefreshFolderViewModels();
                AppendUserLog("Reset folder '" + folderId + "' for everyone — starting over from each device's files; nothing deleted.");
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.TF("Main_FolderResetEveryone", name));
            }
            catch (Exception ex)
            {
                // Every exception, cancellation included, is caught here; it is reported only
                // while the captured context is still current.
                if (!IsCurrentTransferContext(context))
                    return;
                AppendUserLog("Could not reset folder '" + folderId + "': " + ex.Message);
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.TF("Main_FolderResetFailed", ex.Message));
            }
        }

        private void RenameThisDeviceClicked(object? sender, RoutedEventArgs e)
        {
            // The rename overlay is shared with nicknames, so clearing the nickname target makes
            // its save path treat this as a device rename.
            _pendingNicknameContactUserId = null;
            _pendingRenameDeviceId = _deviceId;
            _pendingRenameDeviceName = _deviceName;
            RenameDeviceTitleText.Text = Loc.T("Main_RenameDeviceTitle");
            RenameDeviceBodyText.Text = Loc.T("Main_RenameThisDeviceBody");
            // A blank device name pre-fills an empty box.
            RenameDeviceTextBox.Text = string.IsNullOrWhiteSpace(_deviceName)
                ? string.Empty
                : _deviceName;
            ValidateRenameInput();
            RenameDeviceOverlay.IsVisible = true;
            FocusModalInitialControl(RenameDeviceOverlay, RenameDeviceTextBox);
        }

        private void NicknameRequestedFromContactsView(object? sender, string contactUserId)
        {
            if (string.IsNullOrWhiteSpace(contactUserId))
                return;
            // Clears the device-rename fields so the shared overlay targets the contact instead.
            _pendingNicknameContactUserId = contactUserId;
            _pendingRenameDeviceId = null;
            _pendingRenameDeviceName = null;
            // Member ids are matched case-insensitively; an unknown member pre-fills an empty box.
            var member = _memberViewModels.FirstOrDefault(m =>
                string.Equals(m.UserId, contactUserId, StringComparison.OrdinalIgnoreCase));
            RenameDeviceTitleText.Text = Loc.T("Main_NicknameContactTitle");
            RenameDeviceBodyText.Text = Loc.T("Main_NicknameContactBody");
            RenameDeviceTextBox.Text = member?.DisplayName ?? string.Empty;
            ValidateRenameInput();
            RenameDeviceOverlay.IsVisible = true;
            FocusModalInitialControl(RenameDeviceOverlay, RenameDeviceTextBox);
        }

        private void RenameRequestedFromDevicesView(object? sender, string deviceId)
        {
            // QA fixture cards are not real devices; a rename would target the fixture's
            // synthetic id on the relay, so the fixture refuses rename.
            if (IsQaFixtureDevice(deviceId))
                return;

            if (string.IsNullOrWhiteSpace(deviceId))
            {
                ShowToast(Loc.T("Main_ToastTitle_Rename"), Loc.T("Main_DeviceIdMissing"));
                return;
            }

            // This device's own card is routed to the this-device dialog, compared
            // case-insensitively.
            if (string.Equals(deviceId, _deviceId, StringComparison.OrdinalIgnoreCase))
            {
                RenameThisDeviceClicked(sender, new RoutedEventArgs());
                return;
            }

            var existing = _devices.FirstOrDefault(d =>
                string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
            // An unknown device uses its id in the title, while the text box is left empty rather
            // than pre-filled with the id.
            var currentName = existing?.DeviceName ?? deviceId!;

            _pendingRenameDeviceId = deviceId;
            _pendingRenameDeviceName = currentName;
            RenameDeviceTitleText.Text = Loc.TF("Main_RenameDeviceTitleNamed", currentName);
            RenameDeviceBodyText.Text = Loc.T("Main_RenameRemoteDeviceBody");
            RenameDeviceTextBox.Text = existing?.DeviceName ?? string.Empty;
            ValidateRenameInput();
            RenameDeviceOverlay.IsVisible = true;
            FocusModalInitialControl(RenameDeviceOverlay, RenameDeviceTextBox);
        }

        private void RemoteConnectRequestedFromDevicesView(object? sender, string deviceId)
        {
            // Fire-and-forget: the connect task is not awaited, so this handler returns
            // immediately.
            _ = RemoteConnectToDeviceAsync(deviceId);
        }

        private void RemoteDisconnectRequestedFromDevicesView(object? sender, string deviceId)
        {
            // The toast names the device by its roster name, falling back to the raw id.
            var name = _devices.FirstOrDefault(d =>
                string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))?.DeviceName ?? deviceId;
            // The user ends it: a guide still open on this tunnel closes rather than call it unexpected.
            if (string.Equals(_remoteAccessCommandDeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
                CloseRemoteAccessGuideClicked(null, new RoutedEventArgs());
            // A successful stop shows a toast; otherwise no toast is shown and only the roster's
            // tunnel state is reapplied.
            if (_remoteAccess.StopTunnel(deviceId))
                ShowToast(
                    Loc.T("Main_ToastTitle_ConnectSsh"),
                    Loc.TF("Main_TunnelClosed", name));
            else
                ApplyTunnelStateToRoster();
        }
    }
}
