/*
 * Confirms removal of a contact, optionally revoking that contact's folder memberships first. The
 * pending user id, card and revoke checkbox are read and the overlay closed before any server
 * work. When revokes are planned, a folder-operation lease covers the affected folders. All
 * revokes go out as one membership change, and the contact is removed only if every revoke is
 * satisfied. After each await the captured transfer context is rechecked so a switched context
 * gets no toasts or refreshes. The finally block releases the lease and reapplies folder-operation
 * states.
 */
using System.Net.Http;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Linq;
using Microsoft.Win32;
using QRCoder;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Sentry;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.NetworkInformation;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.DeviceIdentity;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.Sync;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    private async void RemoveContactConfirmClicked(object? sender, RoutedEventArgs e)
    {
        // The pending values are read before CloseRemoveContactOverlayClicked runs. A blank user
        // id ends the handler with no server call.
        var userId = _pendingRemoveContactUserId;
        var card = _pendingRemoveContactCard;
        var alsoRevoke = RemoveContactAlsoRevokeCheck.IsChecked == true;
        CloseRemoveContactOverlayClicked(sender, e);
        if (string.IsNullOrWhiteSpace(userId))
        {
            return;
        }

        // An empty or non-absolute server URL shows an invalid-URL toast and stops before any
        // revoke or removal.
        var serverUrl = ResolveContactApiServerUrl();
        if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Main_ServerUrlInvalid"));
            return;
        }

        // The context captured here is checked after every await, so results from a session that
        // has since changed are not shown.
        var transferContext = CaptureTransferContext();
        // Revokes are planned only when the checkbox is ticked and a card is present. A lease over
        // the affected folder ids is taken only when at least one revoke exists.
        var plannedRevokes = alsoRevoke && card is not null
            ? BuildContactRevokeOperations(card)
            : null;
        using var lease = plannedRevokes is { Count: > 0 }
            ? BeginFolderOperation(
                transferContext,
                plannedRevokes.Select(op => op.FolderId),
                "FolderOperation_Saving")
            : null;
        // If revokes are planned but no lease was granted, the handler stops without contacting
        // the server.
        if (plannedRevokes is { Count: > 0 } && lease is null)
        {
            return;
        }

        try
        {
            try
            {
                IReadOnlyList<MembershipChangeOperation> revoked = Array.Empty<MembershipChangeOperation>();
                if (alsoRevoke && card is not null)
                {
                    var revokeOperations = BuildContactRevokeOperations(card);
                    if (revokeOperations.Count > 0)
                    {
                        // Without a membership mutation service, the revoke-failed toast reports
                        // the full operation count and the contact is kept.
                        if (_membershipMutations is null)
                        {
                            ShowToast(
                                Loc.T("Access_Toast_Title"),
                                Loc.TF("Contacts_Book_RemoveContactRevokeFailedFmt", revokeOperations.Count));
                            return;
                        }

                        // All revokes are sent in one request, tagged with the contact store's
                        // current snapshot revision.
                        var report = await _membershipMutations.ApplyAsync(
                                serverUrl,
                                new MembershipChangeRequest(revokeOperations),
                                _contactStore.Current.SnapshotRevision,
                                CancellationToken.None)
                            .ConfigureAwait(true);
                        if (!IsCurrentTransferContext(transferContext))
                        {
                            return;
                        }

                        // A concurrent rejection shows the busy toast and keeps the contact.
                        if (report.WasRejectedAsConcurrent)
                        {
                            ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Access_Toast_Busy"));
                            return;
                        }

                        // Refused means operations minus satisfied results. For example, 3 revokes
                        // with 2 satisfied gives 1 refused, so the contact is kept and the log
                        // reads "1 of 3". The reason shown is the first refusal's ReasonCode, then
                        // its Outcome name, then "unknown".
                        var refusedCount = revokeOperations.Count - report.Results.Count(r => r.IsSatisfied);
                        if (refusedCount > 0)
                        {
                            var firstRefusal = report.Results.FirstOrDefault(r => !r.IsSatisfied);
                            ShowToast(
                                Loc.T("Access_Toast_Title"),
                                Loc.TF("Contacts_Book_RemoveContactRevokeFailedFmt", refusedCount));
                            AppendUserLog(
                                $"[contacts] keeping contact {userId}: {refusedCount} of {revokeOperations.Count} "
                                + $"revoke(s) refused ({firstRefusal?.ReasonCode ?? firstRefusal?.Outcome.ToString() ?? "unknown"})");
                            Telemetry.CaptureNotice(
                                $"remove-contact revoke refused ({firstRefusal?.ReasonCode ?? firstRefusal?.Outcome.ToString() ?? "unknown"})",
                                "contacts",
                                "remove-contact-revoke-refused",
                                firstRefusal?.ReasonCode ?? "unknown");
                            // Projection and capacity are still refreshed, because the satisfied
                            // revokes may have changed state on the server.
                            await RefreshContactProjectionAsync(true).ConfigureAwait(true);
                            if (!IsCurrentTransferContext(transferContext))
                            {
                                return;
                            }

                            await RefreshParticipantCapacityAsync().ConfigureAwait(true);
                            return;
                        }

                        // Revokes are recorded only when every one was satisfied; the completion
                        // toast builds its message from them.
                        revoked = revokeOperations;
                    }
                }

                // Removal happens only after revokes are fully satisfied or when none were
                // requested.
                var result = await BuildAccountNameClient(serverUrl, string.Empty, null)
                    .RemoveContactAsync(serverUrl, userId);
                if (!IsCurrentTransferContext(transferContext))
                {
                    return;
                }

                if (!result.IsSuccess)
                {
                    // Both an unavailable account session and HTTP 401 map to the sign-in message.
                    // Other HTTP failures show the status code, and unlisted outcomes fall back to
                    // FailureReason or the outcome name.
                    var message = result.Outcome switch
                    {
                        NameChangeOutcome.AccountSessionUnavailable => Loc.T("Contacts_Book_RemoveContactSignIn"),
                        NameChangeOutcome.HttpFailure when result.StatusCode == 401 => Loc.T("Contacts_Book_RemoveContactSignIn"),
                        NameChangeOutcome.HttpFailure => Loc.TF("Contacts_Book_RemoveContactFailed", result.StatusCode),
                        NameChangeOutcome.InvalidServerUrl => Loc.T("Main_ServerUrlInvalid"),
                        NameChangeOutcome.TargetMissing => Loc.T("Contacts_Book_RemoveContactInvalid"),
                        _ => Loc.TF(
                            "Contacts_Book_RemoveContactFailed",
                            result.FailureReason ?? result.Outcome.ToString()),
                    };
                    ShowToast(Loc.T("Access_Toast_Title"), message);
                    return;
                }

                ShowToast(Loc.T("Access_Toast_Title"), RemoveContactDoneMessage(revoked));
                await RefreshContactProjectionAsync(true).ConfigureAwait(true);
                if (!IsCurrentTransferContext(transferContext))
                {
                    return;
                }

                await RefreshParticipantCapacityAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // Any exception logs only its type name and shows a generic failure toast if the
                // context is still current.
                DiagLog.Warn("CONTACTS", $"Contact removal interrupted ({ex.GetType().Name}).");
                if (IsCurrentTransferContext(transferContext))
                {
                    ShowToast(Loc.T("Access_Toast_Title"), Loc.T("FolderOperation_Failed"));
                }
            }
        }
        finally
        {
            // The lease is released on every exit path. Folder-operation states are reapplied only
            // for the context this handler started in.
            lease?.Dispose();
            if (IsCurrentTransferContext(transferContext))
            {
                ApplyFolderOperationStates();
            }
        }
    }
}
