/*
 * Builds the confirmation shown before memberships are revoked. Its input is either membership
 * change operations or folder-access people staged for removal. Names are sorted into an
 * access-removed list and an invitation-withdrawn list. When neither list gets a name, the shared
 * NotRequired instance is returned. Body and ConfirmLabel turn the two lists into localized text.
 */
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.ViewModels;

public sealed record MembershipRevokeConfirmation(
    bool IsRequired,
    IReadOnlyList<string> AccessRemovedNames,
    IReadOnlyList<string> InvitationsWithdrawnNames)
{
    /// <summary>
    /// One shared instance with IsRequired false and empty lists, returned for every case that
    /// needs no confirmation.
    /// </summary>
    public static MembershipRevokeConfirmation NotRequired { get; } = new(
        false,
        Array.Empty<string>(),
        Array.Empty<string>());

    public static MembershipRevokeConfirmation For(
        IReadOnlyList<MembershipChangeOperation> operations,
        IReadOnlyList<MembershipPickerRowViewModel>? rows)
    {
        if (operations is null || operations.Count == 0)
            return NotRequired;

        var accessRemoved = new List<string>();
        var invitationsWithdrawn = new List<string>();
        foreach (var operation in operations)
        {
            // Only the two revoke kinds collect a name; any other operation maps to null and is
            // skipped by the null-conditional add.
            List<string>? names = operation.Operation switch
            {
                MembershipOperation.RevokeInvitation => invitationsWithdrawn,
                MembershipOperation.RevokeAccess => accessRemoved,
                _ => null,
            };
            names?.Add(NameFor(operation, rows));
        }

        // Operations that are all non-revoke kinds still end here as NotRequired, even though the
        // input list was not empty.
        return accessRemoved.Count == 0 && invitationsWithdrawn.Count == 0
            ? NotRequired
            : new MembershipRevokeConfirmation(true, accessRemoved, invitationsWithdrawn);
    }

    public static MembershipRevokeConfirmation ForStagedAccessRemovals(
        IReadOnlyList<FolderAccessPersonViewModel>? people)
    {
        if (people is null || people.Count == 0)
            return NotRequired;

        var accessRemoved = new List<string>();
        var invitationsWithdrawn = new List<string>();
        foreach (var person in people)
        {
            // A person counts only when staged for removal and revocable; all others add no name.
            if (!person.IsPendingRemoval || !person.CanRevoke)
                continue;

            // Invitations and pending people count as withdrawn invitations, everyone else as
            // removed access. A blank label falls back to the contact user id.
            var name = person.DisplayLabel;
            (person.IsInvitation || person.IsPending ? invitationsWithdrawn : accessRemoved)
                .Add(string.IsNullOrWhiteSpace(name) ? person.ContactUserId : name);
        }

        return accessRemoved.Count == 0 && invitationsWithdrawn.Count == 0
            ? NotRequired
            : new MembershipRevokeConfirmation(true, accessRemoved, invitationsWithdrawn);
    }

    public string Body
    {
        get
        {
            // Holds at most two lines, one per non-empty list, joined by the platform newline.
            // Both lists empty gives an empty string.
            var lines = new List<string>(2);
            if (AccessRemovedNames.Count > 0)
                lines.Add(Loc.TF("Access_RevokeConfirm_RemovingAccess", string.Join(", ", AccessRemovedNames)));
            if (InvitationsWithdrawnNames.Count > 0)
                lines.Add(Loc.TF("Access_RevokeConfirm_WithdrawingInvites", string.Join(", ", InvitationsWithdrawnNames)));
            return string.Join(Environment.NewLine, lines);
        }
    }

    /// <summary>
    /// Both lists set gives the combined label, only access removals gives the remove label, and
    /// every other case, empty lists included, gives the withdraw label.
    /// </summary>
    public string ConfirmLabel =>
        AccessRemovedNames.Count > 0 && InvitationsWithdrawnNames.Count > 0
            ? Loc.T("Access_RevokeConfirm_ConfirmBoth")
            : AccessRemovedNames.Count > 0
                ? Loc.T("Access_RevokeConfirm_ConfirmRemove")
                : Loc.T("Access_RevokeConfirm_ConfirmWithdraw");

    private static string NameFor(
        MembershipChangeOperation operation,
        IReadOnlyList<MembershipPickerRowViewModel>? rows)
    {
        // Takes the first row whose TargetId equals the folder id or the contact id, compared
        // ordinally. The fallback order is row display name, then FolderId, then ContactUserId,
        // each skipped when blank or whitespace; for example, no matching row and an empty
        // FolderId yields ContactUserId.
        var row = rows?.FirstOrDefault(candidate =>
            string.Equals(candidate.TargetId, operation.FolderId, StringComparison.Ordinal) ||
            string.Equals(candidate.TargetId, operation.ContactUserId, StringComparison.Ordinal));
        if (!string.IsNullOrWhiteSpace(row?.TargetDisplayName))
            return row.TargetDisplayName;
        if (!string.IsNullOrWhiteSpace(operation.FolderId))
            return operation.FolderId;
        return operation.ContactUserId;
    }
}
