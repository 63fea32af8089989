using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Rows are handled in listing order, and the result keeps that order.
/// </summary>
internal static class FolderInvitationInventory
{
    /// <summary>
    /// Filters the account-wide authenticated inbox down to folder invitations. The relay
    /// listing may omit scope; only those rows are resolved one at a time. If any resolution
    /// fails, or a row has an unknown scope, the whole refresh fails. Account invitations are
    /// ignored. Fails on cancellation.
    /// </summary>
    internal static async Task<InviteResult<PendingInvitesResponse>> ResolveAsync(
        PendingInvitesResponse listing,
        Func<string, CancellationToken, Task<InviteResult<InvitePreviewResponse>>> preview,
        CancellationToken ct)
    {
        var folders = new List<PendingInviteDto>();
        foreach (var invitation in listing.Invites)
        {
            // Cancellation throws between rows rather than returning a failed result.
            ct.ThrowIfCancellationRequested();
            var scope = invitation.Scope;
            if (string.IsNullOrWhiteSpace(scope))
            {
                // Previews run one at a time, and only for rows whose scope is blank.
                var details = await preview(invitation.InviteId, ct);
                // The first failed preview fails the whole refresh and discards any rows already
                // collected.
                if (!details.IsSuccess || details.Value is null)
                    return InviteResult<PendingInvitesResponse>.Fail(
                        details.FailureReason, details.ErrorMessage);
                scope = details.Value.Scope;
            }

            // Scope matching ignores case.
            if (string.Equals(scope, "account", StringComparison.OrdinalIgnoreCase))
                continue;
            if (!string.Equals(scope, "folder", StringComparison.OrdinalIgnoreCase))
            {
                return InviteResult<PendingInvitesResponse>.Fail(
                    InviteFailureReason.UnexpectedError, null);
            }
            // Stored as lowercase "folder", whatever casing the listing or preview used.
            folders.Add(invitation with { Scope = "folder" });
        }
        return InviteResult<PendingInvitesResponse>.Ok(new PendingInvitesResponse(folders));
    }
}
